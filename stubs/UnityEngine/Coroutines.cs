// Stand-in for the game engine's UnityEngine API: coroutines and the things they can wait on.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine;

/// <summary>
/// Runs script coroutines outside the engine: Coroutines.Start runs a routine up to its first
/// yield, and each Engine.Step calls ResumeAll, which resumes a routine once the thing it yielded
/// is over. A yielded IEnumerator runs nested on the coroutine's stack.
/// </summary>
public class YieldInstruction { }

public sealed class WaitForSeconds : YieldInstruction
{
    internal readonly float m_Seconds;
    public WaitForSeconds(float seconds) { m_Seconds = seconds; }
}

/// <summary>
/// In this stub this is only an abstract keepWaiting, checked directly by Coroutines.Ready; in
/// Unity it also implements IEnumerator, with MoveNext returning keepWaiting.
/// </summary>
public abstract class CustomYieldInstruction
{
    public abstract bool keepWaiting { get; }
}

public class AsyncOperation : YieldInstruction
{
    Action<AsyncOperation> m_completed;

    public bool isDone { get; private set; }
    /// <summary>
    /// Reads only 0 or 1 here, unlike Unity, whose operations report progress between those while
    /// loading.
    /// </summary>
    public float progress => isDone ? 1f : 0f;

    // A handler added after completion runs at once.
    public event Action<AsyncOperation> completed
    {
        add { if (isDone) value?.Invoke(this); else m_completed += value; }
        remove => m_completed -= value;
    }

    internal void Complete()
    {
        if (isDone) return;
        isDone = true;
        Action<AsyncOperation> handlers = m_completed;
        m_completed = null;
        handlers?.Invoke(this);
    }
}

public sealed class Coroutine : YieldInstruction
{
    internal readonly MonoBehaviour m_owner;
    internal readonly IEnumerator m_routine;
    // The routine at the bottom, nested IEnumerators it yielded above it.
    internal readonly Stack<IEnumerator> m_stack = new Stack<IEnumerator>();
    internal object m_waitingOn;
    internal int m_frame;
    internal float m_until;
    internal bool m_done, m_running, m_stopRequested;

    internal Coroutine(MonoBehaviour owner, IEnumerator routine)
    {
        m_owner = owner;
        m_routine = routine;
        m_stack.Push(routine);
    }
}

internal static class Coroutines
{
    static readonly List<Coroutine> s_running = new List<Coroutine>();

    // Runs the routine up to its first yield now; Engine.Step resumes it after that.
    internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
    {
        if (routine == null) throw new ArgumentNullException(nameof(routine));
        if (owner.m_destroyed || !owner.gameObject.activeInHierarchy)
        {
            Debug.LogError("Coroutine couldn't be started because the game object '" + owner.name + "' is inactive!");
            return null;
        }
        var c = new Coroutine(owner, routine);
        s_running.Add(c);
        Advance(c);
        return c;
    }

    static void Advance(Coroutine c)
    {
        c.m_running = true;
        try
        {
            while (true)
            {
                IEnumerator top = c.m_stack.Peek();
                bool moved;
                try { moved = top.MoveNext(); }
                catch (Exception e)
                {
                    Messages.LogException(e);
                    Finish(c);
                    return;
                }
                if (c.m_stopRequested) { Finish(c); return; }
                if (!moved)
                {
                    c.m_stack.Pop();
                    (top as IDisposable)?.Dispose();
                    if (c.m_stack.Count == 0) { Finish(c); return; }
                    continue;
                }
                object yielded = top.Current;
                if (yielded is IEnumerator nested)
                {
                    c.m_stack.Push(nested);
                    continue;
                }
                c.m_waitingOn = yielded;
                c.m_frame = Time.frameCount;
                if (yielded is WaitForSeconds wait) c.m_until = Time.time + wait.m_Seconds;
                return;
            }
        }
        finally { c.m_running = false; }
    }

    // Never in the frame it yielded; after that when what it waits on is over.
    static bool Ready(Coroutine c)
    {
        if (Time.frameCount <= c.m_frame) return false;
        switch (c.m_waitingOn)
        {
            case WaitForSeconds _: return Time.time >= c.m_until;
            case Coroutine other: return other.m_done;
            case AsyncOperation op: return op.isDone;
            case CustomYieldInstruction custom: return !custom.keepWaiting;
            default: return true;
        }
    }

    internal static void ResumeAll()
    {
        foreach (Coroutine c in s_running.ToArray())
        {
            if (c.m_done) continue;
            if (c.m_owner.m_destroyed || !c.m_owner.gameObject.activeInHierarchy) { Finish(c); continue; }
            bool ready;
            try { ready = Ready(c); }
            catch (Exception e) { Messages.LogException(e); Finish(c); continue; }
            if (ready) Advance(c);
        }
        s_running.RemoveAll(c => c.m_done);
    }

    // Disposing the enumerators runs their finally blocks.
    static void Finish(Coroutine c)
    {
        c.m_done = true;
        while (c.m_stack.Count > 0)
        {
            IEnumerator e = c.m_stack.Pop();
            try { (e as IDisposable)?.Dispose(); }
            catch (Exception ex) { Messages.LogException(ex); }
        }
    }

    internal static void Stop(Coroutine c)
    {
        if (c == null || c.m_done) return;
        if (c.m_running) c.m_stopRequested = true;
        else Finish(c);
    }

    internal static void StopAll(MonoBehaviour owner)
    {
        foreach (Coroutine c in s_running.ToArray())
        {
            if (ReferenceEquals(c.m_owner, owner)) Stop(c);
        }
    }

    internal static void Clear()
    {
        foreach (Coroutine c in s_running.ToArray()) Stop(c);
        s_running.Clear();
    }
}
