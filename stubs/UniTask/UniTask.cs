// Stand-in for UniTask (Cysharp.Threading.Tasks): UniTask and UniTaskVoid with their async method
// builders, Delay, RunOnThreadPool, SwitchToMainThread and Forget. Awaits resume on the engine
// stand-in's loop (one thread, driven by UnityEngine.EngineLoop.Tick).
using System;
using System.Runtime.CompilerServices;
using System.Threading;

namespace Cysharp.Threading.Tasks
{
    public enum UniTaskStatus
    {
        Pending = 0,
        Succeeded = 1,
        Faulted = 2,
        Canceled = 3
    }

    /// <summary>
    /// An awaitable with no result. A default UniTask is already completed.
    /// </summary>
    [AsyncMethodBuilder(typeof(CompilerServices.AsyncUniTaskMethodBuilder))]
    public readonly struct UniTask
    {
        internal readonly UniTaskPromise source;

        public static readonly UniTask CompletedTask = default;

        internal UniTask(UniTaskPromise source)
        {
            this.source = source;
        }

        public UniTaskStatus Status => source == null ? UniTaskStatus.Succeeded : source.Status;

        public Awaiter GetAwaiter() => new Awaiter(this);

        /// <summary>
        /// Completes after the given time of the loop's game time (or real time when
        /// ignoreTimeScale is set) has passed.
        /// </summary>
        public static UniTask Delay(int millisecondsDelay, bool ignoreTimeScale = false, CancellationToken cancellationToken = default)
        {
            if (cancellationToken.IsCancellationRequested)
            {
                return FromCanceled();
            }
            var promise = new UniTaskPromise();
            PlayerLoopRunner.AddDelay(promise, Math.Max(0, millisecondsDelay) / 1000f, ignoreTimeScale, cancellationToken);
            return new UniTask(promise);
        }

        /// <summary>
        /// The stand-in keeps one thread: the work starts at once on the calling thread, and its
        /// awaits resume on the loop like every other await.
        /// </summary>
        public static UniTask RunOnThreadPool(Func<UniTask> action, bool configureAwait = true, CancellationToken cancellationToken = default)
        {
            if (cancellationToken.IsCancellationRequested)
            {
                return FromCanceled();
            }
            try
            {
                return action();
            }
            catch (Exception e)
            {
                return FromException(e);
            }
        }

        /// <summary>
        /// Completes at once on the loop's thread; elsewhere the continuation runs on the next frame.
        /// </summary>
        public static SwitchToMainThreadAwaitable SwitchToMainThread(CancellationToken cancellationToken = default)
        {
            return new SwitchToMainThreadAwaitable(cancellationToken);
        }

        public static UniTask FromException(Exception exception)
        {
            var promise = new UniTaskPromise();
            promise.TrySetException(exception);
            return new UniTask(promise);
        }

        public static UniTask FromCanceled()
        {
            var promise = new UniTaskPromise();
            promise.TrySetCanceled();
            return new UniTask(promise);
        }

        public readonly struct Awaiter : ICriticalNotifyCompletion
        {
            private readonly UniTask task;

            public Awaiter(UniTask task)
            {
                this.task = task;
            }

            public bool IsCompleted => task.source == null || task.source.IsCompleted;

            public void GetResult()
            {
                task.source?.GetResult();
            }

            public void OnCompleted(Action continuation)
            {
                UnsafeOnCompleted(continuation);
            }

            public void UnsafeOnCompleted(Action continuation)
            {
                if (task.source == null)
                {
                    continuation();
                }
                else
                {
                    task.source.OnCompleted(continuation);
                }
            }
        }
    }

    /// <summary>
    /// The return type of fire-and-forget async methods. Their exceptions are logged.
    /// </summary>
    [AsyncMethodBuilder(typeof(CompilerServices.AsyncUniTaskVoidMethodBuilder))]
    public readonly struct UniTaskVoid
    {
        public void Forget()
        {
        }
    }

    public readonly struct SwitchToMainThreadAwaitable
    {
        private readonly CancellationToken cancellationToken;

        public SwitchToMainThreadAwaitable(CancellationToken cancellationToken)
        {
            this.cancellationToken = cancellationToken;
        }

        public Awaiter GetAwaiter() => new Awaiter(cancellationToken);

        public readonly struct Awaiter : ICriticalNotifyCompletion
        {
            private readonly CancellationToken cancellationToken;

            public Awaiter(CancellationToken cancellationToken)
            {
                this.cancellationToken = cancellationToken;
            }

            public bool IsCompleted => PlayerLoopRunner.IsMainThread;

            public void GetResult()
            {
                cancellationToken.ThrowIfCancellationRequested();
            }

            public void OnCompleted(Action continuation)
            {
                UnsafeOnCompleted(continuation);
            }

            public void UnsafeOnCompleted(Action continuation)
            {
                PlayerLoopRunner.Post(continuation);
            }
        }
    }

    public static class UniTaskExtensions
    {
        /// <summary>
        /// Lets the task run on without awaiting it; an exception it ends with is logged.
        /// </summary>
        public static void Forget(this UniTask task)
        {
            if (task.source == null)
            {
                return;
            }
            task.source.OnCompleted(() =>
            {
                if (task.source.Status == UniTaskStatus.Faulted)
                {
                    UnityEngine.Debug.LogException(task.source.Exception);
                }
            });
        }
    }

    /// <summary>
    /// The completion source behind a UniTask: its state, its exception and the continuations
    /// waiting on it, run in order when it completes.
    /// </summary>
    internal class UniTaskPromise
    {
        private Action continuations;

        public UniTaskStatus Status { get; private set; }
        public Exception Exception { get; private set; }
        public bool IsCompleted => Status != UniTaskStatus.Pending;

        public bool TrySetResult()
        {
            return Complete(UniTaskStatus.Succeeded, null);
        }

        public bool TrySetException(Exception exception)
        {
            return Complete(exception is OperationCanceledException ? UniTaskStatus.Canceled : UniTaskStatus.Faulted, exception);
        }

        public bool TrySetCanceled()
        {
            return Complete(UniTaskStatus.Canceled, new OperationCanceledException());
        }

        private bool Complete(UniTaskStatus status, Exception exception)
        {
            if (IsCompleted)
            {
                return false;
            }
            Status = status;
            Exception = exception;
            Action run = continuations;
            continuations = null;
            run?.Invoke();
            return true;
        }

        public void OnCompleted(Action continuation)
        {
            if (IsCompleted)
            {
                continuation();
            }
            else
            {
                continuations += continuation;
            }
        }

        public void GetResult()
        {
            if (Status == UniTaskStatus.Pending)
            {
                throw new InvalidOperationException("UniTask has not completed yet.");
            }
            if (Exception != null)
            {
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(Exception).Throw();
            }
        }
    }
}
