// Stand-in for FMOD for Unity (FMODUnity): RuntimeManager, EventReference, StudioEventEmitter and
// RuntimeUtils. No sound: every event started is recorded in RuntimeManager.PlayedEvents, which the
// start and the tests read.
using System;
using System.Collections.Generic;
using FMOD;
using FMOD.Studio;
using UnityEngine;

namespace FMODUnity
{
    /// <summary>
    /// Names an FMOD Studio event by id and path.
    /// </summary>
    [Serializable]
    public struct EventReference
    {
        public FMOD.GUID Guid;
        public string Path;

        public bool IsNull => Guid.IsNull && string.IsNullOrEmpty(Path);

        public static EventReference Find(string path)
        {
            return new EventReference { Path = path };
        }

        public override string ToString()
        {
            return string.IsNullOrEmpty(Path) ? Guid.ToString() : Path;
        }
    }

    /// <summary>
    /// One event start as recorded: the event, where it sounded, whether it was a one-shot, and the
    /// frame and game time it started at.
    /// </summary>
    public class PlayedEvent
    {
        public string Path;
        public FMOD.GUID Guid;
        public Vector3 Position;
        public bool OneShot;
        public int Frame;
        public float Time;
        public EventInstance Instance;

        public override string ToString()
        {
            return (string.IsNullOrEmpty(Path) ? Guid.ToString() : Path) + " at " + Position;
        }
    }

    public static class RuntimeManager
    {
        /// <summary>
        /// The latest events started, oldest first (at most MaxRecorded are kept).
        /// </summary>
        public static readonly List<PlayedEvent> PlayedEvents = new List<PlayedEvent>();
        public const int MaxRecorded = 4096;

        public static FMOD.Studio.System StudioSystem => default;

        public static EventInstance CreateInstance(EventReference eventReference)
        {
            // Never throws here, so an unknown event still gets an instance; FMOD for Unity's
            // CreateInstance throws EventNotFoundException for an event it cannot find.
            return EventInstance.Create(eventReference.Path, eventReference.Guid);
        }

        public static void PlayOneShot(EventReference eventReference, Vector3 position = default)
        {
            PlayOneShot(eventReference.Path, eventReference.Guid, position, null);
        }

        public static void PlayOneShot(string path, Vector3 position = default)
        {
            PlayOneShot(path, default, position, null);
        }

        /// <summary>
        /// A one-shot at a position that follows the given transform when there is one.
        /// </summary>
        public static void PlayOneShot(EventReference eventReference, Vector3 position, Transform attachTo)
        {
            PlayOneShot(eventReference.Path, eventReference.Guid, position, attachTo);
        }

        public static void PlayOneShotAttached(EventReference eventReference, GameObject gameObject)
        {
            PlayOneShot(eventReference.Path, eventReference.Guid, gameObject != null ? gameObject.transform.position : default, gameObject != null ? gameObject.transform : null);
        }

        private static void PlayOneShot(string path, FMOD.GUID guid, Vector3 position, Transform attachTo)
        {
            EventInstance instance = EventInstance.Create(path, guid);
            instance.set3DAttributes(position.To3DAttributes());
            if (attachTo != null)
            {
                AttachInstanceToGameObject(instance, attachTo, null);
            }
            instance.State.OneShot = true;
            instance.start();
            instance.release();
        }

        /// <summary>
        /// The instance follows the transform: its 3D position is the transform's, now and after
        /// every frame, while both live.
        /// </summary>
        public static void AttachInstanceToGameObject(EventInstance instance, Transform transform, Rigidbody2D rigidBody2D)
        {
            EventInstanceState state = instance.State;
            if (state == null || transform == null)
            {
                return;
            }
            // The rigid body argument is ignored, so velocity stays zero; FMOD for Unity takes the
            // attached instance's velocity from it.
            state.AttachedTo = transform;
            state.Attributes = transform.position.To3DAttributes();
            lock (attached)
            {
                attached.RemoveAll(a => a.instance.handle == instance.handle);
                attached.Add((instance, transform));
                if (!followHooked)
                {
                    followHooked = true;
                    EngineLoop.AfterUpdate += UpdateAttached;
                }
            }
        }

        private static readonly List<(EventInstance instance, Transform transform)> attached = new List<(EventInstance, Transform)>();
        private static bool followHooked;

        private static void UpdateAttached()
        {
            lock (attached)
            {
                for (int i = attached.Count - 1; i >= 0; i--)
                {
                    EventInstanceState state = attached[i].instance.State;
                    Transform transform = attached[i].transform;
                    if (state == null || transform == null)
                    {
                        attached.RemoveAt(i);
                        continue;
                    }
                    state.Attributes = transform.position.To3DAttributes();
                }
            }
        }

