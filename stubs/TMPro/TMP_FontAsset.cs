// Stand-in for TextMeshPro (TMPro): TMP_Asset and TMP_FontAsset (a named asset holding its material).
using System.Collections.Generic;
using UnityEngine;

namespace TMPro
{
    public abstract class TMP_Asset : ScriptableObject
    {
        public Material material;

        public int hashCode => name == null ? 0 : name.GetHashCode();
    }

    public class TMP_FontAsset : TMP_Asset
    {
        public List<TMP_FontAsset> fallbackFontAssetTable = new List<TMP_FontAsset>();
    }
}
