// Stand-in for the Unity engine (UnityEngine.Assertions): Assert logs a failed assertion, as in a development build.
namespace UnityEngine.Assertions
{
    /// <summary>
    /// No raiseExceptions switch here: a failed assertion is only logged, never thrown.
    /// </summary>
    public static class Assert
    {
        public static void IsTrue(bool condition, string message = null)
        {
            if (!condition) Debug.LogAssertion("Assertion failure. Value was False" + (message == null ? "" : "\n" + message));
        }

        public static void IsFalse(bool condition, string message = null)
        {
            if (condition) Debug.LogAssertion("Assertion failure. Value was True" + (message == null ? "" : "\n" + message));
        }

        public static void IsNotNull(object value, string message = null)
        {
            if (value == null || (value is Object o && o == null)) Debug.LogAssertion("Assertion failure. Value was Null" + (message == null ? "" : "\n" + message));
        }
    }
}
