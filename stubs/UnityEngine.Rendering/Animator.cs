// Stand-in for the Unity engine (UnityEngine): Animator. Holds its parameters (set and read back by name or hash) and
// layer weights, and plays its RuntimeAnimatorController: each frame after Update (EngineLoop.AfterUpdate, where Unity
// evaluates animators) every layer's state advances by deltaTime x speed, takes a transition whose conditions hold, and
// the events of its clip passed in the frame call the named method on the GameObject's scripts. No clip is sampled.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEditor.Animations;

namespace UnityEngine
{
    public struct AnimatorStateInfo
    {
        internal int m_FullPath;
        internal int m_Name;
        internal float m_NormalizedTime;
        internal float m_Length;
        internal bool m_Loop;

        public int shortNameHash => m_Name;
        public int fullPathHash => m_FullPath;
        public float normalizedTime => m_NormalizedTime;
        public float length => m_Length;
        public bool loop => m_Loop;

        // A state is named by its short name or by "Layer.State".
        public bool IsName(string name)
        {
            int hash = Animator.StringToHash(name);
            return hash == m_Name || hash == m_FullPath;
        }
    }

    public class Animator : Behaviour
    {
        // A layer's play head: its state, the time into the state's clip and whether it was entered since the last step.
        sealed class LayerState
        {
            public AnimatorControllerLayer Data;
            public AnimatorState State;
            public float Time;
            public bool Fresh;
            public int Version;
        }

        static readonly List<Animator> s_Animators = new List<Animator>();
        static bool s_Hooked;

        [SerializeField] RuntimeAnimatorController m_Controller;

        readonly Dictionary<int, object> m_Parameters = new Dictionary<int, object>();
        readonly Dictionary<int, float> m_LayerWeights = new Dictionary<int, float>();
        readonly Dictionary<int, int> m_States = new Dictionary<int, int>();
        readonly HashSet<int> m_Triggers = new HashSet<int>();
        // Triggers a transition used this frame: other layers still see them set in the same frame.
        readonly HashSet<int> m_Consumed = new HashSet<int>();
        RuntimeAnimatorController m_Bound;
        LayerState[] m_Layers;

        public RuntimeAnimatorController runtimeAnimatorController
        {
            get => m_Controller;
            set
            {
                m_Controller = value;
                m_Bound = null;
            }
        }

        // CRC-32 of the name, the hash Unity gives states and parameters.
        public static int StringToHash(string name)
        {
            uint crc = 0xFFFFFFFFu;
            foreach (byte b in System.Text.Encoding.UTF8.GetBytes(name ?? ""))
            {
                crc ^= b;
                for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320u : crc >> 1;
            }
            return unchecked((int)~crc);
        }

        T Get<T>(int id)
        {
            Bind();
            return m_Parameters.TryGetValue(id, out object v) && v is T t ? t : default;
        }

        void Set(int id, object value)
        {
            Bind();
            m_Parameters[id] = value;
        }

        public void SetBool(string name, bool value) => SetBool(StringToHash(name), value);
        public void SetBool(int id, bool value) => Set(id, value);
        public bool GetBool(string name) => GetBool(StringToHash(name));
        public bool GetBool(int id) => Get<bool>(id);

        public void SetFloat(string name, float value) => SetFloat(StringToHash(name), value);
        public void SetFloat(int id, float value) => Set(id, value);
        public float GetFloat(string name) => GetFloat(StringToHash(name));
        public float GetFloat(int id) => Get<float>(id);

        public void SetInteger(string name, int value) => SetInteger(StringToHash(name), value);
        public void SetInteger(int id, int value) => Set(id, value);
        public int GetInteger(string name) => GetInteger(StringToHash(name));
        public int GetInteger(int id) => Get<int>(id);

        // A trigger stays set until a transition uses it or it is reset.
        public void SetTrigger(string name) => SetTrigger(StringToHash(name));
        public void SetTrigger(int id) => Set(id, true);
        public void ResetTrigger(string name) => ResetTrigger(StringToHash(name));
        public void ResetTrigger(int id) => Set(id, false);

