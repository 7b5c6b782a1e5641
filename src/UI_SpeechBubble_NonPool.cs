using UnityEngine;

// SHELL G1
public class UI_SpeechBubble_NonPool : MonoBehaviour
{
}
