using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The states of a sprite animation: each state has a name ("IDLE", "MOVE", ...) and a timeline of
/// frames. Animator2D animators play it and move between states by their transitions.
/// </summary>
[CreateAssetMenu(fileName = "AnimationSet", menuName = "Bratavex/AnimationSet")]
public class AnimationSet : ScriptableObject
{
    [Serializable]
    public class FrameInfo
    {
        public Sprite sprite;
        // Seconds the frame stays shown at speed 1.
        public float duration = 0.1f;
        // Name of a method called when the frame is shown ([AnimatorEvent] ones first); empty for none.
        public string eventName = "";
    }

    [Serializable]
    public class StateInfo
    {
        public string state = "IDLE";
        // A looping state starts over at its end when no end transition fires; otherwise it holds
        // its last frame.
        public bool loop = true;
        public List<FrameInfo> timeline = new List<FrameInfo>();
    }

    public List<StateInfo> sprites = new List<StateInfo>();
}
