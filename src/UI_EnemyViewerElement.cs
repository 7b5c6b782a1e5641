using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Holds the image that UI_EnemyViewer rotates to point a cursor toward the player.
/// </summary>
public class UI_EnemyViewerElement : MonoBehaviour
{
    public Image image;
}
