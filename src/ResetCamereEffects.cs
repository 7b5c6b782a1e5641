/*
 * On Start, writes neutral values to whichever of the three effect materials are assigned. Both
 * distortions get zero offset and intensity, and the glitch gets zero glitch and color intensity
 * with a tint of 1. This clears what the effect scripts last wrote to them.
 */
using UnityEngine;

public class ResetCamereEffects : MonoBehaviour
{
    [Header("Radial Distortion")]
    public Material radialDistortionMaterial;

    [Header("Reverse Radial Distortion")]
    public Material reverseRadialDistortionMaterial;

    [Header("Glitch")]
    public Material glitchMaterial;

    private void Start()
    {
        if (radialDistortionMaterial != null)
        {
            radialDistortionMaterial.SetVector("_Offset", Vector4.zero);
            radialDistortionMaterial.SetFloat("_Intensity", 0);
        }

        if(reverseRadialDistortionMaterial != null)
        {
            reverseRadialDistortionMaterial.SetVector("_Offset", Vector4.zero);
            reverseRadialDistortionMaterial.SetFloat("_Intensity", 0);
        }

        if(glitchMaterial != null)
        {
            glitchMaterial.SetFloat("_GlitchIntensity", 0);
            glitchMaterial.SetFloat("_ColorIntensity", 0);
            glitchMaterial.SetFloat("_ColorTint", 1);
        }
    }
}
