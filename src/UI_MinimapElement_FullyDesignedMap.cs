/*
 * Declares no members, so it behaves as UI_MinimapElement in every way.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class UI_MinimapElement_FullyDesignedMap : UI_MinimapElement
{

}
