// Stand-in for the Universal Render Pipeline's volumes (UnityEngine.Rendering): Volume and VolumeProfile as
// holders; no post-processing is applied.
namespace UnityEngine.Rendering
{
    public class VolumeProfile : ScriptableObject
    {
    }

    public class Volume : MonoBehaviour
    {
        public VolumeProfile sharedProfile;

        // No per-volume copy is made here: the profile set is the profile read back.
        public VolumeProfile profile
        {
            get => sharedProfile;
            set => sharedProfile = value;
        }
    }

    // Named by a `using static` in the game; none of its members are used.
    public class DebugUI
    {
    }
}
