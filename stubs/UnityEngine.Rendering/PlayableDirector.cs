// Stand-in for the Unity engine (UnityEngine.Playables): PlayableDirector as a holder of its clock. No
// timeline asset is played; the game moves its time itself (Manual mode) and reads it back.
namespace UnityEngine.Playables
{
    public enum DirectorUpdateMode
    {
        DSPClock,
        GameTime,
        UnscaledGameTime,
        Manual
    }

    public class PlayableDirector : Behaviour
    {
        [SerializeField] DirectorUpdateMode m_DirectorUpdateMode = DirectorUpdateMode.GameTime;
        [SerializeField] double m_Duration;

        public DirectorUpdateMode timeUpdateMode
        {
            get => m_DirectorUpdateMode;
            set => m_DirectorUpdateMode = value;
        }

        public double time { get; set; }

        // The length of the timeline; no timeline asset is loaded here, so it is what the data or a test sets.
        public double duration
        {
            get => m_Duration;
            set => m_Duration = value;
        }

        // Samples the timeline at the current time; no tracks here to sample.
        public void Evaluate()
        {
        }
    }
}
