// Stand-in for the Unity engine: EngineHost, the frame runner. Not Unity's code.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
    /// <summary>
    /// The host's loop of the engine stand-in: it plays the part of Unity's player loop. Start()
    /// makes the calling thread the main thread (with a main-thread SynchronizationContext, as Unity
    /// installs) and runs the [RuntimeInitializeOnLoadMethod] methods; each RunFrame() advances Time
    /// by 1/60 s and runs, in order: posted main-thread work, Start, Update (by
    /// [DefaultExecutionOrder], then creation order), the systems set with PlayerLoop.SetPlayerLoop,
    /// animation sampling, LateUpdate, deferred destroys, posted work again.
    /// </summary>
    public static class EngineHost
    {
        private sealed class MainThreadSynchronizationContext : SynchronizationContext
        {
            public override void Post(SendOrPostCallback d, object state)
            {
                PostToMainThread(() => d(state));
            }

            public override void Send(SendOrPostCallback d, object state)
            {
                if (IsMainThread)
                {
                    d(state);
                    return;
                }
                using (var done = new ManualResetEventSlim(false))
                {
                    Exception error = null;
                    PostToMainThread(() =>
                    {
                        try
                        {
                            d(state);
                        }
                        catch (Exception e)
                        {
                            error = e;
                        }
                        finally
                        {
                            done.Set();
                        }
                    });
                    done.Wait();
                    if (error != null)
                        throw new TargetInvocationException(error);
                }
            }

            public override SynchronizationContext CreateCopy()
            {
                return this;
            }
        }

        private static readonly object s_Lock = new object();
        private static readonly MainThreadSynchronizationContext s_Context = new MainThreadSynchronizationContext();
        private static readonly ConcurrentQueue<Action> s_Posted = new ConcurrentQueue<Action>();
        private static readonly AutoResetEvent s_PostedSignal = new AutoResetEvent(false);
        private static readonly List<MonoBehaviour> s_Behaviours = new List<MonoBehaviour>();
        private static readonly List<Object> s_PendingDestroys = new List<Object>();
        private static bool s_BehavioursUnsorted;
        private static bool s_Started;
        private static bool s_InFrame;
        private static int s_MainThreadId = -1;

        /// <summary>Raised each frame after Update and the player-loop systems; legacy Animation samples its clips here.</summary>
        internal static event Action AnimationUpdate;

        public static bool IsMainThread
        {
            get { return Environment.CurrentManagedThreadId == s_MainThreadId; }
        }

        /// <summary>
        /// Makes the calling thread the main thread and installs the main-thread
        /// SynchronizationContext on it; the first call also runs every static
        /// [RuntimeInitializeOnLoadMethod] method once, in Unity's load-type order.
        /// </summary>
        public static void Start()
        {
            BindMainThread();
            if (s_Started)
                return;
            s_Started = true;
            RunInitializeMethods();
        }

        // The thread that runs frames is the main thread (a test runner may move between threads).
        private static void BindMainThread()
        {
            s_MainThreadId = Environment.CurrentManagedThreadId;
            if (SynchronizationContext.Current != s_Context)
                SynchronizationContext.SetSynchronizationContext(s_Context);
        }

        public static void RunFrame()
        {
            if (!s_Started)
                Start();
            else
                BindMainThread();
            if (s_InFrame)
                throw new InvalidOperationException("EngineHost.RunFrame was called from inside a frame.");
            s_InFrame = true;
            try
            {
                Time.Advance();
                Graphics.BeginFrame();
                RunPosted();

                foreach (MonoBehaviour behaviour in SortedBehaviours())
                {
                    if (!behaviour.Started && IsRunning(behaviour))
                        behaviour.SendStart();
                }
                foreach (MonoBehaviour behaviour in SortedBehaviours())
                {
                    if (behaviour.Started && IsRunning(behaviour))
                        behaviour.SendUpdate();
                }

                LowLevel.PlayerLoop.Run();

                Action animationUpdate = AnimationUpdate;
                if (animationUpdate != null)
                {
                    try
                    {
                        animationUpdate();
                    }
                    catch (Exception e)
                    {
                        Debug.LogException(e);
                    }
                }

                foreach (MonoBehaviour behaviour in SortedBehaviours())
                {
                    if (behaviour.Started && IsRunning(behaviour))
                        behaviour.SendLateUpdate();
                }

                RunPendingDestroys();
                RunPosted();
            }
            finally
            {
                s_InFrame = false;
            }
        }

        public static void RunFrames(int n)
        {
            for (int i = 0; i < n; i++)
                RunFrame();
        }

        /// <summary>
        /// Runs frames until done() is true or maxFrames have run; between frames it runs posted
        /// work and, when none is waiting, waits up to ~1 ms for background work to post some.
        /// </summary>
        public static bool RunUntil(Func<bool> done, int maxFrames = 100000)
        {
            if (!s_Started)
                Start();
            else
                BindMainThread();
            for (int i = 0; i < maxFrames; i++)
            {
                if (done())
                    return true;
                RunFrame();
                if (done())
                    return true;
                if (s_Posted.IsEmpty)
                    s_PostedSignal.WaitOne(1);
                RunPosted();
            }
            return done();
        }

        /// <summary>Runs the Application.wantsToQuit handlers; true when none of them refuses.</summary>
        public static bool Quit()
        {
            return Application.InvokeWantsToQuit();
        }

        /// <summary>Queues work for the main thread; it runs at the next frame (or between frames in RunUntil). Any thread may call it.</summary>
        internal static void PostToMainThread(Action a)
        {
            s_Posted.Enqueue(a);
            s_PostedSignal.Set();
        }

        // Runs the work posted so far; work posted while it runs waits for the next call.
        private static void RunPosted()
        {
            int count = s_Posted.Count;
            for (int i = 0; i < count && s_Posted.TryDequeue(out Action work); i++)
            {
                try
                {
                    work();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
        }

        internal static void Register(MonoBehaviour behaviour)
        {
            lock (s_Lock)
            {
                s_Behaviours.Add(behaviour);
                s_BehavioursUnsorted = true;
            }
        }

        internal static void QueueDestroy(Object obj)
        {
            lock (s_Lock)
            {
                s_PendingDestroys.Add(obj);
            }
        }

        private static bool IsRunning(MonoBehaviour behaviour)
        {
            return !behaviour.IsDestroyingOrDestroyed && behaviour.isActiveAndEnabled;
        }

        private static MonoBehaviour[] SortedBehaviours()
        {
            lock (s_Lock)
            {
                s_Behaviours.RemoveAll(b => b.IsDestroyed);
                if (s_BehavioursUnsorted)
                {
                    s_Behaviours.Sort((a, b) =>
                    {
                        int byOrder = a.ExecutionOrder.CompareTo(b.ExecutionOrder);
                        return byOrder != 0 ? byOrder : a.GetInstanceID().CompareTo(b.GetInstanceID());
                    });
                    s_BehavioursUnsorted = false;
                }
                return s_Behaviours.ToArray();
            }
        }

        // Destroys queued with Object.Destroy; ones queued by OnDestroy run in the same pass.
        private static void RunPendingDestroys()
        {
            while (true)
            {
                Object[] pending;
                lock (s_Lock)
                {
                    if (s_PendingDestroys.Count == 0)
                        return;
                    pending = s_PendingDestroys.ToArray();
                    s_PendingDestroys.Clear();
                }
                foreach (Object obj in pending)
                    obj.DestroyNow();
            }
        }

        private static readonly RuntimeInitializeLoadType[] s_LoadTypeOrder =
        {
            RuntimeInitializeLoadType.SubsystemRegistration,
            RuntimeInitializeLoadType.AfterAssembliesLoaded,
            RuntimeInitializeLoadType.BeforeSplashScreen,
            RuntimeInitializeLoadType.BeforeSceneLoad,
            RuntimeInitializeLoadType.AfterSceneLoad,
        };

        private static void RunInitializeMethods()
        {
            var methods = new List<(int rank, int index, MethodInfo method)>();
            foreach (Assembly assembly in FindAssemblies())
            {
                foreach (Type type in GetTypes(assembly))
                {
                    if (type == null || type.ContainsGenericParameters)
                        continue;
                    const BindingFlags flags = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
                    foreach (MethodInfo method in type.GetMethods(flags))
                    {
                        var attribute = method.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>(false);
                        if (attribute == null || method.GetParameters().Length != 0 || method.ContainsGenericParameters)
                            continue;
                        methods.Add((Array.IndexOf(s_LoadTypeOrder, attribute.loadType), methods.Count, method));
                    }
                }
            }
            methods.Sort((a, b) => a.rank != b.rank ? a.rank.CompareTo(b.rank) : a.index.CompareTo(b.index));
            foreach (var entry in methods)
            {
                try
                {
                    entry.method.Invoke(null, null);
                }
                catch (TargetInvocationException e)
                {
                    Debug.LogException(e.InnerException ?? e);
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
        }

        // The loaded assemblies that use the engine, and those they reference (loaded here if the
        // program has not touched them yet); framework assemblies are not followed.
        private static List<Assembly> FindAssemblies()
        {
            Assembly engine = typeof(EngineHost).Assembly;
            string engineName = engine.GetName().Name;
            var result = new List<Assembly>();
            var seen = new HashSet<string>();
            var queue = new Queue<Assembly>(AppDomain.CurrentDomain.GetAssemblies());
            Assembly entry = Assembly.GetEntryAssembly();
            if (entry != null)
                queue.Enqueue(entry);
            while (queue.Count > 0)
            {
                Assembly assembly = queue.Dequeue();
                if (assembly.IsDynamic || !seen.Add(assembly.FullName) || IsFramework(assembly.GetName().Name))
                    continue;
                AssemblyName[] references = assembly.GetReferencedAssemblies();
                bool usesEngine = assembly == engine;
                foreach (AssemblyName reference in references)
                {
                    if (reference.Name == engineName)
                        usesEngine = true;
                    if (IsFramework(reference.Name) || seen.Contains(reference.FullName))
                        continue;
                    try
                    {
                        queue.Enqueue(Assembly.Load(reference));
                    }
                    catch (Exception)
                    {
                    }
                }
                if (usesEngine)
                    result.Add(assembly);
            }
            return result;
        }

        private static bool IsFramework(string name)
        {
            return name == null || name.StartsWith("System", StringComparison.Ordinal) || name.StartsWith("Microsoft", StringComparison.Ordinal)
                || name == "netstandard" || name == "mscorlib" || name == "WindowsBase";
        }

        private static Type[] GetTypes(Assembly assembly)
        {
            try
            {
                return assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                return e.Types;
            }
        }
    }
}
