/*
 * Board view that shows a row of event markers, one per event. Visited events use the cleared
 * prefab and the rest use the uncleared one.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class UI_NewWorldMapStageBoard : MonoBehaviour
{
	public RectTransform content;

	public RectTransform rectTransform
	{
		get
		{
			if (!_rectTransform)
			{
				_rectTransform = GetComponent<RectTransform>();
			}
			return _rectTransform;
		}
	}

	[Header("Event")]
	public RectTransform eventCountParent;

	public GameObject eventUnclearPrefab;

	public GameObject eventClearPrefab;

	private RectTransform _rectTransform;

	private List<GameObject> eventObjects = new List<GameObject>();

	/// <summary>
	/// Rebuilds the markers from scratch on each call: it destroys the earlier ones, then spawns
	/// maxEventCount new ones. Example: max 4 and visited 2 give clear, clear, unclear, unclear.
	/// Max 0 leaves the row empty.
	/// </summary>
	public void SetVisitedEventCount(int maxEventCount, int visitedEventCount)
	{
		foreach (GameObject eventObject in eventObjects)
		{
			if ((bool)eventObject)
			{
				Object.Destroy(eventObject);
			}
		}
		eventObjects.Clear();
		for (int i = 0; i < maxEventCount; i++)
		{
			if (i < visitedEventCount)
			{
				GameObject item = Object.Instantiate<GameObject>(eventClearPrefab, eventCountParent);
				eventObjects.Add(item);
			}
			else
			{
				GameObject item2 = Object.Instantiate<GameObject>(eventUnclearPrefab, eventCountParent);
				eventObjects.Add(item2);
			}
		}
	}
}