        public void SetLayerWeight(int layerIndex, float weight) => m_LayerWeights[layerIndex] = weight;

        // The base layer weighs 1, the others their default weight (0 without a controller) until set, as in Unity.
        public float GetLayerWeight(int layerIndex)
        {
            if (m_LayerWeights.TryGetValue(layerIndex, out float w)) return w;
            if (layerIndex == 0) return 1f;
            Bind();
            return m_Layers != null && layerIndex < m_Layers.Length ? m_Layers[layerIndex].Data.defaultWeight : 0f;
        }

        public void Play(string stateName, int layer = -1, float normalizedTime = float.NegativeInfinity)
        {
            Play(StringToHash(stateName), layer, normalizedTime);
        }

        // Layer -1 plays the first layer's state of that name. Without a time, a state already playing goes on.
        public void Play(int stateNameHash, int layer = -1, float normalizedTime = float.NegativeInfinity)
        {
            m_States[layer < 0 ? 0 : layer] = stateNameHash;
            Bind();
            if (m_Layers == null) return;
            for (int i = 0; i < m_Layers.Length; i++)
            {
                if (layer >= 0 && i != layer) continue;
                LayerState l = m_Layers[i];
                foreach (AnimatorState s in l.Data.states)
                {
                    if (StringToHash(s.name) != stateNameHash && StringToHash(l.Data.name + "." + s.name) != stateNameHash) continue;
                    if (float.IsNegativeInfinity(normalizedTime))
                    {
                        if (l.State == s) return;
                        normalizedTime = 0f;
                    }
                    Enter(l, s, normalizedTime * Length(s));
                    return;
                }
            }
            Debug.LogWarning("Animator.GotoState: State could not be found");
        }

        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex)
        {
            Bind();
            if (m_Layers == null || layerIndex < 0 || layerIndex >= m_Layers.Length || m_Layers[layerIndex].State == null)
            {
                int state = m_States.TryGetValue(layerIndex, out int s) ? s : 0;
                return new AnimatorStateInfo { m_Name = state, m_FullPath = state };
            }
            LayerState l = m_Layers[layerIndex];
            float length = Length(l.State);
            return new AnimatorStateInfo
            {
                m_Name = StringToHash(l.State.name),
                m_FullPath = StringToHash(l.Data.name + "." + l.State.name),
                m_NormalizedTime = l.Time / length,
                m_Length = length,
                m_Loop = l.State.motion != null && l.State.motion.isLooping
            };
        }

        // Back to the controller's defaults: parameters, layer weights and states.
        public void Rebind()
        {
            m_Parameters.Clear();
            m_LayerWeights.Clear();
            m_States.Clear();
            m_Bound = null;
            Bind();
        }

        // ---- playing the controller ----

        internal override void OnAttached()
        {
            if (m_GameObject.m_IsAsset) return;
            if (!s_Hooked)
            {
                s_Hooked = true;
                EngineLoop.AfterUpdate += UpdateAll;
                EngineLoop.Resetting += s_Animators.Clear;
            }
            s_Animators.Add(this);
        }

        internal override void OnDetached() => s_Animators.Remove(this);

        static void UpdateAll()
        {
            float dt = Time.deltaTime;
            foreach (Animator a in s_Animators.ToArray())
            {
                if (!a.m_Destroyed && a.m_Controller != null && a.isActiveAndEnabled) a.Step(dt);
            }
        }

