using UnityEngine;

/// <summary>
/// QliphothRabbit look of the pooled speech bubble; the behaviour is UI_SpeechBubble's.
/// </summary>
public class UI_SpeechBubble_QliphothRabbit : UI_SpeechBubble
{
}
