/*
 * Shows the connected player's reroll dice count and hides the whole canvas group during the
 * prologue, when no player is connected, or when the player has no current and no maximum reroll
 * dice. Connect subscribes to the player's client-side change event and refreshes at once, and
 * Disconnect unsubscribes and refreshes with -1. Each refresh also tries a one-time tutorial
 * message box, gated by a save flag that is cleared and saved before the box opens.
 */
using TMPro;
using UnityEngine;

public class UI_DiceIndicator : UIBase, IUIPlayerSettable
{
	public TextMeshProUGUI valueText;

	[Header("Tutorial RerollDice")]
	public LocalizedString rerollDiceTutorialTitle = new LocalizedString("TutorialMessageBoxTitle_RerollDice");

	private PlayerAvatar playerAvatar;

	private CanvasGroup canvasGroup;

	public RectTransform rerollDiceTutorialImagePrefab;

	public RectTransform rerollDiceTutorialTextPrefab;

	protected override void Awake()
	{
		base.Awake();
		canvasGroup = GetComponent<CanvasGroup>();
	}

	public void Connect(GameObject playerObject)
	{
		playerAvatar = playerObject.GetComponent<PlayerAvatar>();
		playerAvatar.OnRerollDiceValueChangedClientside += HandleDiceValueChanged;
		HandleDiceValueChanged(playerAvatar.rerollDice);
	}

	public void Disconnect()
	{
		playerAvatar.OnRerollDiceValueChangedClientside -= HandleDiceValueChanged;
		playerAvatar = null;
		// Runs after playerAvatar is cleared, so the alpha check finds no player and hides the
		// indicator, and the -1 fails the tutorial's positive-dice check.
		HandleDiceValueChanged(-1);
	}

	private void HandleDiceValueChanged(int dice)
	{
		if (SwitchManager.GetSwitch("IsPrologue"))
		{
			canvasGroup.alpha = 0f;
		}
		else if (!playerAvatar || (playerAvatar.rerollDice == 0 && playerAvatar.maxRerollDice == 0))
		{
			canvasGroup.alpha = 0f;
		}
		else
		{
			canvasGroup.alpha = 1f;
		}
		((TMP_Text)valueText).text = dice.ToString();
		TryShowRerollDiceTutorial(dice);
	}

	private void TryShowRerollDiceTutorial(int dice)
	{
		if (SaveManager.Current == null)
		{
			return;
		}
		if (SwitchManager.GetSwitch("IsPrologue"))
		{
			return;
		}
		if (!playerAvatar || dice <= 0)
		{
			return;
		}
		// The flag falls back to true, so the tutorial shows on the first positive count in a save
		// that lacks the key.
		if (!SaveManager.Current.GetBool("RerollDiceTutorial", true))
		{
			return;
		}
		SaveManager.Current.SetBool("RerollDiceTutorial", value: false);
		SaveManager.Save();
		LocalizedString title = rerollDiceTutorialTitle;
		UIManager.Instance.GetElement<UI_MessageBoxHolder>().OpenImageYes(title.ToString(), rerollDiceTutorialImagePrefab, rerollDiceTutorialTextPrefab);
	}
}
