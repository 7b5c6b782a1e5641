/*
 * Panel type with no behaviour beyond what UIBase supplies.
 */
using UnityEngine;

public class UI_EmptyPanel : UIBase
{
}
