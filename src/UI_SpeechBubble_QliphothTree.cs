using UnityEngine;

/// <summary>
/// QliphothTree look of the pooled speech bubble; the behaviour is UI_SpeechBubble's.
/// </summary>
public class UI_SpeechBubble_QliphothTree : UI_SpeechBubble
{
}
