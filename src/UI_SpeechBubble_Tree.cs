/*
 * Declares a speech bubble type that adds nothing to UI_SpeechBubble.
 */
using FMODUnity;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class UI_SpeechBubble_Tree : UI_SpeechBubble { 
}
