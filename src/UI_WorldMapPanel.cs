/*
 * Declares a UIBase subclass with no members, so it behaves exactly like UIBase.
 */
using UnityEngine;


public class UI_WorldMapPanel : UIBase
{
}
