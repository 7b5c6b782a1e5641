using UnityEngine;

/// <summary>
/// One rail piece on the grid; tells in which directions a railcar can leave it.
/// </summary>
public class Rail : MonoBehaviour
{
    public bool hasUpRail;
    public bool hasDownRail;
    public bool hasLeftRail;
    public bool hasRightRail;
}
