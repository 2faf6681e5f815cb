// Unity 引擎的替身（stubs/UnityEngine）：不是 Unity 的代码，只有 ABundle 调用的成员，外加由宿主（示例或测试）每帧调用的 FrameLoop。
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine
{
    public class Object
    {
        public string name { get; set; }

        public static void DontDestroyOnLoad(Object target)
        {
            // 替身没有场景切换，不需要处理
        }

        /// <summary>
        /// Unity defers destruction to the end of the current frame. This stub removes the
        /// behaviours from the loop at once, so they also miss the rest of the current frame's
        /// updates and coroutine steps.
        /// </summary>
        public static void Destroy(Object obj)
        {
            var go = obj as GameObject;
            if (go != null)
            {
                FrameLoop.s_behaviours.RemoveAll(b => b.gameObject == go);
            }
            FrameLoop.s_behaviours.Remove(obj as MonoBehaviour);
        }
    }

    public class GameObject : Object
    {
        public GameObject(string name)
        {
            this.name = name;
        }

        public T AddComponent<T>() where T : MonoBehaviour, new()
        {
            var component = new T();
            component.gameObject = this;
            FrameLoop.s_behaviours.Add(component);
            return component;
        }
    }

    public class MonoBehaviour : Object
    {
        internal List<Coroutine> m_coroutines = new List<Coroutine>();

        public GameObject gameObject { get; internal set; }

        /// <summary>
        /// 立即运行到第一个 yield，之后由 FrameLoop 继续
        /// </summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var coroutine = new Coroutine(routine);
            m_coroutines.Add(coroutine);
            if (!coroutine.Step())
            {
                m_coroutines.Remove(coroutine);
            }
            return coroutine;
        }

        public void StopAllCoroutines()
        {
            foreach (var coroutine in m_coroutines)
            {
                coroutine.m_stopped = true;
            }
            m_coroutines.Clear();
        }
    }

    public sealed class Coroutine
    {
        private IEnumerator m_routine;
        private float m_resumeTime;
        internal bool m_stopped;

        internal Coroutine(IEnumerator routine)
        {
            m_routine = routine;
        }

        /// <summary>
        /// null 和 WaitForEndOfFrame 下一帧继续，WaitForSeconds 等到时间，异步操作等到 isDone
        /// </summary>
        internal bool IsReady()
        {
            if (m_routine.Current is WaitForSeconds)
            {
                return FrameLoop.s_time >= m_resumeTime;
            }
            // WaitForEndOfFrame is not an AsyncOperation, so it counts as ready on the next frame.
            // Unity resumes it at the end of the frame in which it was yielded.
            var operation = m_routine.Current as AsyncOperation;
            return operation == null || operation.isDone;
        }

        /// <summary>
        /// 运行到下一个 yield，结束或被停止时返回 false
        /// </summary>
        internal bool Step()
        {
            if (!m_routine.MoveNext() || m_stopped)
            {
                return false;
            }
            var wait = m_routine.Current as WaitForSeconds;
            if (wait != null)
            {
                m_resumeTime = FrameLoop.s_time + wait.m_seconds;
            }
            return true;
        }
    }

    /// <summary>
    /// 替身自己的帧循环（不是 Unity 的 API）：宿主每帧调用一次 RunFrame
    /// </summary>
    public static class FrameLoop
    {
        internal static List<MonoBehaviour> s_behaviours = new List<MonoBehaviour>();
        internal static float s_time;

        /// <summary>
        /// 运行一帧：先调用所有 MonoBehaviour 的 Update，再继续条件满足的协程。Application.Quit 之后不再运行，返回 false
        /// </summary>
        public static bool RunFrame(float deltaTime)
        {
            if (Application.s_quit)
            {
                return false;
            }
            Time.deltaTime = deltaTime;
            s_time += deltaTime;
            foreach (var behaviour in s_behaviours.ToArray())
            {
                var update = behaviour.GetType().GetMethod("Update", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (update != null && s_behaviours.Contains(behaviour))
                {
                    update.Invoke(behaviour, BindingFlags.DoNotWrapExceptions, null, null, null);
                }
            }
            foreach (var behaviour in s_behaviours.ToArray())
            {
                foreach (var coroutine in behaviour.m_coroutines.ToArray())
                {
                    if (!coroutine.m_stopped && s_behaviours.Contains(behaviour) && coroutine.IsReady() && !coroutine.Step())
                    {
                        behaviour.m_coroutines.Remove(coroutine);
                    }
                }
            }
            return !Application.s_quit;
        }

        /// <summary>
        /// 以每帧 0.02 秒运行，直到 done 为真、程序退出，或超过 timeoutSeconds 秒真实时间
        /// </summary>
        public static bool RunUntil(Func<bool> done, float timeoutSeconds = 10f)
        {
            var watch = Stopwatch.StartNew();
            while (!done() && watch.Elapsed.TotalSeconds < timeoutSeconds && RunFrame(0.02f))
            {
                Thread.Sleep(1);
            }
            return done();
        }

        /// <summary>
        /// 宿主重新开始：清空所有 MonoBehaviour，取消退出状态
        /// </summary>
        public static void Reset()
        {
            s_behaviours.Clear();
            Application.s_quit = false;
        }
    }

    public class AsyncOperation
    {
        internal Task m_task;

        public bool isDone
        {
            get { return m_task.IsCompleted; }
        }
    }

    public class WaitForSeconds
    {
        internal float m_seconds;

        public WaitForSeconds(float seconds)
        {
            m_seconds = seconds;
        }
    }

    public class WaitForEndOfFrame
    {
    }

    public enum RuntimePlatform
    {
        OSXEditor,
        OSXPlayer,
        WindowsPlayer,
        WindowsEditor,
        IPhonePlayer,
        LinuxPlayer,
    }

    public enum NetworkReachability
    {
        NotReachable,
        ReachableViaCarrierDataNetwork,
        ReachableViaLocalAreaNetwork,
    }

    public static class Application
    {
        internal static bool s_quit;

        public static string persistentDataPath { get; set; }
        public static string streamingAssetsPath { get; set; }
        /// <summary>
        /// Defaults to LinuxPlayer whatever the real OS is, and it can be set, unlike Unity's
        /// read-only platform.
        /// </summary>
        public static RuntimePlatform platform { get; set; } = RuntimePlatform.LinuxPlayer;
        public static NetworkReachability internetReachability { get; set; } = NetworkReachability.ReachableViaLocalAreaNetwork;

        /// <summary>
        /// Unity's Quit ends the player. Here it only sets a flag that makes RunFrame return false,
        /// and the host decides when to stop.
        /// </summary>
        public static void Quit()
        {
            s_quit = true;
        }
    }

    public static class SystemInfo
    {
        public static int processorCount
        {
            get { return Environment.ProcessorCount; }
        }
    }

    public static class Time
    {
        public static float deltaTime { get; internal set; }
    }

    public static class Debug
    {
        public static void Log(object message)
        {
            Console.Out.WriteLine(message);
        }

        public static void LogError(object message)
        {
            Console.Error.WriteLine(message);
        }
    }
}

namespace UnityEngine.SceneManagement
{
    // BundleHandler.cs 引用了这个命名空间
    public class SceneManager
    {
    }
}
