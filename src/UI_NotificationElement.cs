/*
 * One on-screen notification toast. SetNotification copies a Notification's icons, texts and
 * context color into the UI, activates the object and fires the Active trigger. Update then fires
 * the Hiding trigger once, when the timer reports that it is done. Hide only deactivates the
 * object.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class UI_NotificationElement : MonoBehaviour
{
	public Image icon;

	public Image subIcon;

	public TextMeshProUGUI title;

	public TextMeshProUGUI context;

	public Animator animator;

	private int animationHash_Active;

	private int animationHash_Hiding;

	/// <summary>
	/// Makes the Hiding trigger fire once per notification; SetNotification clears it again.
	/// </summary>
	private bool isHiding;

	private Timer notificationTimer = new Timer(2.5f);

	private void Awake()
	{
		animationHash_Active = Animator.StringToHash("Active");
		animationHash_Hiding = Animator.StringToHash("Hiding");
	}

	private void Update()
	{
		if (!isHiding && notificationTimer.Update(Time.deltaTime))
		{
			isHiding = true;
			animator.SetTrigger(animationHash_Hiding);
		}
	}

	public void SetNotification(Notification noti)
	{
		icon.sprite = noti.icon;
		((Graphic)icon).rectTransform.sizeDelta = new Vector2(icon.preferredWidth, icon.preferredHeight);
		subIcon.sprite = noti.subIcon;
		((Graphic)subIcon).rectTransform.anchoredPosition = noti.subIconOffset;
		// Without a sub-icon, the sub-image is shrunk to zero size rather than disabled.
		if (noti.subIcon != null)
		{
			((Graphic)subIcon).rectTransform.sizeDelta = new Vector2(subIcon.preferredWidth, subIcon.preferredHeight);
		}
		else
		{
			((Graphic)subIcon).rectTransform.sizeDelta = new Vector2(0f, 0f);
		}
		((TMP_Text)title).text = noti.title;
		((TMP_Text)context).text = noti.context;
		((Component)this).gameObject.SetActive(true);
		notificationTimer.SetTimer(0f);
		// The title is always yellow; only the context color comes from the Notification.
		SetNotificationTitleColor(Color.yellow);
		SetNotificationContextColor(noti.contextColor);
		animator.SetTrigger(animationHash_Active);
		isHiding = false;
	}

	public void SetNotificationTitleColor(Color color)
	{
		((Graphic)title).color = color;
	}

	public void SetNotificationContextColor(Color color)
	{
		((Graphic)context).color = color;
	}

	public void Hide()
	{
		((Component)this).gameObject.SetActive(false);
	}
}
