// Stand-in for FMOD (FMOD, FMOD.Studio): the core value types and event instances. No sound is
// made; instances keep their state (started, stopped, parameters, 3D position) so it reads back.
using System;
using System.Collections.Generic;

namespace FMOD
{
    public enum RESULT
    {
        OK,
        ERR_INVALID_HANDLE = 30,
        ERR_INVALID_PARAM = 31,
        ERR_EVENT_NOTFOUND = 74
    }

    [Serializable]
    public struct VECTOR
    {
        public float x;
        public float y;
        public float z;
    }

    [Serializable]
    public struct ATTRIBUTES_3D
    {
        public VECTOR position;
        public VECTOR velocity;
        public VECTOR forward;
        public VECTOR up;
    }

    /// <summary>
    /// An FMOD Studio id, four 32-bit words as FMOD stores them.
    /// </summary>
    [Serializable]
    public struct GUID : IEquatable<GUID>
    {
        public int Data1;
        public int Data2;
        public int Data3;
        public int Data4;

        public bool IsNull => Data1 == 0 && Data2 == 0 && Data3 == 0 && Data4 == 0;

        public bool Equals(GUID other) => Data1 == other.Data1 && Data2 == other.Data2 && Data3 == other.Data3 && Data4 == other.Data4;
        public override bool Equals(object obj) => obj is GUID other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(Data1, Data2, Data3, Data4);
        public static bool operator ==(GUID a, GUID b) => a.Equals(b);
        public static bool operator !=(GUID a, GUID b) => !a.Equals(b);

        public override string ToString()
        {
            return "{" + Data1.ToString("x8") + "-" + Data2.ToString("x8") + "-" + Data3.ToString("x8") + "-" + Data4.ToString("x8") + "}";
        }
    }
}

namespace FMOD.Studio
{
    public enum STOP_MODE
    {
        ALLOWFADEOUT,
        IMMEDIATE
    }

    public enum PLAYBACK_STATE
    {
        PLAYING,
        SUSTAINING,
        STOPPED,
        STARTING,
        STOPPING
    }

    /// <summary>
    /// What one event instance holds: its event, parameters, position, whether it plays and
    /// whether it was released.
    /// </summary>
    public class EventInstanceState
    {
        public int Handle;
        public string Path;
        public GUID Guid;
        public readonly Dictionary<string, float> Parameters = new Dictionary<string, float>();
        public ATTRIBUTES_3D Attributes;
        public PLAYBACK_STATE State = PLAYBACK_STATE.STOPPED;
        public bool Released;
        public bool OneShot;
        public int StartCount;
        /// <summary>The transform the instance follows, if attached.</summary>
        public UnityEngine.Transform AttachedTo;
    }

    /// <summary>
    /// A handle to an event instance, as in FMOD. The handle stays valid until the instance is
    /// released and stopped.
    /// </summary>
    public struct EventInstance
    {
        /// <summary>
        /// Live instances. Released ones that keep playing are freed oldest first past this many,
        /// as FMOD steals instances past its limit.
        /// </summary>
        public const int MaxLiveInstances = 1024;

        private static readonly Dictionary<int, EventInstanceState> live = new Dictionary<int, EventInstanceState>();
        private static readonly LinkedList<int> releasedPlaying = new LinkedList<int>();
        private static int nextHandle = 1;

        public IntPtr handle;

        private EventInstance(int handle)
        {
            this.handle = new IntPtr(handle);
        }

        internal static EventInstance FromHandle(int handle)
        {
            return new EventInstance(handle);
        }

        internal static EventInstance Create(string path, GUID guid)
        {
            lock (live)
            {
                // Any path or id gives a valid instance here, even one no project defines; FMOD
                // creates instances only from a loaded event description.
                var state = new EventInstanceState { Handle = nextHandle++, Path = path, Guid = guid };
                live[state.Handle] = state;
                return new EventInstance(state.Handle);
            }
        }

        /// <summary>
        /// The instance's state, or null when the handle is no longer valid.
        /// </summary>
        public EventInstanceState State
        {
            get
            {
                lock (live)
                {
                    return live.TryGetValue(handle.ToInt32(), out EventInstanceState state) ? state : null;
                }
            }
        }

        public bool isValid() => State != null;

        public RESULT start()
        {
            EventInstanceState state = State;
            if (state == null)
            {
                return RESULT.ERR_INVALID_HANDLE;
            }
            // The state becomes PLAYING at once and stays so until stop. FMOD reports STARTING
            // first, and it stops a non-looping event by itself when the event ends.
            state.State = PLAYBACK_STATE.PLAYING;
            state.StartCount++;
            FMODUnity.RuntimeManager.Record(state);
            UpdateLifetime(state);
            return RESULT.OK;
        }

