/*
 * Shows a BreakableProp's health as an image fill and keeps the bar on the prop's position every
 * LateUpdate. SetTarget refreshes the fill immediately, and UpdateHPValue also reactivates a
 * hidden bar.
 */
using UnityEngine;
using UnityEngine.UI;

public class UI_PropHPBar : MonoBehaviour
{
	BreakableProp target = null;
	public Image frameImage;
	public Image valueImage;

	private void LateUpdate()
	{
		if (target)
		{
			transform.position = target.transform.position;
		}
	}
	public void SetTarget(BreakableProp t)
	{
		target = t;
		if (target)
		{
			UpdateHPValue();
		}

	}

	public void UpdateHPValue()
	{
		if (target == null)
			return;

		if (!gameObject.activeSelf)
			gameObject.SetActive(true);

		transform.position = target.transform.position;

		valueImage.color = RuntimeFactionManager.Instance.GetRelationColor(ERelationBehaviour.Friendly);
		float maxValue = target.MaxHP;
		// maxValue is a float, so the division is not an integer division; hp 30 of MaxHP 120
		// gives a fill of 0.25.
		valueImage.fillAmount = target.hp / maxValue;
	}


}
