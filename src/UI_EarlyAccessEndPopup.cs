using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The pop-up shown where the early access content ends: a thank-you message with buttons to the
/// community page and back to the game (which closes it, the holder then drops it).
/// </summary>
public class UI_EarlyAccessEndPopup : UI_MessageBox
{
    public TextMeshProUGUI messageText;
    public LocalizedString message = new LocalizedString("UI_EarlyAccessEndPopup_Message");
    public Button confirmButton;
    public Button communityButton;
    public string communityURL = "https://discord.gg/example-invite";

    protected override void Awake()
    {
        base.Awake();
        if (confirmButton)
        {
            confirmButton.onClick.AddListener(Close);
        }

        if (communityButton)
        {
            communityButton.onClick.AddListener(OpenCommunityPage);
        }
    }

    public override void OnOpened()
    {
        base.OnOpened();
        if (messageText)
        {
            messageText.text = KeywordDatabase.Convert(message.ToString());
        }

        if (confirmButton)
        {
            defaultSelectable = confirmButton.gameObject;
        }
    }

    public void OpenCommunityPage()
    {
        Application.OpenURL(communityURL);
    }
}
