// Part of the engine stand-in (stands in for Unity): Awaitable, Awaitable<T> and their async
// method builders. Continuations run where the awaitable completes: on the main thread, inside
// the frame loop.
using System;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;

namespace UnityEngine;

[AsyncMethodBuilder(typeof(AwaitableAsyncMethodBuilder))]
public class Awaitable
{
    bool completed;
    Exception error;
    Action continuation;
    IAsyncStateMachine machine;

    /// <summary>
    /// A fresh instance is made for every call and never reused, unlike Unity, which pools
    /// Awaitable instances so that each one may be awaited only once.
    /// </summary>
    internal Awaitable() { }

    /// <summary>
    /// This is internal here, while Unity's Awaitable exposes IsCompleted publicly and also offers
    /// Cancel.
    /// </summary>
    internal bool IsCompleted => completed;

    internal void Complete(Exception exception)
    {
        if (completed) return;
        completed = true;
        error = exception;
        Action next = continuation;
        continuation = null;
        next?.Invoke();
    }

    internal void OnCompleted(Action next)
    {
        if (completed) next();
        else continuation += next;
    }

    internal void ThrowIfFailed()
    {
        if (error != null) ExceptionDispatchInfo.Capture(error).Throw();
    }

    public Awaiter GetAwaiter() => new(this);

    public readonly struct Awaiter : ICriticalNotifyCompletion
    {
        readonly Awaitable awaitable;
        internal Awaiter(Awaitable awaitable) { this.awaitable = awaitable; }
        public bool IsCompleted => awaitable.completed;
        public void GetResult() => awaitable.ThrowIfFailed();
        public void OnCompleted(Action continuation) => awaitable.OnCompleted(continuation);
        public void UnsafeOnCompleted(Action continuation) => awaitable.OnCompleted(continuation);
    }

    // The state machine is boxed once, on its first suspension, and resumed from that box.
    internal Action Resume<TStateMachine>(ref TStateMachine stateMachine) where TStateMachine : IAsyncStateMachine
    {
        machine ??= stateMachine;
        return machine.MoveNext;
    }

    public struct AwaitableAsyncMethodBuilder
    {
        Awaitable task;
        public static AwaitableAsyncMethodBuilder Create() => new() { task = new Awaitable() };
        public Awaitable Task => task;
        public void Start<TStateMachine>(ref TStateMachine stateMachine) where TStateMachine : IAsyncStateMachine => stateMachine.MoveNext();
        public void SetStateMachine(IAsyncStateMachine stateMachine) { }
        public void SetResult() => task.Complete(null);
        public void SetException(Exception exception) => task.Complete(exception);
        public void AwaitOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
            where TAwaiter : INotifyCompletion where TStateMachine : IAsyncStateMachine
            => awaiter.OnCompleted(task.Resume(ref stateMachine));
        public void AwaitUnsafeOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
            where TAwaiter : ICriticalNotifyCompletion where TStateMachine : IAsyncStateMachine
            => awaiter.UnsafeOnCompleted(task.Resume(ref stateMachine));
    }

    public struct AwaitableAsyncMethodBuilder<T>
    {
        Awaitable<T> task;
        public static AwaitableAsyncMethodBuilder<T> Create() => new() { task = new Awaitable<T>() };
        public Awaitable<T> Task => task;
        public void Start<TStateMachine>(ref TStateMachine stateMachine) where TStateMachine : IAsyncStateMachine => stateMachine.MoveNext();
        public void SetStateMachine(IAsyncStateMachine stateMachine) { }
        public void SetResult(T result) { task.result = result; task.Complete(null); }
        public void SetException(Exception exception) => task.Complete(exception);
        public void AwaitOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
            where TAwaiter : INotifyCompletion where TStateMachine : IAsyncStateMachine
            => awaiter.OnCompleted(task.Resume(ref stateMachine));
        public void AwaitUnsafeOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
            where TAwaiter : ICriticalNotifyCompletion where TStateMachine : IAsyncStateMachine
            => awaiter.UnsafeOnCompleted(task.Resume(ref stateMachine));
    }
}

[AsyncMethodBuilder(typeof(Awaitable.AwaitableAsyncMethodBuilder<>))]
public class Awaitable<T> : Awaitable
{
    internal T result;
    internal Awaitable() { }

    public new Awaiter GetAwaiter() => new(this);

    public new readonly struct Awaiter : ICriticalNotifyCompletion
    {
        readonly Awaitable<T> awaitable;
        internal Awaiter(Awaitable<T> awaitable) { this.awaitable = awaitable; }
        public bool IsCompleted => awaitable.IsCompleted;
        public T GetResult() { awaitable.ThrowIfFailed(); return awaitable.result; }
        public void OnCompleted(Action continuation) => awaitable.OnCompleted(continuation);
        public void UnsafeOnCompleted(Action continuation) => awaitable.OnCompleted(continuation);
    }
}

// A running engine operation; awaiting it resumes on the main thread when it is done.
public class AsyncOperation : YieldInstruction
{
    /// <summary>
    /// Only completion is modelled here: there is no isDone, progress, priority or completed event,
    /// all of which Unity's AsyncOperation has.
    /// </summary>
    readonly Awaitable done = new();
    internal void Complete() => done.Complete(null);
    public Awaitable.Awaiter GetAwaiter() => done.GetAwaiter();
}
