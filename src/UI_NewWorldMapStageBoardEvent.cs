/*
 * Clickable card for one floor event on the world map. SetEvent fills in the name, the
 * description, the event and threat icons found through KeywordDatabase, the floor's merchant
 * markers and a cleared state that disables the button. Clicks go out through OnClick with the
 * card itself as the argument. ActiveWhiteOverlay sets a white tint, and Update fades it out.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class UI_NewWorldMapStageBoardEvent : MonoBehaviour
{
	[NonSerialized]
	public FloorData floor;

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

	public bool IsCleared { get; private set; }

	public Selectable buttonBase;

	public TextMeshProUGUI eventNameText;

	public TextMeshProUGUI eventDescriptionText;

	public Image eventIconImage;

	public Image eventThreatImage;

	[Header("Merchant")]
	public GameObject merchantImage;

	public GameObject redMerchantImage;

	[Header("Clear Screen")]
	public RectTransform clearScreen;

	public Image whiteOverlayImage;

	private RectTransform _rectTransform;

	public event Action<UI_NewWorldMapStageBoardEvent> OnClick;

	private void Update()
	{
		// Lowers the overlay alpha by 2 per second and clamps it at 0, so the 0.3 flash from
		// ActiveWhiteOverlay is gone after 0.15 seconds. The color is written only while alpha is
		// above zero.
		float a = ((Graphic)whiteOverlayImage).color.a;
		if (a > 0f)
		{
			a -= Time.deltaTime * 2f;
			if (a < 0f)
			{
				a = 0f;
			}
			((Graphic)whiteOverlayImage).color = new Color(1f, 1f, 1f, a);
		}
	}

	public void SetEvent(GrasslandTownEventEntity eventEntity, EFloorMainEventType mainEventType, EFloorThreatType threatType, FloorData floor, bool isVisited)
	{
		// A null entity blanks both texts and shrinks both icons to zero size. It returns before
		// floor, the merchant markers, the button and IsCleared are touched, so those keep their
		// earlier state.
		if (eventEntity == null)
		{
			((TMP_Text)eventNameText).text = "";
			((TMP_Text)eventDescriptionText).text = "";
			eventIconImage.sprite = null;
			((Graphic)eventIconImage).rectTransform.sizeDelta = new Vector2(0f, 0f);
			eventThreatImage.sprite = null;
			((Graphic)eventThreatImage).rectTransform.sizeDelta = new Vector2(0f, 0f);
			return;
		}
		this.floor = floor;
		((TMP_Text)eventNameText).text = eventEntity.eventName.ToString();
		((TMP_Text)eventDescriptionText).text = eventEntity.eventDescription.ToString();
		// The keyword is "Node_Event_" followed by the enum value's name. If no entity matches,
		// the icon keeps its previous sprite and size.
		string keywordName = $"Node_Event_{mainEventType}";
		KeywordEntity entity = KeywordDatabase.GetEntity(keywordName);
		if (entity != null)
		{
			// Sizes the image to the sprite's native pixel rect.
			eventIconImage.sprite = entity.keywordImage;
			((Graphic)eventIconImage).rectTransform.sizeDelta = new Vector2(eventIconImage.sprite.rect.width, eventIconImage.sprite.rect.height);
		}
		((Component)eventThreatImage).gameObject.SetActive(false);
		eventThreatImage.sprite = null;
		// Only HardBattle and MiniBoss get a threat badge. Any other threat type, or a missing
		// keyword entity, leaves the badge hidden with no sprite.
		if (threatType == EFloorThreatType.HardBattle || threatType == EFloorThreatType.MiniBoss)
		{
			string keywordName2 = $"Node_Threat_{threatType}";
			KeywordEntity entity2 = KeywordDatabase.GetEntity(keywordName2);
			if (entity2 != null)
			{
				((Component)eventThreatImage).gameObject.SetActive(true);
				eventThreatImage.sprite = entity2.keywordImage;
				((Graphic)eventThreatImage).rectTransform.sizeDelta = new Vector2(eventThreatImage.sprite.rect.width, eventThreatImage.sprite.rect.height);
			}
		}
		// A generateMerchantType of 1 shows merchantImage and 2 shows redMerchantImage; any other
		// value hides both.
		if (floor.generateMerchantType == 1)
		{
			merchantImage.gameObject.SetActive(true);
			redMerchantImage.gameObject.SetActive(false);
		}
		else if (floor.generateMerchantType == 2)
		{
			merchantImage.gameObject.SetActive(false);
			redMerchantImage.gameObject.SetActive(true);
		}
		else
		{
			merchantImage.gameObject.SetActive(false);
			redMerchantImage.gameObject.SetActive(false);
		}
		// A visited event can't be clicked again and shows the clear screen.
		buttonBase.interactable = !isVisited;
		((Component)clearScreen).gameObject.SetActive(isVisited);
		IsCleared = isVisited;
	}

	public void Click()
	{
		this.OnClick?.Invoke(this);
	}

	public void SetInteractable(bool interactable)
	{
		buttonBase.interactable = interactable;
	}

	public void ActiveWhiteOverlay()
	{
		((Graphic)whiteOverlayImage).color = new Color(1f, 1f, 1f, 0.3f);
	}
}
