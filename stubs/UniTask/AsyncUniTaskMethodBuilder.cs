// Stand-in for UniTask (Cysharp.Threading.Tasks.CompilerServices): the async method builders that
// let `async UniTask` and `async UniTaskVoid` methods compile and run.
using System;
using System.Runtime.CompilerServices;

namespace Cysharp.Threading.Tasks.CompilerServices
{
    /// <summary>
    /// Holds the state machine once the method first awaits something not yet completed, and
    /// completes as the method's task.
    /// </summary>
    internal sealed class StateMachineRunner<TStateMachine> : UniTaskPromise
        where TStateMachine : IAsyncStateMachine
    {
        public TStateMachine StateMachine;
        public readonly Action MoveNext;

        public StateMachineRunner()
        {
            MoveNext = Run;
        }

        private void Run()
        {
            StateMachine.MoveNext();
        }
    }

    public struct AsyncUniTaskMethodBuilder
    {
        private UniTaskPromise promise;
        private Action moveNext;

        public static AsyncUniTaskMethodBuilder Create() => default;

        public UniTask Task
        {
            get
            {
                if (promise == null)
                {
                    promise = new UniTaskPromise();
                }
                return new UniTask(promise);
            }
        }

        public void Start<TStateMachine>(ref TStateMachine stateMachine) where TStateMachine : IAsyncStateMachine
        {
            stateMachine.MoveNext();
        }

        public void SetStateMachine(IAsyncStateMachine stateMachine)
        {
        }

        public void SetResult()
        {
            if (promise == null)
            {
                promise = new UniTaskPromise();
            }
            promise.TrySetResult();
        }

        public void SetException(Exception exception)
        {
            if (promise == null)
            {
                promise = new UniTaskPromise();
            }
            promise.TrySetException(exception);
        }

        public void AwaitOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
            where TAwaiter : INotifyCompletion
            where TStateMachine : IAsyncStateMachine
        {
            awaiter.OnCompleted(GetMoveNext(ref stateMachine));
        }

        public void AwaitUnsafeOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
            where TAwaiter : ICriticalNotifyCompletion
            where TStateMachine : IAsyncStateMachine
        {
            awaiter.UnsafeOnCompleted(GetMoveNext(ref stateMachine));
        }

        // The first await boxes the state machine. This builder lives inside the state machine,
        // so its fields are set before the copy is taken and the box's copy shares the promise.
        private Action GetMoveNext<TStateMachine>(ref TStateMachine stateMachine) where TStateMachine : IAsyncStateMachine
        {
            if (moveNext == null)
            {
                var runner = new StateMachineRunner<TStateMachine>();
                // Task is read only after the first MoveNext, so the runner becomes the task.
                if (promise == null)
                {
                    promise = runner;
                }
                moveNext = runner.MoveNext;
                runner.StateMachine = stateMachine;
            }
            return moveNext;
        }
    }

    public struct AsyncUniTaskVoidMethodBuilder
    {
        private Action moveNext;

        public static AsyncUniTaskVoidMethodBuilder Create() => default;

        public UniTaskVoid Task => default;

        public void Start<TStateMachine>(ref TStateMachine stateMachine) where TStateMachine : IAsyncStateMachine
        {
            stateMachine.MoveNext();
        }

        public void SetStateMachine(IAsyncStateMachine stateMachine)
        {
        }

        public void SetResult()
        {
        }

        /// <summary>
        /// Nobody awaits a UniTaskVoid, so its exception is logged as UniTask does.
        /// </summary>
        public void SetException(Exception exception)
        {
            if (exception is OperationCanceledException)
            {
                return;
            }
            UnityEngine.Debug.LogException(exception);
        }

        public void AwaitOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
            where TAwaiter : INotifyCompletion
            where TStateMachine : IAsyncStateMachine
        {
            awaiter.OnCompleted(GetMoveNext(ref stateMachine));
        }

        public void AwaitUnsafeOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
            where TAwaiter : ICriticalNotifyCompletion
            where TStateMachine : IAsyncStateMachine
        {
            awaiter.UnsafeOnCompleted(GetMoveNext(ref stateMachine));
        }

        private Action GetMoveNext<TStateMachine>(ref TStateMachine stateMachine) where TStateMachine : IAsyncStateMachine
        {
            if (moveNext == null)
            {
                var runner = new StateMachineRunner<TStateMachine>();
                moveNext = runner.MoveNext;
                runner.StateMachine = stateMachine;
            }
            return moveNext;
        }
    }
}
