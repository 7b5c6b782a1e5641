using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Message over a sign while the player looks at it: the text (and the sign's picture, if any)
/// sits the given height above the sign and follows it until closed.
/// </summary>
public class UI_SignMessage : UIBase
{
    public TextMeshProUGUI messageText;
    public Image signImage;

    Transform target;
    float height;

    public string Message => messageText ? messageText.text : "";

    public void Open(Transform target, string message, Sprite sprite, float height)
    {
        this.target = target;
        this.height = height;

        if (messageText)
        {
            messageText.text = message;
        }
        if (signImage)
        {
            signImage.sprite = sprite;
            signImage.gameObject.SetActive(sprite);
        }

        Open();
        FollowTarget();
    }

    public override void OnClosed()
    {
        base.OnClosed();
        target = null;
    }

    private void LateUpdate()
    {
        if (!target)
        {
            if (IsOpened) Close();
            return;
        }
        FollowTarget();
    }

    void FollowTarget()
    {
        if (target)
        {
            transform.position = target.position + Vector3.up * height;
        }
    }
}