        public RESULT stop(STOP_MODE mode)
        {
            EventInstanceState state = State;
            if (state == null)
            {
                return RESULT.ERR_INVALID_HANDLE;
            }
            // The mode is ignored and the state goes straight to STOPPED; in FMOD, ALLOWFADEOUT
            // reports STOPPING while the fade-out plays.
            state.State = PLAYBACK_STATE.STOPPED;
            UpdateLifetime(state);
            return RESULT.OK;
        }

        /// <summary>
        /// Marks the instance to be freed once it stops (at once when it is not playing).
        /// </summary>
        public RESULT release()
        {
            EventInstanceState state = State;
            if (state == null)
            {
                return RESULT.ERR_INVALID_HANDLE;
            }
            state.Released = true;
            UpdateLifetime(state);
            return RESULT.OK;
        }

        public RESULT getPlaybackState(out PLAYBACK_STATE state)
        {
            EventInstanceState current = State;
            state = current != null ? current.State : PLAYBACK_STATE.STOPPED;
            return current != null ? RESULT.OK : RESULT.ERR_INVALID_HANDLE;
        }

        public RESULT setParameterByName(string name, float value, bool ignoreseekspeed = false)
        {
            EventInstanceState state = State;
            if (state == null)
            {
                return RESULT.ERR_INVALID_HANDLE;
            }
            // Any name is accepted and stored, whereas FMOD returns an error for a parameter the
            // event does not define.
            state.Parameters[name] = value;
            return RESULT.OK;
        }

        public RESULT getParameterByName(string name, out float value)
        {
            EventInstanceState state = State;
            value = 0f;
            if (state == null)
            {
                return RESULT.ERR_INVALID_HANDLE;
            }
            // Only names set before are found; FMOD also returns the current value of each
            // parameter the event defines, starting from its default.
            return state.Parameters.TryGetValue(name, out value) ? RESULT.OK : RESULT.ERR_EVENT_NOTFOUND;
        }

        public RESULT set3DAttributes(ATTRIBUTES_3D attributes)
        {
            EventInstanceState state = State;
            if (state == null)
            {
                return RESULT.ERR_INVALID_HANDLE;
            }
            state.Attributes = attributes;
            return RESULT.OK;
        }

        public RESULT get3DAttributes(out ATTRIBUTES_3D attributes)
        {
            EventInstanceState state = State;
            attributes = state != null ? state.Attributes : default;
            return state != null ? RESULT.OK : RESULT.ERR_INVALID_HANDLE;
        }

        private static void UpdateLifetime(EventInstanceState state)
        {
            lock (live)
            {
                releasedPlaying.Remove(state.Handle);
                if (!state.Released)
                {
                    return;
                }
                if (state.State == PLAYBACK_STATE.STOPPED)
                {
                    live.Remove(state.Handle);
                    return;
                }
                // A released instance that keeps playing stays live here until it is stopped or
                // pushed out past MaxLiveInstances, whereas FMOD frees a released one-shot when it
                // finishes.
                releasedPlaying.AddLast(state.Handle);
                while (live.Count > MaxLiveInstances && releasedPlaying.Count > 0)
                {
                    int oldest = releasedPlaying.First.Value;
                    releasedPlaying.RemoveFirst();
                    if (live.TryGetValue(oldest, out EventInstanceState stolen))
                    {
                        stolen.State = PLAYBACK_STATE.STOPPED;
                        live.Remove(oldest);
                    }
                }
            }
        }

        /// <summary>
        /// Frees every instance (the tests' reset).
        /// </summary>
        internal static void ClearAll()
        {
            lock (live)
            {
                live.Clear();
                releasedPlaying.Clear();
            }
        }
    }

    /// <summary>
    /// The Studio system: global parameters, set and read back.
    /// </summary>
    public struct System
    {
        private static readonly Dictionary<string, float> globalParameters = new Dictionary<string, float>();

        public RESULT setParameterByName(string name, float value, bool ignoreseekspeed = false)
        {
            lock (globalParameters)
            {
                // Any name is stored, whereas FMOD accepts only global parameters that the project
                // defines.
                globalParameters[name] = value;
            }
            return RESULT.OK;
        }

        public RESULT getParameterByName(string name, out float value)
        {
            lock (globalParameters)
            {
                return globalParameters.TryGetValue(name, out value) ? RESULT.OK : RESULT.ERR_EVENT_NOTFOUND;
            }
        }

        internal static void ClearParameters()
        {
            lock (globalParameters)
            {
                globalParameters.Clear();
            }
        }
    }
}
