// Stand-in for Unity's player loop: frames, Time, coroutines and Invoke, driven by the host.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Advances Time by a fixed step on each Frame call. Start is sent once, then FixedUpdate,
    /// Update and LateUpdate go to awoken active behaviours. Due Invoke calls fire, coroutines
    /// whose yield is met resume, and OnGUI is drawn last.
    /// </summary>
    public static class Time
    {
        public static float time { get; internal set; }
        public static double timeAsDouble => time;
        public static float deltaTime { get; internal set; } = 0.02f;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float fixedTime => time;
        public static float unscaledTime => time;
        public static double unscaledTimeAsDouble => time;
        public static float unscaledDeltaTime => deltaTime;
        public static float realtimeSinceStartup => time;
        /// <summary>
        /// timeScale is stored but never applied: deltaTime, unscaledDeltaTime, fixedTime and
        /// realtimeSinceStartup all follow the same game clock, unlike Unity.
        /// </summary>
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; internal set; }
        public static float smoothDeltaTime => deltaTime;
    }

    public class YieldInstruction { }
    public sealed class WaitForSeconds : YieldInstruction { internal readonly float seconds; public WaitForSeconds(float seconds) { this.seconds = seconds; } }
    public sealed class WaitForSecondsRealtime : YieldInstruction { internal readonly float seconds; public WaitForSecondsRealtime(float seconds) { this.seconds = seconds; } }
    public sealed class WaitForEndOfFrame : YieldInstruction { }
    public sealed class WaitForFixedUpdate : YieldInstruction { }
    public sealed class WaitUntil : YieldInstruction { internal readonly Func<bool> done; public WaitUntil(Func<bool> predicate) { done = predicate; } }
    public sealed class WaitWhile : YieldInstruction { internal readonly Func<bool> busy; public WaitWhile(Func<bool> predicate) { busy = predicate; } }
    /// <summary>
    /// isDone starts true and progress is fixed at 1, so yielding an operation never delays, unlike
    /// a Unity load still in progress.
    /// </summary>
    public class AsyncOperation : YieldInstruction { public bool isDone { get; internal set; } = true; public float progress => 1f; }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour owner;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal object waiting;
        internal float resumeAt;
        internal bool finished;
        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { this.owner = owner; stack.Push(routine); }
    }

    /// <summary>The host's frame loop: Start once, then FixedUpdate, Update, LateUpdate and OnGUI on
    /// active behaviours; coroutines and delayed calls advance with Time.</summary>
    public static class Scheduler
    {
        static readonly List<Coroutine> routines = new List<Coroutine>();
        sealed class Call { internal float at; internal Action action; internal MonoBehaviour owner; internal string method; internal float rate; }
        static readonly List<Call> calls = new List<Call>();

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            if (routine == null) return null;
            var c = new Coroutine(owner, routine);
            if (Step(c)) routines.Add(c);
            return c;
        }
        internal static void Stop(Coroutine c) { if (c != null) { c.finished = true; routines.Remove(c); } }
        internal static void Stop(MonoBehaviour owner, IEnumerator routine) => routines.Where(c => c.owner == owner && c.stack.Contains(routine)).ToList().ForEach(Stop);
        internal static void StopAll(MonoBehaviour owner) => routines.Where(c => ReferenceEquals(c.owner, owner)).ToList().ForEach(Stop);

        static bool Ready(Coroutine c)
        {
            switch (c.waiting)
            {
                case null: return true;
                // WaitForSecondsRealtime counts game time here, not real time as in Unity.
                case WaitForSeconds _: case WaitForSecondsRealtime _: return Time.time >= c.resumeAt;
                case WaitUntil u: return u.done();
                case WaitWhile w: return !w.busy();
                case Coroutine inner: return inner.finished;
                case AsyncOperation op: return op.isDone;
                default: return true;
            }
        }

        // Runs the coroutine to its next yield; false once it has ended.
        static bool Step(Coroutine c)
        {
            while (c.stack.Count > 0)
            {
                IEnumerator top = c.stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); more = false; c.stack.Clear(); break; }
                if (!more) { c.stack.Pop(); continue; }
                object y = top.Current;
                if (y is IEnumerator nested) { c.stack.Push(nested); continue; }
                c.waiting = y;
                if (y is WaitForSeconds s) c.resumeAt = Time.time + s.seconds;
                if (y is WaitForSecondsRealtime r) c.resumeAt = Time.time + r.seconds;
                return true;
            }
            c.finished = true;
            return false;
        }

        internal static void Later(float delay, Action action, MonoBehaviour owner = null, string method = null) =>
            calls.Add(new Call { at = Time.time + delay, action = action, owner = owner, method = method });
        internal static void Repeat(MonoBehaviour owner, string method, float delay, float rate) =>
            calls.Add(new Call { at = Time.time + delay, action = () => { if (owner) owner.StandInSend(method); }, owner = owner, method = method, rate = Math.Max(rate, 0.001f) });
        internal static void Cancel(MonoBehaviour owner, string method) => calls.RemoveAll(c => ReferenceEquals(c.owner, owner) && (method == null || c.method == method));
        internal static bool IsInvoking(MonoBehaviour owner, string method) => calls.Any(c => ReferenceEquals(c.owner, owner) && c.method == method);

        static IEnumerable<MonoBehaviour> Active() =>
            GameObject.Live.ToList().Where(g => g && g.activeInHierarchy)
                .SelectMany(g => g.components.OfType<MonoBehaviour>().ToList()).Where(b => b.isActiveAndEnabled && b.awoken);

        /// <summary>Runs one frame of <paramref name="delta"/> seconds.</summary>
        public static void Frame(float delta = 0.02f)
        {
            Time.deltaTime = delta;
            Time.time += delta;
            Time.frameCount++;
            foreach (MonoBehaviour b in Active().ToList())
                if (!b.started && b.isActiveAndEnabled) { b.started = true; b.StandInSend("Start"); }
            // FixedUpdate and the physics step run exactly once per frame whatever delta is,
            // whereas Unity runs them zero or more times to keep pace with fixedDeltaTime.
            foreach (string message in new[] { "FixedUpdate", "Update", "LateUpdate" })
            {
                foreach (MonoBehaviour b in Active().ToList())
                    if (b.isActiveAndEnabled && b.started) b.StandInSend(message);
                if (message == "FixedUpdate") Rigidbody.Step(Time.fixedDeltaTime);
            }
            foreach (Call call in calls.ToList())
            {
                if (call.at > Time.time || !calls.Contains(call)) continue;
                if (call.rate > 0) call.at += call.rate; else calls.Remove(call);
                call.action();
            }
            foreach (Coroutine c in routines.ToList())
            {
                if (c.finished || !c.owner || !c.owner.gameObject.activeInHierarchy) { routines.Remove(c); c.finished = true; continue; }
                if (Ready(c) && !Step(c)) routines.Remove(c);
            }
            GUIStandIn.Draw(Active().Where(b => b.StandInHas("OnGUI")).ToList());
        }

        /// <summary>Runs frames until <paramref name="seconds"/> of game time have passed.</summary>
        public static void Run(float seconds, float delta = 0.02f)
        {
            for (float t = 0; t < seconds; t += delta) Frame(delta);
        }
    }
}
