// Stand-in for UnityEngine.MonoBehaviour, Coroutine, YieldInstruction, WaitForSeconds (engine): coroutines and Invoke run by Engine.Step.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class YieldInstruction { }
    public sealed class WaitForSeconds : YieldInstruction { internal readonly float seconds; public WaitForSeconds(float seconds) => this.seconds = seconds; }

    public sealed class Coroutine : YieldInstruction
    {
        internal static readonly List<Coroutine> running = new();
        internal MonoBehaviour owner;
        internal readonly Stack<IEnumerator> stack = new();
        internal bool done;
        object wait;
        int frame;

        // Runs the routine until its next yield; a yielded IEnumerator runs nested, a yielded Coroutine is waited for.
        internal void Step()
        {
            frame = Time.frameCount;
            wait = null;
            while (!done)
            {
                var top = stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Engine.Report(e); done = true; return; }
                if (!more) { stack.Pop(); done = stack.Count == 0; continue; }
                if (top.Current is IEnumerator nested) { stack.Push(nested); continue; }
                wait = top.Current is WaitForSeconds w ? Time.time + w.seconds : top.Current;
                return;
            }
        }
        bool Ready => wait switch { float at => Time.time >= at - 1e-5f, Coroutine c => c.done, _ => frame != Time.frameCount };
        internal static void RunAll()
        {
            foreach (var c in running.ToArray())
            {
                if (!c.done && !(c.owner && c.owner.gameObject.activeInHierarchy)) c.done = true;
                if (!c.done && c.Ready) c.Step();
            }
            running.RemoveAll(c => c.done);
        }
    }

    public class MonoBehaviour : Behaviour
    {
        sealed class Invocation { public MonoBehaviour owner; public string name; public float at, repeat; }
        static readonly List<Invocation> invokes = new();

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (destroyed || !gameObject.activeInHierarchy) { Engine.Report(new InvalidOperationException("Coroutine couldn't be started because the game object '" + name + "' is inactive!")); return null; }
            var c = new Coroutine { owner = this };
            c.stack.Push(routine);
            Coroutine.running.Add(c);
            c.Step();
            return c;
        }
        public void StopCoroutine(Coroutine routine) { if (routine != null && routine.owner == this) routine.done = true; }
        public void StopCoroutine(IEnumerator routine) { foreach (var c in Coroutine.running) if (c.owner == this && c.stack.Contains(routine)) c.done = true; }
        public void StopAllCoroutines() { foreach (var c in Coroutine.running) if (c.owner == this) c.done = true; }

        public void Invoke(string methodName, float time) => invokes.Add(new Invocation { owner = this, name = methodName, at = Time.time + time, repeat = -1 });
        /// <summary>
        /// A repeatRate of zero or less makes this a one-shot call, because RunInvokes removes the
        /// entry after it fires; Unity throws an exception for a repeat rate that is not positive.
        /// </summary>
        public void InvokeRepeating(string methodName, float time, float repeatRate) => invokes.Add(new Invocation { owner = this, name = methodName, at = Time.time + time, repeat = repeatRate });
        public void CancelInvoke() => invokes.RemoveAll(i => i.owner == this);
        public void CancelInvoke(string methodName) => invokes.RemoveAll(i => i.owner == this && i.name == methodName);
        public bool IsInvoking() => invokes.Exists(i => i.owner == this);
        public bool IsInvoking(string methodName) => invokes.Exists(i => i.owner == this && i.name == methodName);

        internal static void RunInvokes()
        {
            invokes.RemoveAll(i => !i.owner);
            foreach (var i in invokes.ToArray())
            {
                if (!invokes.Contains(i) || !i.owner || !i.owner.gameObject.activeInHierarchy || Time.time < i.at - 1e-5f) continue;
                if (i.repeat > 0) i.at += i.repeat; else invokes.Remove(i);
                i.owner.Send(i.name);
            }
        }
        internal static void ResetAll() { invokes.Clear(); Coroutine.running.Clear(); }
    }
}
