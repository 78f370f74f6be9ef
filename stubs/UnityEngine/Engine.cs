// Stand-in for UnityEngine: the player loop (frames, messages, coroutines, Invoke, deferred Destroy)
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public static class Engine
    {
        public static float FrameStep = 0.05f;

        private const BindingFlags MethodFlags =
            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        private sealed class InvokeCall
        {
            public MonoBehaviour Target;
            public string Method;
            public double Due;
            public int Frame;
        }

        private sealed class TimedDestroy
        {
            public Object Target;
            public double Due;
        }

        private static readonly List<MonoBehaviour> s_pendingStart = new List<MonoBehaviour>();
        private static readonly List<MonoBehaviour> s_updaters = new List<MonoBehaviour>();
        private static readonly List<MonoBehaviour> s_lateUpdaters = new List<MonoBehaviour>();
        private static readonly List<Coroutine> s_coroutines = new List<Coroutine>();
        private static readonly List<InvokeCall> s_invokes = new List<InvokeCall>();
        private static readonly List<Object> s_pendingDestroy = new List<Object>();
        private static readonly List<TimedDestroy> s_timedDestroy = new List<TimedDestroy>();
        private static readonly Dictionary<(Type, string), MethodInfo> s_messages = new Dictionary<(Type, string), MethodInfo>();
        private static readonly Dictionary<(Type, string, Type), MethodInfo> s_messages1 = new Dictionary<(Type, string, Type), MethodInfo>();

        // One frame: clock, Start, Update, triggers, coroutines, LateUpdate, camera pre-render, Invoke calls, destroys.
        public static void Step()
        {
            Time.s_frameCount++;
            Time.s_time += FrameStep;
            // Real time steps by FrameStep along with the game clock, unlike Unity, where
            // realtimeSinceStartup follows the wall clock.
            Time.s_realtime += FrameStep;
            // Every frame lasts exactly FrameStep here, whereas Unity measures deltaTime from how
            // long the frame actually took.
            Time.s_deltaTime = FrameStep;

            FlushDestroys();
            RunStarts();
            RunUpdates(s_updaters, "Update");
            // Trigger messages fire after Update here. In Unity they come from the physics step,
            // which runs before Update. No FixedUpdate message is ever sent by this loop.
            Physics.UpdateTriggers();
            RunCoroutines();
            RunUpdates(s_lateUpdaters, "LateUpdate");
            Camera.FirePreRender();
            RunInvokes();
            RunTimedDestroys();
            FlushDestroys();
        }

        public static void Run(float seconds)
        {
            int frames = (int)Math.Ceiling(seconds / FrameStep - 1e-4);
            for (int i = 0; i < frames; i++) Step();
        }

        public static bool RunUntil(Func<bool> cond, float maxSeconds)
        {
            double end = Time.s_time + maxSeconds - 1e-6;
            while (true)
            {
                if (cond()) return true;
                if (Time.s_time >= end) return false;
                Step();
            }
        }

        public static void Quit()
        {
            foreach (Object o in Object.s_live.ToArray())
            {
                if (o is MonoBehaviour mb && !mb.m_destroyed && mb.m_awakeCalled && mb.m_gameObject.activeInHierarchy)
                {
                    Call(mb, "OnApplicationQuit");
                }
            }
        }

        // Like Component.SendMessage: calls the one-argument method (e.g. OnTriggerEnter(Collider)), or a
        // parameterless one of that name, on every MonoBehaviour of the target's GameObject. Returns whether
        // any of them had such a method.
        internal static bool SendMessage(Component target, string method, object arg)
        {
            if (Object.IsNull(target) || target.m_gameObject == null) return false;
            Type argType = arg != null ? arg.GetType() : typeof(object);
            bool any = false;
            foreach (Component c in target.m_gameObject.m_components.ToArray())
            {
                if (!(c is MonoBehaviour mb) || mb.m_destroyed) continue;
                MethodInfo m = FindMessage1(mb.GetType(), method, argType);
                if (m == null) continue;
                any = true;
                object result = Invoke(mb, m, m.GetParameters().Length == 0 ? null : new object[] { arg });
                if (result is IEnumerator routine) mb.StartCoroutine(routine);
            }
            // When no behaviour has the method, this only returns false. Unity's
            // Component.SendMessage, with its default RequireReceiver option, logs a "has no
            // receiver" error instead.
            return any;
        }

        internal static void LogException(Exception e)
        {
            // Exceptions thrown by messages and coroutines are written to standard output here,
            // not to Unity's console log as Debug.LogException does.
            System.Console.WriteLine(e.ToString());
        }

        // ---- messages ----

        internal static MethodInfo FindMessage(Type type, string name)
        {
            if (s_messages.TryGetValue((type, name), out MethodInfo found)) return found;
            for (Type t = type; t != null && t != typeof(Object); t = t.BaseType)
            {
                MethodInfo m = t.GetMethod(name, MethodFlags, null, Type.EmptyTypes, null);
                if (m != null)
                {
                    found = m;
                    break;
                }
            }
            s_messages[(type, name)] = found;
            return found;
        }

        private static MethodInfo FindMessage1(Type type, string name, Type argType)
        {
            if (s_messages1.TryGetValue((type, name, argType), out MethodInfo found)) return found;
            for (Type t = type; t != null && t != typeof(Object) && found == null; t = t.BaseType)
            {
                foreach (MethodInfo m in t.GetMethods(MethodFlags))
                {
                    if (m.Name != name) continue;
                    ParameterInfo[] ps = m.GetParameters();
                    if (ps.Length == 1 && ps[0].ParameterType.IsAssignableFrom(argType))
                    {
                        found = m;
                        break;
                    }
                    if (ps.Length == 0 && found == null) found = m;
                }
            }
            s_messages1[(type, name, argType)] = found;
            return found;
        }

        private static object Invoke(Object target, MethodInfo m, object[] args)
        {
            try
            {
                return m.Invoke(target, BindingFlags.DoNotWrapExceptions, null, args, null);
            }
            catch (Exception e)
            {
                LogException(e);
                return null;
            }
        }

        internal static void Call(Object target, string name)
        {
            MethodInfo m = FindMessage(target.GetType(), name);
            if (m == null) return;
            object result = Invoke(target, m, null);
            if (name == "Start" && result is IEnumerator routine && target is MonoBehaviour mb) mb.StartCoroutine(routine);
        }

        // ---- lifecycle ----

        // Brings one behaviour in line with its state: Awake and OnEnable once its GameObject is live,
        // OnDisable when it is disabled or its GameObject stops being live.
        internal static void RefreshBehaviour(MonoBehaviour mb)
        {
            if (mb.m_destroyed || mb.m_gameObject == null) return;
            GameObject go = mb.m_gameObject;
            bool live = go.activeInHierarchy;
            if (live && !mb.m_awakeCalled)
            {
                mb.m_awakeCalled = true;
                Register(mb);
                Call(mb, "Awake");
                if (mb.m_destroyed) return;
                live = go.activeInHierarchy;
            }
            if (live && mb.m_enabled)
            {
                if (mb.m_enableCalled) return;
                mb.m_enableCalled = true;
                if (!mb.m_started && !mb.m_startQueued)
                {
                    mb.m_startQueued = true;
                    s_pendingStart.Add(mb);
                }
                Call(mb, "OnEnable");
                return;
            }
            if (mb.m_enableCalled)
            {
                mb.m_enableCalled = false;
                Call(mb, "OnDisable");
            }
            if (!live) StopAllCoroutines(mb);
        }

        internal static void RefreshHierarchy(GameObject root)
        {
            if (root == null || root.m_destroyed) return;
            List<GameObject> objects = new List<GameObject>();
            root.CollectHierarchy(objects);
            foreach (GameObject g in objects)
            {
                if (g.m_destroyed) continue;
                List<Component> comps = g.m_components;
                bool any = false;
                for (int i = 0; i < comps.Count && !any; i++) any = comps[i] is MonoBehaviour;
                if (!any) continue;
                foreach (Component c in comps.ToArray())
                {
                    if (c is MonoBehaviour mb) RefreshBehaviour(mb);
                }
            }
        }

        private static void Register(MonoBehaviour mb)
        {
            if (mb.m_registered) return;
            mb.m_registered = true;
            Type t = mb.GetType();
            if (FindMessage(t, "Update") != null) s_updaters.Add(mb);
            if (FindMessage(t, "LateUpdate") != null) s_lateUpdaters.Add(mb);
        }

        internal static void WakeScriptableObject(ScriptableObject so)
        {
            Call(so, "Awake");
            if (!so.m_destroyed) Call(so, "OnEnable");
        }

        private static void RunStarts()
        {
            for (int pass = 0; pass < 10 && s_pendingStart.Count > 0; pass++)
            {
                MonoBehaviour[] batch = s_pendingStart.ToArray();
                s_pendingStart.Clear();
                foreach (MonoBehaviour mb in batch)
                {
                    mb.m_startQueued = false;
                    if (mb.m_destroyed || mb.m_started || !mb.isActiveAndEnabled) continue;
                    mb.m_started = true;
                    Call(mb, "Start");
                }
            }
        }

        private static void RunUpdates(List<MonoBehaviour> list, string message)
        {
            int n = list.Count;
            bool sawDestroyed = false;
            for (int i = 0; i < n; i++)
            {
                MonoBehaviour mb = list[i];
                if (mb.m_destroyed)
                {
                    sawDestroyed = true;
                    continue;
                }
                if (!mb.m_started || !mb.isActiveAndEnabled) continue;
                Call(mb, message);
            }
            if (sawDestroyed) list.RemoveAll(m => m.m_destroyed);
        }

        // ---- coroutines ----

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            Coroutine co = new Coroutine();
            co.m_owner = owner;
            co.m_stack.Push(routine);
            if (owner.m_coroutines == null) owner.m_coroutines = new List<Coroutine>();
            owner.m_coroutines.Add(co);
            s_coroutines.Add(co);
            Advance(co);
            return co;
        }

        internal static void StopCoroutine(Coroutine co)
        {
            co.m_done = true;
            if (co.m_owner != null && co.m_owner.m_coroutines != null) co.m_owner.m_coroutines.Remove(co);
        }

        internal static void StopAllCoroutines(MonoBehaviour mb)
        {
            if (mb.m_coroutines == null || mb.m_coroutines.Count == 0) return;
            foreach (Coroutine co in mb.m_coroutines) co.m_done = true;
            mb.m_coroutines.Clear();
        }

        // Runs a coroutine until it yields something to wait for or ends. A yielded IEnumerator runs
        // nested to completion before the outer one goes on.
        private static void Advance(Coroutine co)
        {
            while (!co.m_done)
            {
                if (co.m_stack.Count == 0)
                {
                    StopCoroutine(co);
                    return;
                }
                IEnumerator top = co.m_stack.Peek();
                bool moved;
                try
                {
                    moved = top.MoveNext();
                }
                catch (Exception e)
                {
                    LogException(e);
                    StopCoroutine(co);
                    return;
                }
                if (co.m_done) return;
                if (!moved)
                {
                    co.m_stack.Pop();
                    continue;
                }
                object current = top.Current;
                co.m_resumeFrame = Time.s_frameCount + 1;
                if (current is IEnumerator inner)
                {
                    co.m_stack.Push(inner);
                    continue;
                }
                if (current is WaitForSeconds w)
                {
                    co.m_resumeTime = Time.s_time + w.m_Seconds;
                    return;
                }
                if (current is WaitUntil u)
                {
                    bool ready;
                    try
                    {
                        ready = u.m_Predicate();
                    }
                    catch (Exception e)
                    {
                        LogException(e);
                        StopCoroutine(co);
                        return;
                    }
                    if (ready) continue;
                    co.m_waitUntil = u.m_Predicate;
                    return;
                }
                if (current is Coroutine other && !other.m_done)
                {
                    co.m_waitFor = other;
                    return;
                }
                // Any other yielded value resumes on the next frame, including null, a finished
                // Coroutine, WaitForEndOfFrame and WaitForFixedUpdate. In Unity, WaitForEndOfFrame
                // resumes at the end of the current frame, and WaitForFixedUpdate resumes after
                // the next physics step.
                return;
            }
        }

        private static bool IsReady(Coroutine co)
        {
            if (Time.s_frameCount < co.m_resumeFrame) return false;
            if (co.m_resumeTime >= 0 && Time.s_time < co.m_resumeTime - 1e-6) return false;
            if (co.m_waitFor != null && !co.m_waitFor.m_done) return false;
            if (co.m_waitUntil != null && !co.m_waitUntil()) return false;
            return true;
        }

        private static void RunCoroutines()
        {
            int n = s_coroutines.Count;
            for (int i = 0; i < n; i++)
            {
                Coroutine co = s_coroutines[i];
                if (co.m_done) continue;
                bool ready;
                try
                {
                    ready = IsReady(co);
                }
                catch (Exception e)
                {
                    LogException(e);
                    StopCoroutine(co);
                    continue;
                }
                if (!ready) continue;
                co.m_resumeTime = -1;
                co.m_waitFor = null;
                co.m_waitUntil = null;
                Advance(co);
            }
            s_coroutines.RemoveAll(c => c.m_done);
        }

        // ---- Invoke ----

        internal static void ScheduleInvoke(MonoBehaviour target, string method, float time)
        {
            s_invokes.Add(new InvokeCall { Target = target, Method = method, Due = Time.s_time + time, Frame = Time.s_frameCount + 1 });
        }

        private static void RunInvokes()
        {
            if (s_invokes.Count == 0) return;
            List<InvokeCall> due = new List<InvokeCall>();
            foreach (InvokeCall call in s_invokes)
            {
                if (Time.s_frameCount >= call.Frame && Time.s_time >= call.Due - 1e-6) due.Add(call);
            }
            foreach (InvokeCall call in due)
            {
                s_invokes.Remove(call);
                if (call.Target.m_destroyed) continue;
                if (FindMessage(call.Target.GetType(), call.Method) == null)
                {
                    System.Console.WriteLine("Trying to Invoke method: " + call.Target.GetType().Name + "." + call.Method + " couldn't be called.");
                    continue;
                }
                Call(call.Target, call.Method);
            }
        }

        // ---- destruction ----

        internal static void QueueDestroy(Object obj, float t)
        {
            if (t <= 0f) s_pendingDestroy.Add(obj);
            else s_timedDestroy.Add(new TimedDestroy { Target = obj, Due = Time.s_time + t });
        }

        private static void FlushDestroys()
        {
            while (s_pendingDestroy.Count > 0)
            {
                Object[] batch = s_pendingDestroy.ToArray();
                s_pendingDestroy.Clear();
                foreach (Object o in batch)
                {
                    if (!o.m_destroyed) DestroyNow(o);
                }
            }
        }

        private static void RunTimedDestroys()
        {
            if (s_timedDestroy.Count == 0) return;
            List<TimedDestroy> due = s_timedDestroy.FindAll(d => Time.s_time >= d.Due - 1e-6);
            foreach (TimedDestroy d in due)
            {
                s_timedDestroy.Remove(d);
                if (!d.Target.m_destroyed) s_pendingDestroy.Add(d.Target);
            }
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj.m_destroyed || obj.m_destroying) return;
            if (obj is GameObject go)
            {
                DestroyGameObject(go);
            }
            else if (obj is Transform)
            {
                System.Console.WriteLine("Destroying the transform component is not permitted. Destroy the game object instead.");
            }
            else if (obj is Component c)
            {
                DestroyComponent(c);
            }
            else
            {
                obj.m_destroying = true;
                if (obj is ScriptableObject)
                {
                    Call(obj, "OnDisable");
                    Call(obj, "OnDestroy");
                }
                obj.MarkDestroyed();
            }
        }

        private static void DestroyComponent(Component c)
        {
            c.m_destroying = true;
            if (c is MonoBehaviour mb)
            {
                if (mb.m_enableCalled)
                {
                    mb.m_enableCalled = false;
                    Call(mb, "OnDisable");
                }
                StopAllCoroutines(mb);
                if (mb.m_awakeCalled) Call(mb, "OnDestroy");
            }
            if (c.m_gameObject != null) c.m_gameObject.m_components.Remove(c);
            c.MarkDestroyed();
        }

        private static void DestroyGameObject(GameObject go)
        {
            go.m_destroying = true;
            List<GameObject> objects = new List<GameObject>();
            go.CollectHierarchy(objects);
            foreach (GameObject g in objects)
            {
                foreach (Component c in g.m_components.ToArray())
                {
                    if (c is MonoBehaviour mb && mb.m_enableCalled && !mb.m_destroyed)
                    {
                        mb.m_enableCalled = false;
                        Call(mb, "OnDisable");
                    }
                }
            }
            foreach (GameObject g in objects)
            {
                g.m_destroying = true;
                foreach (Component c in g.m_components.ToArray())
                {
                    if (!(c is MonoBehaviour mb) || mb.m_destroyed) continue;
                    StopAllCoroutines(mb);
                    mb.m_destroying = true;
                    if (mb.m_awakeCalled) Call(mb, "OnDestroy");
                }
            }
            Transform t = go.m_transform;
            if (t.m_parent != null)
            {
                t.m_parent.m_children.Remove(t);
                t.m_parent = null;
            }
            objects.Clear();
            go.CollectHierarchy(objects);
            foreach (GameObject g in objects)
            {
                foreach (Component c in g.m_components)
                {
                    if (c is MonoBehaviour mb) StopAllCoroutines(mb);
                    c.MarkDestroyed();
                }
                g.MarkDestroyed();
            }
        }
    }
}
