// Stand-in for the Unity engine (UnityEngine): MonoBehaviour (lifecycle state, coroutines, Invoke).
using System;
using System.Collections;
using System.Threading;

namespace UnityEngine
{
    public class MonoBehaviour : Behaviour
    {
        internal bool m_Awoken;
        internal bool m_EnabledState;   // between OnEnable and OnDisable
        internal bool m_Started;
        internal bool m_StartQueued;
        internal CancellationTokenSource m_DestroyCts;
        internal MessageTable m_Table;

        internal MessageTable Table => m_Table ??= Messages.Table(GetType());

        public bool useGUILayout { get; set; } = true;

        // Cancelled when the script is destroyed (Unity 2022.2+).
        public CancellationToken destroyCancellationToken
        {
            get
            {
                if (m_DestroyCts == null)
                {
                    m_DestroyCts = new CancellationTokenSource();
                    // If the script is already destroyed when this is first read, the stub hands
                    // back a token that is already cancelled, whereas Unity throws a
                    // MissingReferenceException in that case.
                    if (m_Destroyed) m_DestroyCts.Cancel();
                }
                return m_DestroyCts.Token;
            }
        }

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            return Coroutines.Start(this, routine, null);
        }

        public Coroutine StartCoroutine(string methodName) => StartCoroutine(methodName, null);

        public Coroutine StartCoroutine(string methodName, object value)
        {
            IEnumerator routine = Messages.CallForEnumerator(this, methodName, value);
            if (routine == null)
            {
                Debug.LogError("Coroutine '" + methodName + "' couldn't be started!");
                return null;
            }
            return Coroutines.Start(this, routine, methodName);
        }

        public void StopCoroutine(IEnumerator routine) => Coroutines.Stop(this, routine);
        public void StopCoroutine(Coroutine routine) => Coroutines.Stop(this, routine);
        public void StopCoroutine(string methodName) => Coroutines.Stop(this, methodName);
        public void StopAllCoroutines() => Coroutines.StopAll(this);

        public void Invoke(string methodName, float time) => Invoker.Add(this, methodName, time, -1f);
        public void InvokeRepeating(string methodName, float time, float repeatRate) => Invoker.Add(this, methodName, time, repeatRate);
        public void CancelInvoke() => Invoker.Cancel(this, null);
        public void CancelInvoke(string methodName) => Invoker.Cancel(this, methodName);
        public bool IsInvoking() => Invoker.IsInvoking(this, null);
        public bool IsInvoking(string methodName) => Invoker.IsInvoking(this, methodName);

        public static void print(object message) => Debug.Log(message);
    }
}
