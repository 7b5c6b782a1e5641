using UnityEngine;

public class QQBossLineZone : MonoBehaviour
{
  /// <summary>
  /// Diagonal orientation of a line zone, named by its start and end corners.
  /// </summary>
  public enum EDirection
  {
    TR_BL,
    TL_BR,
    // A zone that starts on the right: its head sits at the top right corner.
    RIGHT = TR_BL
  }

  public BoxCollider2D boxCollider;
  public Transform headPosition;
  public EDirection direction;
}
