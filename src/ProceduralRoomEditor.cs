using System;
using UnityEngine;
using Random = UnityEngine.Random;

/// <summary>
/// Declares no members, so instances hold no state.
/// </summary>
public class ProceduralRoomEditor
{
    
}
