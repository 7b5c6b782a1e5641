/*
 * A chat bubble that plays an optional FMOD one-shot when it starts. Each frame it follows its
 * parent at a vertical offset, and it destroys itself when its timer (3 seconds by default)
 * elapses. SetText supplies the parent, offset and message.
 */
using FMODUnity;
using TMPro;
using UnityEngine;

public class UI_ChatBubble : MonoBehaviour
{
    public TextMeshProUGUI text;
    public Timer timer = new Timer(3f);
    private Transform parent;
    private float height;
    public EventReference chatBubbleSoundEvent;

    private void Start()
    {
        if (!chatBubbleSoundEvent.IsNull)
        {
            RuntimeManager.PlayOneShot(chatBubbleSoundEvent);
        }
    }
    private void Update()
    {
        // With no parent or a destroyed one, the bubble stays where it is but still expires on the
        // timer.
        if(parent)
            transform.position = new Vector3(parent.position.x, parent.position.y + height, parent.position.z);

        if(timer.Update(Time.deltaTime))
        {
            Destroy(gameObject);
        }
    }

    public void SetText(Transform parent, float height, string message)
    {
        this.parent = parent;
        this.height = height;
        text.text = message;
    }
}
