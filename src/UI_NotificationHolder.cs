/*
 * Routes every notification to the single reused element, so a new one overwrites whatever is
 * showing.
 */
using UnityEngine;

public class UI_NotificationHolder : UIBase
{
	public UI_NotificationElement elementObject;

	public UI_NotificationElement AddNotification(Notification noti)
	{
		elementObject.SetNotification(noti);
		return elementObject;
	}
}
