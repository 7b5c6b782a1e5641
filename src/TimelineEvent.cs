/*
 * Spawns a speech bubble under speechBubbleParent, filled from the localized name and text at the
 * same index, which must exist in both arrays.
 */
using UnityEngine;

public class TimelineEvent : MonoBehaviour
{
    public RectTransform speechBubbleParent;
    public TimelineSpeechBubble speechBubblePrefab;

    public LocalizedString[] speechBubbleName = new LocalizedString[0];
    public LocalizedString[] speechBubbleTexts = new LocalizedString[0];


    public void CreateSpeechBubble(int idx)
    {
        TimelineSpeechBubble timeline = Instantiate(speechBubblePrefab, speechBubbleParent);
        timeline.SetText(speechBubbleName[idx].ToString(), speechBubbleTexts[idx].ToString());
    }
}
