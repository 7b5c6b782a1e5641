// Stand-in for the Unity engine (UnityEngine): BoundsInt, an integer box of cells (min inclusive, max exclusive).
namespace UnityEngine
{
    [System.Serializable]
    public struct BoundsInt
    {
        public Vector3Int position;
        public Vector3Int size;

        public BoundsInt(Vector3Int position, Vector3Int size)
        {
            this.position = position;
            this.size = size;
        }

        public Vector3Int min => position;
        public Vector3Int max => position + size;

        public bool Contains(Vector3Int p)
        {
            return p.x >= min.x && p.y >= min.y && p.z >= min.z && p.x < max.x && p.y < max.y && p.z < max.z;
        }

        public override string ToString() => "Position: " + position + ", Size: " + size;
    }
}
