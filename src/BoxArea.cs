using UnityEngine;

/// <summary>
/// A box area around this transform: offset is its centre and size its width and height.
/// </summary>
public class BoxArea : MonoBehaviour
{
    public Vector2 offset = Vector2.zero;
    public Vector2 size = Vector2.one;

}
