using UnityEngine;

/// <summary>
/// Askard look of the pooled speech bubble; the behaviour is UI_SpeechBubble's.
/// </summary>
public class UI_SpeechBubble_Askard : UI_SpeechBubble
{
}
