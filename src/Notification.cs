/*
 * Plain data for one notification: an icon, a title, context text with its color, and a sub-icon
 * drawn at an offset. UI_NotificationElement.SetNotification reads all of them.
 */
using UnityEngine;

public class Notification
{
	public string title;

	public string context;

	public Sprite icon;

	public Sprite subIcon;

	public Vector2 subIconOffset;

	public Color contextColor;

	public Notification(Sprite icon, string title, string context, Color contextColor, Sprite subIcon, Vector2 subIconOffset)
	{
		this.icon = icon;
		this.title = title;
		this.context = context;
		this.contextColor = contextColor;
		this.subIcon = subIcon;
		this.subIconOffset = subIconOffset;
	}
}
