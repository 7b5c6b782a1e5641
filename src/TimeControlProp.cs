/*
 * Lets a player open the time control panel by interacting with this prop, and shows a one-time
 * tutorial popup once the prop becomes usable. Both interaction paths go through Check, so the
 * prop works only on the server and only after the destiny switch is set. Update waits until no UI
 * control stack, blocking panel, fade, loading screen or cutscene is active, then runs a delay
 * timer before showing the popup. The save flag keeps the tutorial from repeating across sessions,
 * and showPopup stops the checks for the rest of this object's life.
 */
using Mirror;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public class TimeControlProp : MonoBehaviour
{
	[Header("Components")]
	public Interactable interactable;

	[Header("Tutorial")]
	public LocalizedString popupTitle;
	public RectTransform[] popupImagePrefabs = new RectTransform[0];
	public RectTransform[] popupTextPrefabs = new RectTransform[0];
	Timer popupDelayTimer = new Timer(3f);
	bool showPopup;

	private void Awake()
	{
		// Hooks into the Interactable so it asks Check before allowing interaction and calls
		// HandleInteraction when one happens. OnDestroy removes both hooks.
		interactable.CheckInteractable += Check;
		interactable.OnInteraction += HandleInteraction;
	}

	private void OnDestroy()
	{
		interactable.CheckInteractable -= Check;
		interactable.OnInteraction -= HandleInteraction;
	}

	bool Check()
	{
		// Clients always get false here, so they can neither interact nor trigger the popup.
		if (NetworkServer.active == false) return false;
		return SwitchManager.GetDestinySwitch("Chapter6_Victory");
	}

	private void Update()
	{
		if (UIManager.Instance.CurrentControlStack != null) return;
		if (showPopup == false)
		{
			if (Check() == false) return;
			if (UIManager.Instance.GetElement<UI_BossPanel>().IsOpened) return;
			if (UIManager.Instance.GetElement<UI_EmptyPanel>().IsOpened) return;
			if (UIManager.Instance.GetElement<UI_TreeShopPurchasePanel>().IsOpened) return;
			if (ScreenFader.Instance == null) return;
			if (ScreenFader.Instance.IsFading) return;
			if (GameCamera.Instance.Observer.loadingScreenType != Loadingscreen.Type.None) return;
			if (CutScenePlayer.Current != null) return;
			if (UIManager.Instance.GetElement<UI_MessageBox_MultiImageYes>().IsOpened) return;

			// The delay only advances on frames where every blocking condition above is clear.
			if (popupDelayTimer.Update(Time.deltaTime))
			{
				// The flag defaults to true, so a save that has never stored it shows the
				// tutorial. It is cleared only when the player confirms the popup.
				if (SaveManager.Current.GetBool("TimeControlTutorial", true))
				{
					UIManager.Instance.GetElement<UI_MessageBox_MultiImageYes>().Open(popupTitle.ToString(), popupImagePrefabs, popupTextPrefabs, () =>
					{
						SaveManager.Current.SetBool("TimeControlTutorial", false);
						SaveManager.Save(true);
					});
				}
				// Set even when the tutorial was already seen, so these checks stop running after
				// the first time the delay passes.
				showPopup = true;
			}
		}
	}

	void HandleInteraction(GameObject actor)
	{
		// Only actors with a PlayerAvatar open the panel. Other interactors are ignored.
		if (actor.TryGetComponent(out PlayerAvatar player) == false) return;

		UIManager.Instance.GetElement<UI_TimeControlPanel>().Open();
	}
}
