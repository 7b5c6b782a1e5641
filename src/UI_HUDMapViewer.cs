/*
 * Draws a minimap of the room rectangle that currently holds the connected player, fades the whole
 * panel in and out, and pulses a battle indicator. Each Update picks the first entry in
 * hudMapSprites whose bounds contain the player, swaps in its texture at double size, and places
 * the player icon and the tracked character markers at twice their world offset from that room's
 * bottom-left corner. Room lookup and the indicator only run after Connect has supplied a player.
 * Connect also listens for floor entry, which starts coroutines that wait for floor data and then
 * set the merchant, event and threat icons. AddRoom, RemoveRoom, AddCharacter and RemoveCharacter
 * maintain the lists that Update reads.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
public class UI_HUDMapViewer : UIBase, IUIPlayerSettable
{
	private bool isVisible = true;
	/// <summary>
	/// True only when a room is current, HideMinimap has not been called since the last
	/// ShowMinimap, and the map image is enabled; Update fades the panel toward this state.
	/// </summary>
	public bool IsVisible
	{
		get
		{
			if (currentData != null)
			{
				return isVisible && hudMapImage.enabled;
			}
			return false;
		}
	}

	public RectTransform playerIcon;

	public List<HUDMapData> hudMapSprites = new List<HUDMapData>();

	public RectTransform contentsZone;

	public List<HUDMapChar> characters = new List<HUDMapChar>();

	public bool showRoomInfo = true;

	public Image eventIconImage;

	public Image merchantIconImage;

	public Image threatIconImage;

	public RawImage hudMapImage;

	public CanvasGroup canvasGroup;

	private PlayerAvatar player;

	/// <summary>
	/// Fade level written to canvasGroup.alpha every frame and clamped to 0..1.
	/// </summary>
	private float visibleAlpha;

	public TextMeshProUGUI roomInfoForDebug;

	private HUDMapData currentData;

	public Image battleIndicator;

	public Color battleColor = Color.red;

	public Color battleEndColor = Color.green;

	public float battleStateAnimationSpeed = 3f;

	public float battleEndStateAnimationSpeed = 3f;

	public Timer battleEndStateTimer = new Timer(0.5f, resetOnTime: false, autoStart: false);

	/// <summary>
	/// Battle state from the previous frame; comparing it with player.IsInBattle detects when a
	/// battle starts and when it ends.
	/// </summary>
	private bool isInBattle;

	/// <summary>
	/// +1 while the indicator alpha rises, -1 while it falls.
	/// </summary>
	private int battleIndicatorDir = 1;

	private float battleIndicatorAlpha;

	protected override void Awake()
	{
		base.Awake();
		showRoomInfo = false;
	}

	private void Update()
	{
		if (IsVisible)
		{
			// At 2.5 per second, a full fade from 0 to 1 takes 0.4 seconds.
			visibleAlpha += Time.deltaTime * 2.5f;
			if (visibleAlpha > 1f)
			{
				visibleAlpha = 1f;
			}
		}
		else
		{
			visibleAlpha -= Time.deltaTime * 2.5f;
			if (visibleAlpha < 0f)
			{
				visibleAlpha = 0f;
			}
		}
		if (player != null)
		{
			if (!isInBattle)
			{
				isInBattle = player.IsInBattle;
				if (!isInBattle)
				{
					// After a battle the end-colour indicator holds its alpha and fades down only
					// on frames where battleEndStateTimer.Update returns true; below zero it
					// clamps and the direction resets to rising for the next battle.
					if (battleIndicatorAlpha > 0f && battleIndicatorDir == -1 && battleEndStateTimer.Update(Time.deltaTime))
					{
						battleIndicator.color = battleIndicator.color.EditAlpha(battleIndicatorAlpha += battleStateAnimationSpeed * (float)battleIndicatorDir * Time.deltaTime);
						if (battleIndicatorAlpha < 0f)
						{
							battleIndicatorAlpha = 0f;
							battleIndicatorDir = 1;
						}
					}
				}
				else
				{
					// Battle just started: the indicator jumps to the battle colour at full alpha
					// and starts falling, so the pulse begins opaque.
					battleIndicator.color = battleColor.EditAlpha(battleIndicatorAlpha = 1f);
					battleIndicatorDir = -1;
				}
			}
			else
			{
				isInBattle = player.IsInBattle;
				if (isInBattle)
				{
					// During battle the alpha bounces between 0 and 1; at the default speed of 3,
					// each half swing takes about a third of a second.
					battleIndicator.color = battleIndicator.color.EditAlpha(battleIndicatorAlpha += battleStateAnimationSpeed * (float)battleIndicatorDir * Time.deltaTime);
					if (battleIndicatorDir == -1)
					{
						if (battleIndicatorAlpha < 0f)
						{
							battleIndicatorAlpha = 0f;
							battleIndicatorDir = 1;
						}
					}
					else if (battleIndicatorAlpha > 1f)
					{
						battleIndicatorAlpha = 1f;
						battleIndicatorDir = -1;
					}
				}
				else
				{
					// Battle just ended: the indicator switches to the end colour at full alpha,
					// and rewinding the timer restarts the hold before the fade-out.
					battleIndicator.color = battleEndColor.EditAlpha(battleIndicatorAlpha = 1f);
					battleIndicatorDir = -1;
					battleEndStateTimer.Ratio = 0f;
				}
			}
			bool outsideAllRooms = true;
			Vector3 position = player.transform.position;
			foreach (HUDMapData hudMapSprite in hudMapSprites)
			{
				// The bounds test includes all four edges; when rooms overlap, the earlier entry
				// in hudMapSprites wins because of the break below.
				if (!(position.x < hudMapSprite.bottomLeft.x) && !(position.x > hudMapSprite.topRight.x) && !(position.y < hudMapSprite.bottomLeft.y) && !(position.y > hudMapSprite.topRight.y))
				{
					outsideAllRooms = false;
					// Texture, size and marker visibility are refreshed only when the room
					// changes, so a marker keeps its visibility while the player stays in the same
					// room.
					if (currentData != hudMapSprite)
					{
						currentData = hudMapSprite;
						hudMapImage.texture = hudMapSprite.sprite;
						// The image is drawn at two UI units per texture pixel, matching the
						// doubled offsets used for the icons below.
						hudMapImage.rectTransform.sizeDelta = new Vector2(hudMapSprite.sprite.width * 2, hudMapSprite.sprite.height * 2);
						if (showRoomInfo)
						{
							roomInfoForDebug.text = $"Name: {hudMapSprite.name}\nSpawnIDX: {hudMapSprite.monsterIdx}\nDifficulty: {hudMapSprite.difficulty}";
						}
						else
						{
							roomInfoForDebug.text = "";
						}
						// Shows characters inside the new room and hides those outside it.
						foreach (HUDMapChar character in characters)
						{
							Vector2 characterPosition = character.character.position;
							if (!(characterPosition.x < hudMapSprite.bottomLeft.x) && !(characterPosition.x > hudMapSprite.topRight.x) && !(characterPosition.y < hudMapSprite.bottomLeft.y) && !(characterPosition.y > hudMapSprite.topRight.y))
							{
								character.ui.gameObject.SetActive(value: true);
							}
							else
							{
								character.ui.gameObject.SetActive(value: false);
							}
						}
					}
					// Stops at the first room that contains the player.
					break;
				}
			}
			// Leaving every room clears currentData, which makes IsVisible false and fades the
			// panel out.
			if (outsideAllRooms)
			{
				currentData = null;
			}
			if (currentData != null)
			{
				// Example: room bottom-left (10, 4), player at (25, 9), so offset (15, 5) and icon
				// at (30, 10).
				Vector2 playerOffset = (Vector2)player.transform.position - currentData.bottomLeft;
				playerIcon.anchoredPosition = playerOffset * 2f;
				foreach (HUDMapChar character2 in characters)
				{
					Vector2 characterOffset = (Vector2)character2.character.position - currentData.bottomLeft;
					character2.ui.anchoredPosition = characterOffset * 2f;
				}
				Vector2 mapOffset = new Vector2(0f, 0f);
				Vector2 mapSize = new Vector2(currentData.sprite.width, currentData.sprite.height);
				// Wider maps scroll: the player's fraction across the room, 0..1, maps to
				// +0.5..-0.5 and then times 52. Example: width 60, offset 15, t 0.25, result 0.25
				// × 52 = 13.
				if (mapSize.x > 30f)
				{
					mapOffset.x = Mathf.Lerp(0.5f, -0.5f, playerOffset.x / mapSize.x) * 52f;
				}
				else
				{
					mapOffset.x = 0f;
				}
				// Taller maps scroll vertically the same way, over a range of ±18 units.
				if (mapSize.y > 26f)
				{
					mapOffset.y = Mathf.Lerp(0.5f, -0.5f, playerOffset.y / mapSize.y) * 36f;
				}
				else
				{
					mapOffset.y = 0f;
				}
				hudMapImage.rectTransform.anchoredPosition = mapOffset;
			}
		}
		canvasGroup.alpha = visibleAlpha;
	}

	/// <summary>
	/// Expects a PlayerAvatar on the object; call Disconnect before connecting another player so
	/// that the floor handler is removed.
	/// </summary>
	public void Connect(GameObject playerObject)
	{
		player = playerObject.GetComponent<PlayerAvatar>();
		player.OnEnteredFloorClientside += HandleFloorEntered;
	}

	public void Disconnect()
	{
		player.OnEnteredFloorClientside -= HandleFloorEntered;
		player = null;
	}

	public void AddRoom(IEnumerable<HUDMapData> map)
	{
		// Appends without checking for duplicates; RemoveRoom removes one matching entry for each
		// item passed.
		hudMapSprites.AddRange(map);
	}

	public void RemoveRoom(IEnumerable<HUDMapData> map)
	{
		foreach (HUDMapData item in map)
		{
			hudMapSprites.Remove(item);
		}
	}

	/// <summary>
	/// Spawns a marker under contentsZone and starts tracking it; Initialize runs only when the
	/// target has a UnitAvatar. With no current room, the marker keeps the prefab's active state
	/// until the next room change.
	/// </summary>
	public void AddCharacter(Transform character, UI_HUDMapCharacter prefab)
	{
		UI_HUDMapCharacter characterUI = Object.Instantiate(prefab, contentsZone);
		RectTransform ui = characterUI.GetComponent<RectTransform>();
		characters.Add(new HUDMapChar
		{
			character = character,
			ui = ui
		});
		UnitAvatar unitAvatar = character.GetComponent<UnitAvatar>();
		if (unitAvatar != null)
		{
			characterUI.Initialize(unitAvatar);
		}
		if (currentData != null)
		{
			Vector2 position = character.position;
			if (!(position.x < currentData.bottomLeft.x) && !(position.x > currentData.topRight.x) && !(position.y < currentData.bottomLeft.y) && !(position.y > currentData.topRight.y))
			{
				characterUI.gameObject.SetActive(value: true);
			}
			else
			{
				characterUI.gameObject.SetActive(value: false);
			}
		}
	}

	public void RemoveCharacter(Transform character)
	{
		// Iterates backwards so RemoveAt does not skip entries; entries whose transform has been
		// destroyed are purged as well.
		for (int i = characters.Count - 1; i >= 0; i--)
		{
			if (!characters[i].character || characters[i].character == character)
			{
				Object.Destroy(characters[i].ui.gameObject);
				characters.RemoveAt(i);
			}
		}
	}

	public void ResetHUDMap()
	{
		// The next Update then treats the containing room as new and reloads its texture and
		// marker visibility.
		currentData = null;
	}

	public void ShowMinimap()
	{
		isVisible = true;
	}

	public void HideMinimap()
	{
		isVisible = false;
	}

	private void HandleFloorEntered(string floor)
	{
		// Hidden until the new floor's data is found, so the previous floor's merchant state does
		// not linger.
		merchantIconImage.gameObject.SetActive(value: false);
		UIManager.Instance.StartCoroutine(UpdateFloorMerchantDataCoroutine(floor));
		UIManager.Instance.StartCoroutine(UpdateFloorDataCoroutine(floor));
	}

	private System.Collections.IEnumerator UpdateFloorMerchantDataCoroutine(string floor)
	{
		FloorData value;
		// Polls once per frame until DungeonManager exists and has generated an entry for this
		// floor key.
		while (true)
		{
			if ((bool)DungeonManager.Instance && DungeonManager.Instance.generatedFloors.TryGetValue(floor, out value))
			{
				break;
			}
			yield return null;
		}
		merchantIconImage.gameObject.SetActive(value.generateMerchantType > 0);
	}

	private System.Collections.IEnumerator UpdateFloorDataCoroutine(string floor)
	{
		// Waits one frame, then polls each frame for a generator whose guid matches and which
		// reports GenerateSuccess.
		yield return null;
		FloorGenerator generator = null;
		while (true)
		{
			foreach (FloorGenerator floorGenerator in FloorGenerator.FloorGenerators)
			{
				if ((bool)floorGenerator && floorGenerator.guid == floor)
				{
					generator = floorGenerator;
					break;
				}
			}
			if ((bool)generator && generator.GenerateSuccess)
			{
				break;
			}
			yield return null;
		}
		yield return new WaitForSeconds(0.15f);
		KeywordEntity eventEntity = KeywordDatabase.GetEntity($"Node_Event_{generator.floorMainEventType}");
		// A missing keyword entity or image leaves the icon without a sprite and collapses it to
		// zero size.
		eventIconImage.sprite = (eventEntity ? eventEntity.keywordImage : null);
		if ((bool)eventIconImage.sprite)
		{
			eventIconImage.rectTransform.sizeDelta = new Vector2(eventIconImage.sprite.rect.width, eventIconImage.sprite.rect.height);
		}
		else
		{
			eventIconImage.rectTransform.sizeDelta = new Vector2(0f, 0f);
		}
		KeywordEntity threatEntity = KeywordDatabase.GetEntity($"Node_Threat_{generator.floorThreatType}");
		threatIconImage.sprite = (threatEntity ? threatEntity.keywordImage : null);
		if ((bool)threatIconImage.sprite)
		{
			threatIconImage.rectTransform.sizeDelta = new Vector2(threatIconImage.sprite.rect.width, threatIconImage.sprite.rect.height);
		}
		else
		{
			threatIconImage.rectTransform.sizeDelta = new Vector2(0f, 0f);
		}
	}
}
