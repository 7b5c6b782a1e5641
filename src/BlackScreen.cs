using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Black cover in front of the game camera.
/// </summary>
public class BlackScreen : MonoBehaviour
{
    public Image image;
}
