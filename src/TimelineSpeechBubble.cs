/*
 * Shows a speaker name and spoken text, then destroys its own object when its timer reports done;
 * unscaled time drives the timer, so a zero time scale doesn't stall it.
 */
using UnityEngine;
using TMPro;

public class TimelineSpeechBubble : MonoBehaviour
{
    public TextMeshProUGUI nameText;
    public TextMeshProUGUI talkingText;

    public Timer destroyTimer = new Timer(2.5f);

    // Update is called once per frame
    void Update()
    {
        if(destroyTimer.Update(Time.unscaledDeltaTime) == true)
        {
            Destroy(gameObject);
        }
    }

    public void SetText(string name, string talking)
    {
        nameText.text = name;
        talkingText.text = talking;
        destroyTimer.SetTimer(0f);
    }
}
