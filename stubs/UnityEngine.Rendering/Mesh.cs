// Stand-in for the Unity engine (UnityEngine): Mesh as a holder of the vertex data set on it (TextMeshPro's
// meshes); nothing is uploaded or drawn.
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Mesh : Object
    {
        readonly Dictionary<int, Vector4[]> m_UVs = new Dictionary<int, Vector4[]>();

        public Vector3[] vertices { get; set; } = new Vector3[0];
        public Color32[] colors32 { get; set; } = new Color32[0];

        public void SetUVs(int channel, Vector4[] uvs) => m_UVs[channel] = uvs;

        public void GetUVs(int channel, List<Vector4> uvs)
        {
            uvs.Clear();
            if (m_UVs.TryGetValue(channel, out Vector4[] set)) uvs.AddRange(set);
        }
    }
}
