/*
 * Tracks movement across the world map. SetStarting must be called first: it resets both timers
 * and flags, rebuilds bakedStages from stages with all places hidden, computes the map bounds and
 * shows the start place. SetDestination shows the target place and records that it was visited.
 * Before arrival, Update runs moveWaitingTmer until canMove is set. After isPlaceArrived is set
 * from outside, it runs moveCompleteWaitingTmer and then sets MoveComplete, which ends all
 * updates.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class UI_WorldMap : UIBase {
	public UI_WorldMap_Place[] stages = new UI_WorldMap_Place[0];

	private Dictionary<StageEntity, UI_WorldMap_Place> bakedStages = new Dictionary<StageEntity, UI_WorldMap_Place>();

	// Move timer
	public Timer moveWaitingTmer = new Timer(1.5f);

	//목적지 도착후 레벨을 빠져나갈때 까지 기다림.
	//이펙트가 재생되어 끝날때 까지 기다리기 위함
	private Timer moveCompleteWaitingTmer = new Timer(1.5f);

	private Vector2 bottomRight = Vector2.zero;
	private Vector2 topLeft = Vector2.zero;

	public Vector2 BottomRight {
		get {
			return bottomRight;
		}
	}
	public Vector2 TopLeft {
		get {
			return topLeft;
		}
	}

	private StageEntity fromStage;
	private StageEntity targetStage;
	private bool canMove = false;
	public bool isPlaceArrived = false;

	public bool MoveComplete { get; private set; }

	private void Update() {
		if (MoveComplete) return;

		if (isPlaceArrived) {
			if (moveCompleteWaitingTmer.Update(Time.deltaTime)) {
				MoveComplete = true;
			}
		}
		else {
			if (!canMove) {
				if (moveWaitingTmer.Update(Time.deltaTime)) {
					canMove = true;
				}
			}
		}
	}

	public void SetDestination(StageEntity to) {
		if (bakedStages.ContainsKey(to)) {
			targetStage = to;
			bakedStages[targetStage].gameObject.SetActive(true);

			// The place receives true only on the first visit, because the "Visited_" key is saved
			// as true right after, so later calls pass false.
			bool isVisited = SaveManager.Current.GetBool("Visited_" + targetStage.id, false);
			bakedStages[targetStage].SetDestinationPoint(!isVisited);
			SaveManager.Current.SetBool("Visited_" + targetStage.id, true);
		}
	}

	public void SetStarting(StageEntity from) {
		MoveComplete = false;

		fromStage = from;
		targetStage = null;
		canMove = false;
		moveWaitingTmer.SetTimer(0);

		isPlaceArrived = false;
		moveCompleteWaitingTmer.SetTimer(0);

		bakedStages.Clear();
		// The sentinels are replaced by the first stage; bottomRight ends as the largest
		// anchoredPosition x and y, and topLeft as the smallest. With no stages, the sentinels
		// remain.
		bottomRight = Vector2.one * -9999;
		topLeft = Vector2.one * 9999;

		foreach (var stage in stages) {
			// If two places share an entity, the later one in stages replaces the earlier one.
			bakedStages[stage.entity] = stage;
			bakedStages[stage.entity].gameObject.SetActive(false);

			if (bottomRight.x < stage.rectTransform.anchoredPosition.x) {
				bottomRight.x = stage.rectTransform.anchoredPosition.x;
			}
			if (bottomRight.y < stage.rectTransform.anchoredPosition.y) {
				bottomRight.y = stage.rectTransform.anchoredPosition.y;
			}
			if (topLeft.x > stage.rectTransform.anchoredPosition.x) {
				topLeft.x = stage.rectTransform.anchoredPosition.x;
			}
			if (topLeft.y > stage.rectTransform.anchoredPosition.y) {
				topLeft.y = stage.rectTransform.anchoredPosition.y;
			}
		}

		if (bakedStages.ContainsKey(fromStage)) {
			bakedStages[fromStage].SetStartingPoint();
			bakedStages[fromStage].gameObject.SetActive(true);
		}
		else {
			Debug.LogError("초기 위치를 찾을 수 없음!!");
		}
	}
}
