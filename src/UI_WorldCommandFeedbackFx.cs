/*
 * Shows command feedback at a world position. Start wires clickFeedbackFx's state transitions to
 * the clickFeedback flag, and SetDrag shows and rotates an arrow toward a drag point.
 */
using System.Collections.Generic;
using UnityEngine;


public class UI_WorldCommandFeedbackFx : UIBase {

	public bool clickFeedback = false;

	public Animator2D_Basic clickFeedbackFx;
	public UI_ArrowHead arrowHead;

	void Start()
	{
		List<FSMTransitionMetadata> transits = new List<FSMTransitionMetadata>();

		// The flag drives IDLE→CLICK_DOWN and CLICK_UP→CLICK_DOWN, while clearing it moves
		// CLICK_DOWN→CLICK_UP. CLICK_UP also has an always-true criterion back to IDLE.
		transits.Add(new FSMTransitionMetadata("IDLE", "CLICK_DOWN", new FSMTransitionCriteria(() =>
		{
			return clickFeedback;
		}), false));

		transits.Add(new FSMTransitionMetadata("CLICK_DOWN", "CLICK_UP", new FSMTransitionCriteria(() =>
		{
			return !clickFeedback;
		}), false));

		transits.Add(new FSMTransitionMetadata("CLICK_UP", "CLICK_DOWN", new FSMTransitionCriteria(() =>
		{
			return clickFeedback;
		}), false));

		transits.Add(new FSMTransitionMetadata("CLICK_UP", "IDLE", new FSMTransitionCriteria(() =>
		{
			return true;
		}), true));


		clickFeedbackFx.SetTransition(transits);
	}

	public void Initialize(Vector3 position) {
		transform.position = position;
		HideDrag();
	}

	/// <summary>
	/// The arrow is shown on the first drag call, and its angle comes from the drag point and this
	/// object's position.
	/// </summary>
	public void SetDrag(Vector2 dragPosition) {
		if (!arrowHead.gameObject.activeSelf) {
			arrowHead.gameObject.SetActive(true);
		}

		float angle = BratavexUtility.GetAngle(dragPosition, transform.position);
		arrowHead.SetAngle(angle);
	}

	public void HideDrag() {
		arrowHead.gameObject.SetActive(false);
	}
}
