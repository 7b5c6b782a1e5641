using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The frame of an inventory cell that shows a charm's placement criteria; the inventory panel
/// keeps one per cell beside the cell's other frames.
/// </summary>
public class UI_CharmCriteriaFrame : MonoBehaviour
{
    public Image frameImage;
}