        /// <summary>
        /// Record and PlayedEvents exist only in this stub; FMOD for Unity keeps no history of the
        /// events it started.
        /// </summary>
        internal static void Record(EventInstanceState state)
        {
            var played = new PlayedEvent
            {
                Path = state.Path,
                Guid = state.Guid,
                Position = new Vector3(state.Attributes.position.x, state.Attributes.position.y, state.Attributes.position.z),
                OneShot = state.OneShot,
                Frame = UnityEngine.Time.frameCount,
                Time = UnityEngine.Time.time,
                Instance = EventInstance.FromHandle(state.Handle)
            };
            lock (PlayedEvents)
            {
                PlayedEvents.Add(played);
                if (PlayedEvents.Count > MaxRecorded)
                {
                    PlayedEvents.RemoveRange(0, PlayedEvents.Count - MaxRecorded);
                }
            }
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void HookReset()
        {
            EngineLoop.Resetting += ClearRecords;
        }

        /// <summary>
        /// Forgets the recorded events, the live instances and the global parameters (also on the
        /// engine loop's reset).
        /// </summary>
        public static void ClearRecords()
        {
            lock (PlayedEvents)
            {
                PlayedEvents.Clear();
            }
            lock (attached)
            {
                attached.Clear();
            }
            EventInstance.ClearAll();
            FMOD.Studio.System.ClearParameters();
        }
    }

    public static class RuntimeUtils
    {
        public static VECTOR ToFMODVector(this Vector3 vec)
        {
            return new VECTOR { x = vec.x, y = vec.y, z = vec.z };
        }

        public static ATTRIBUTES_3D To3DAttributes(this Vector3 pos)
        {
            return new ATTRIBUTES_3D
            {
                position = pos.ToFMODVector(),
                forward = new VECTOR { z = 1f },
                up = new VECTOR { y = 1f }
            };
        }
    }

    public enum EmitterGameEvent
    {
        None,
        ObjectStart,
        ObjectDestroy,
        TriggerEnter,
        TriggerExit,
        TriggerEnter2D,
        TriggerExit2D,
        CollisionEnter,
        CollisionExit,
        CollisionEnter2D,
        CollisionExit2D,
        ObjectEnable,
        ObjectDisable,
        ObjectMouseEnter,
        ObjectMouseExit,
        ObjectMouseDown,
        ObjectMouseUp,
        UIMouseEnter,
        UIMouseExit,
        UIMouseDown,
        UIMouseUp
    }

    /// <summary>
    /// Plays its event from its object's position: on Play, or on the object's start / enable /
    /// disable / destroy as PlayEvent and StopEvent say.
    /// </summary>
    public class StudioEventEmitter : MonoBehaviour
    {
        public EventReference EventReference;
        public EmitterGameEvent PlayEvent = EmitterGameEvent.None;
        public EmitterGameEvent StopEvent = EmitterGameEvent.None;
        public bool AllowFadeout = true;
        public bool TriggerOnce;

        private EventInstance instance;
        private bool hasTriggered;

        public EventInstance EventInstance => instance;

        protected virtual void Start()
        {
            HandleGameEvent(EmitterGameEvent.ObjectStart);
        }

        protected virtual void OnEnable()
        {
            HandleGameEvent(EmitterGameEvent.ObjectEnable);
        }

        protected virtual void OnDisable()
        {
            HandleGameEvent(EmitterGameEvent.ObjectDisable);
        }

        protected virtual void OnDestroy()
        {
            HandleGameEvent(EmitterGameEvent.ObjectDestroy);
            if (instance.isValid())
            {
                instance.release();
            }
        }

        private void HandleGameEvent(EmitterGameEvent gameEvent)
        {
            if (PlayEvent == gameEvent)
            {
                Play();
            }
            if (StopEvent == gameEvent)
            {
                Stop();
            }
        }

        public void Play()
        {
            if (TriggerOnce && hasTriggered)
            {
                return;
            }
            if (EventReference.IsNull)
            {
                return;
            }
            if (!instance.isValid())
            {
                instance = RuntimeManager.CreateInstance(EventReference);
            }
            RuntimeManager.AttachInstanceToGameObject(instance, transform, null);
            instance.start();
            hasTriggered = true;
        }

        public void Stop()
        {
            if (instance.isValid())
            {
                instance.stop(AllowFadeout ? STOP_MODE.ALLOWFADEOUT : STOP_MODE.IMMEDIATE);
                instance.release();
                instance = default;
            }
        }

        public bool IsPlaying()
        {
            if (instance.isValid())
            {
                instance.getPlaybackState(out PLAYBACK_STATE state);
                return state != PLAYBACK_STATE.STOPPED;
            }
            return false;
        }
    }
}
