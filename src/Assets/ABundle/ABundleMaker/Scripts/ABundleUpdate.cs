/*
 * Coroutine host object that calls the optional update callback every frame.
 */
using System;
using UnityEngine;

namespace ABundle
{
    public class ABundleUpdate : MonoBehaviour
    {
        public Action update;

        private void Update()
        {
			if (update != null)
			{
				update();
			}
        }
    }
}
