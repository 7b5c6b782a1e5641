/*
 * Asset, created from the Localization menu, pairing font materials with style names alongside a
 * default font point size.
 */
using UnityEngine;

[CreateAssetMenu(menuName = "Localization/FontMaterialPresets")]
public class FontMaterials : ScriptableObject
{
    [System.Serializable]
    public class Pair
    {
        public Material material;
        public string style = "Outlined";
    }

    public int defaultFontPointSize = 10;
    public Pair[] presets = new Pair[0];
}