        // Parameters the controller declares get their defaults (values already set stay); each layer starts in its
        // default state.
        void Bind()
        {
            if (m_Bound == m_Controller && (m_Layers != null || m_Controller == null)) return;
            m_Bound = m_Controller;
            // Play heads of the old binding stop where they are (an event that rebinds ends the step).
            if (m_Layers != null)
            {
                foreach (LayerState old in m_Layers) old.Version++;
            }
            m_Layers = null;
            m_Triggers.Clear();
            if (m_Controller == null) return;
            foreach (AnimatorControllerParameter p in m_Controller.parameters)
            {
                if (!m_Parameters.ContainsKey(p.nameHash)) m_Parameters[p.nameHash] = p.DefaultValue;
                if (p.type == AnimatorControllerParameterType.Trigger) m_Triggers.Add(p.nameHash);
            }
            m_Layers = new LayerState[m_Controller.layers.Length];
            for (int i = 0; i < m_Layers.Length; i++)
            {
                AnimatorControllerLayer data = m_Controller.layers[i];
                m_Layers[i] = new LayerState { Data = data };
                AnimatorState start = FindState(data, data.defaultState) ?? (data.states.Length > 0 ? data.states[0] : null);
                if (start != null) Enter(m_Layers[i], start, 0f);
            }
        }

        static AnimatorState FindState(AnimatorControllerLayer layer, string name)
        {
            foreach (AnimatorState s in layer.states)
            {
                if (s.name == name) return s;
            }
            return null;
        }

        // A state without a clip lasts a second.
        static float Length(AnimatorState s) => s.motion != null && s.motion.length > 0f ? s.motion.length : 1f;

        float Speed(AnimatorState s) => s.speed * (string.IsNullOrEmpty(s.speedParameter) ? 1f : GetFloat(s.speedParameter));

        static void Enter(LayerState l, AnimatorState s, float time)
        {
            l.State = s;
            l.Time = time;
            l.Fresh = true;
            l.Version++;
        }

        void Step(float dt)
        {
            Bind();
            m_Consumed.Clear();
            LayerState[] layers = m_Layers;
            foreach (LayerState l in layers)
            {
                if (l.State == null) continue;
                StepLayer(l, dt);
                if (m_Destroyed || !isActiveAndEnabled || m_Layers != layers) break;
            }
            m_Consumed.Clear();
        }

        // At most one transition a layer a frame: Any State's and the state's transitions without exit time first (at
        // the frame's start), else the first exit time passed in the frame, the rest of the frame going to the new state.
        void StepLayer(LayerState l, float dt)
        {
            AnimatorStateTransition now = Ready(l.Data.anyStateTransitions) ?? Ready(l.State.transitions);
            if (now != null && Take(l, now)) Advance(l, dt * Speed(l.State));
            if (now != null) return;

            float speed = Speed(l.State);
            float from = l.Time, to = from + dt * speed;
            AnimatorStateTransition exit = null;
            float at = float.MaxValue;
            foreach (AnimatorStateTransition t in l.State.transitions)
            {
                if (!t.hasExitTime || !Passed(l, t.exitTime, from, to, out float c) || c >= at || !Hold(t)) continue;
                exit = t;
                at = c;
            }
            if (exit == null)
            {
                Advance(l, to);
                return;
            }
            int version = l.Version;
            Advance(l, at);
            if (l.Version != version || m_Destroyed || !isActiveAndEnabled) return;
            if (Take(l, exit) && speed > 0f) Advance(l, (to - at) / speed * Speed(l.State));
        }

        AnimatorStateTransition Ready(AnimatorStateTransition[] transitions)
        {
            foreach (AnimatorStateTransition t in transitions)
            {
                if (!t.hasExitTime && Hold(t)) return t;
            }
            return null;
        }

        // Whether the state's normalized time passes exitTime (each loop's, below 1) within (from, to] seconds.
        static bool Passed(LayerState l, float exitTime, float from, float to, out float at)
        {
            float length = Length(l.State);
            at = exitTime * length;
            if (exitTime < 1f)
            {
                float n = Mathf.Max(0f, Mathf.Ceil(from / length - exitTime));
                at = (n + exitTime) * length;
                if (at < from || at == from && !l.Fresh) at += length;
            }
            return (at > from || at == from && l.Fresh) && at <= to;
        }

