// Stand-in for the Visual Effect Graph (UnityEngine.VFX): VisualEffect as a holder of the exposed values the
// game sets; nothing is simulated or drawn.
using System.Collections.Generic;

namespace UnityEngine.VFX
{
    public class VisualEffect : Behaviour
    {
        readonly Dictionary<string, float> floats = new Dictionary<string, float>();

        public void SetFloat(string name, float f)
        {
            floats[name] = f;
        }
    }
}
