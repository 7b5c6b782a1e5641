/*
 * Greys out the element's animated image with grayscaleMaterial when it is marked used; unmarking
 * clears the material back to the default.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class UI_MinimapElement : UIBase
{
    public Animator2D_UI animator2D;
    public Material grayscaleMaterial;

    public void SetUsed(bool value)
    {
        if (animator2D)
        {
            animator2D.image.material = value ? grayscaleMaterial : null;
        }
    }
}