        bool Hold(AnimatorStateTransition t)
        {
            foreach (AnimatorCondition c in t.conditions)
            {
                int id = StringToHash(c.parameter);
                m_Parameters.TryGetValue(id, out object v);
                bool on = v is bool b && b || m_Consumed.Contains(id);
                float number = v is float f ? f : v is int i ? i : 0f;
                switch (c.mode)
                {
                    case AnimatorConditionMode.If: if (!on) return false; break;
                    case AnimatorConditionMode.IfNot: if (on) return false; break;
                    case AnimatorConditionMode.Greater: if (!(number > c.threshold)) return false; break;
                    case AnimatorConditionMode.Less: if (!(number < c.threshold)) return false; break;
                    case AnimatorConditionMode.Equals: if (number != c.threshold) return false; break;
                    case AnimatorConditionMode.NotEqual: if (number == c.threshold) return false; break;
                }
            }
            return true;
        }

        // Uses the transition's triggers and enters its destination at the start.
        bool Take(LayerState l, AnimatorStateTransition t)
        {
            foreach (AnimatorCondition c in t.conditions)
            {
                int id = StringToHash(c.parameter);
                if (!m_Triggers.Contains(id)) continue;
                m_Parameters[id] = false;
                m_Consumed.Add(id);
            }
            AnimatorState to = FindState(l.Data, t.destinationState);
            if (to == null)
            {
                Debug.LogError("Animator: layer '" + l.Data.name + "' has no state '" + t.destinationState + "'.");
                return false;
            }
            Enter(l, to, 0f);
            return true;
        }

        // Moves the layer's time on to the given time of its clip, calling the clip's events passed on the way (those at
        // the start too when the state was just entered). An event that changes the state ends the step.
        void Advance(LayerState l, float to)
        {
            float from = l.Time, delta = to - from;
            bool fresh = l.Fresh;
            l.Time = to;
            l.Fresh = false;
            AnimationClip clip = l.State.motion;
            if (clip == null || clip.events.Length == 0 || delta < 0f) return;
            float length = Length(l.State);
            int version = l.Version;
            // In time order; events at the same time in the clip's order.
            AnimationEvent[] events = clip.events.OrderBy(e => e.time).ToArray();
            int first = clip.isLooping ? (int)Mathf.Floor(from / length) : 0;
            int last = clip.isLooping ? (int)Mathf.Floor(to / length) : 0;
            for (int loop = first; loop <= last; loop++)
            {
                foreach (AnimationEvent e in events)
                {
                    float at = loop * length + e.time;
                    if (at < from || at == from && !fresh || at > to) continue;
                    Send(e, clip);
                    if (l.Version != version || m_Destroyed || !isActiveAndEnabled) return;
                }
            }
        }

        // As Unity does: every script on the Animator's GameObject with a method of that name gets the call, with the
        // event's parameter of the type the method takes.
        void Send(AnimationEvent e, AnimationClip clip)
        {
            bool received = false;
            foreach (Component c in m_GameObject.m_Components.ToArray())
            {
                if (!(c is MonoBehaviour mb) || mb.m_Destroyed) continue;
                MessageMethod m = Messages.Find(mb.GetType(), e.functionName, 1);
                if (m == null) continue;
                received = true;
                object arg = null;
                if (m.ParamCount == 1)
                {
                    Type p = m.Method.GetParameters()[0].ParameterType;
                    if (p == typeof(float)) arg = e.floatParameter;
                    else if (p == typeof(int)) arg = e.intParameter;
                    else if (p.IsEnum) arg = Enum.ToObject(p, e.intParameter);
                    else if (p == typeof(string)) arg = e.stringParameter;
                    else if (p == typeof(AnimationEvent)) arg = e;
                    else if (typeof(Object).IsAssignableFrom(p) && (e.objectReferenceParameter == null || p.IsInstanceOfType(e.objectReferenceParameter))) arg = e.objectReferenceParameter;
                    else
                    {
                        Debug.LogError("Failed to call AnimationEvent " + e.functionName + " of class " + mb.GetType().Name + ".");
                        continue;
                    }
                }
                Messages.Invoke(m, mb, arg);
            }
            if (!received) Debug.LogError("AnimationEvent '" + e.functionName + "' on animation '" + clip.name + "' has no receiver! Are you missing a component?");
        }
    }
}
