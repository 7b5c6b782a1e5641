/*
 * Declares a UI element type with no members beyond its UIBase parent.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class UI_SummonCursor : UIBase
{
    
}
