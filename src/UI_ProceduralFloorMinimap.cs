/*
 * Adds no members to UI_Map, so it behaves exactly as its base map.
 */
using UnityEngine;

public class UI_ProceduralFloorMinimap : UI_Map
{
    
}
