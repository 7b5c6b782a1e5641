// Stand-in for the Unity engine (UnityEngine, UnityEditor.Animations): the animator controller asset an Animator plays
// (its parameters with their defaults, its layers of states and transitions) and the animation clips its states play
// (length, loop, events). Read from data/ (ASSETS.md, "Animator controllers"); the Animator runs them (Animator.cs).
using System;
using UnityEditor.Animations;

namespace UnityEngine
{
    public enum AnimatorControllerParameterType
    {
        Float = 1,
        Int = 3,
        Bool = 4,
        Trigger = 9
    }

    [Serializable]
    public class AnimatorControllerParameter
    {
        public string name = "";
        public AnimatorControllerParameterType type = AnimatorControllerParameterType.Float;
        public float defaultFloat;
        public int defaultInt;
        public bool defaultBool;

        public int nameHash => Animator.StringToHash(name);

        internal object DefaultValue
        {
            get
            {
                switch (type)
                {
                    case AnimatorControllerParameterType.Float: return defaultFloat;
                    case AnimatorControllerParameterType.Int: return defaultInt;
                    case AnimatorControllerParameterType.Trigger: return false;
                    default: return defaultBool;
                }
            }
        }
    }

    // The controller asset. Unity keeps the layers in the editor's AnimatorController; here they sit on the asset itself.
    public class RuntimeAnimatorController : Object
    {
        public AnimatorControllerParameter[] parameters = new AnimatorControllerParameter[0];
        public AnimatorControllerLayer[] layers = new AnimatorControllerLayer[0];
    }

    // Unity calls the event's function on the Animator's scripts with the parameter the function takes.
    [Serializable]
    public class AnimationEvent
    {
        public float time;
        public string functionName = "";
        public string stringParameter = "";
        public int intParameter;
        public float floatParameter;
        public Object objectReferenceParameter;
    }

    public class AnimationClip : Object
    {
        [SerializeField] float m_Length = 1f;
        [SerializeField] bool m_Loop;
        [SerializeField] AnimationEvent[] m_Events = new AnimationEvent[0];

        public float length => m_Length;
        public bool isLooping => m_Loop;

        public AnimationEvent[] events => m_Events;
    }
}

namespace UnityEditor.Animations
{
    public enum AnimatorConditionMode
    {
        If = 1,
        IfNot = 2,
        Greater = 3,
        Less = 4,
        Equals = 6,
        NotEqual = 7
    }

    [Serializable]
    public class AnimatorCondition
    {
        public AnimatorConditionMode mode = AnimatorConditionMode.If;
        public string parameter = "";
        public float threshold;
    }

    // Taken at once (no blending). With exit time, only in the frame the state's normalized time passes exitTime
    // (each loop when exitTime < 1).
    [Serializable]
    public class AnimatorStateTransition
    {
        public string destinationState = "";
        public AnimatorCondition[] conditions = new AnimatorCondition[0];
        public bool hasExitTime;
        public float exitTime = 1f;
    }

    [Serializable]
    public class AnimatorState
    {
        public string name = "";
        public UnityEngine.AnimationClip motion;
        public float speed = 1f;
        // A float parameter the speed is multiplied by (Unity's speedParameter with speedParameterActive).
        public string speedParameter = "";
        public AnimatorStateTransition[] transitions = new AnimatorStateTransition[0];
    }

    // A layer and its state machine in one: the states, Any State's transitions and the state it starts in.
    [Serializable]
    public class AnimatorControllerLayer
    {
        public string name = "";
        public float defaultWeight;
        public string defaultState = "";
        public AnimatorState[] states = new AnimatorState[0];
        public AnimatorStateTransition[] anyStateTransitions = new AnimatorStateTransition[0];
    }
}
