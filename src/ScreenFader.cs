using UnityEngine;

// SHELL G1
public class ScreenFader : MonoBehaviour
{
}
