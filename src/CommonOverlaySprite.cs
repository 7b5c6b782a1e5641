using UnityEngine;

// SHELL G1
public class CommonOverlaySprite : MonoBehaviour
{
}
