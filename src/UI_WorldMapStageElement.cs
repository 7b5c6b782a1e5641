/*
 * Drives one world map floor node from a FloorData. SetFloor stores the floor and its generator
 * prefab, sets the name, the event and threat keyword icons and the merchant marks, then calls
 * UpdateData. UpdateData can be called again later to refresh the player marks: it matches each
 * entry of the dungeon manager's player positions against this floor's guid. A click is passed on
 * to OnClick listeners, and ActiveWhiteOverlay sets a flash that Update fades each frame.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// One floor node of the world map (the node prefab a floor generator gives). It shows the floor's
/// main event and threat, its merchant, whether the local player has been there and who is on it
/// now; clicking it asks to move there. A white flash marks a move being announced.
/// </summary>
public class UI_WorldMapStageElement : MonoBehaviour
{
    /// <summary>
    /// SetFloor assigns this at runtime; NonSerialized keeps Unity from storing it with the prefab.
    /// </summary>
    [NonSerialized]
    public FloorData floor;

    private RectTransform _rectTransform;
    public RectTransform rectTransform
    {
        get
        {
            // Looked up on first use and cached; the Unity null check fetches it again if the
            // cached reference is lost.
            if (!_rectTransform)
            {
                _rectTransform = GetComponent<RectTransform>();
            }
            return _rectTransform;
        }
    }

    public Selectable buttonBase;
    public TextMeshProUGUI floorNameText;
    public Image eventIconImage;
    public Image threatIconImage;
    public GameObject merchantImage;
    public GameObject redMerchantImage;
    [Tooltip("지나온 층에 켜진다.")]
    public GameObject visitedScreen;
    [Tooltip("로컬 플레이어가 지금 있는 층에 켜진다.")]
    public GameObject currentMark;
    [Tooltip("다른 플레이어가 있는 층에 켜진다.")]
    public GameObject otherPlayerMark;
    public Image whiteOverlayImage;

    public FloorGenerator FloorGeneratorPrefab { get; private set; }

    public event Action<UI_WorldMapStageElement> OnClick;

    private void Awake()
    {
        // Only a Button is wired to Click; any other Selectable here never raises OnClick, though
        // SetInteractable still works on it.
        if (buttonBase is Button button)
        {
            button.onClick.AddListener(Click);
        }
    }

    /// <summary>
    /// Fades the white flash at 2 alpha per second.
    /// </summary>
    private void Update()
    {
        if (!whiteOverlayImage)
        {
            return;
        }

        float a = whiteOverlayImage.color.a;
        if (a > 0f)
        {
            // The 0.3 flash set by ActiveWhiteOverlay is gone after 0.15 s. It uses scaled time,
            // so it holds while the time scale is zero.
            a = Mathf.Max(0f, a - Time.deltaTime * 2f);
            whiteOverlayImage.color = new Color(1f, 1f, 1f, a);
        }
    }

    public void SetFloor(FloorData floor, FloorGenerator floorGeneratorPrefab)
    {
        this.floor = floor;
        FloorGeneratorPrefab = floorGeneratorPrefab;

        if (floorNameText)
        {
            floorNameText.text = floor != null ? floor.name : "";
        }

        // With a null floor the key is null, and SetKeywordIcon hides the icon.
        SetKeywordIcon(eventIconImage, floor != null ? $"Node_Event_{floor.mainEventType}" : null);

        // Only HardBattle and MiniBoss get a threat icon; every other threat type hides it.
        bool threat = floor != null && (floor.threatType == EFloorThreatType.HardBattle || floor.threatType == EFloorThreatType.MiniBoss);
        SetKeywordIcon(threatIconImage, threat ? $"Node_Threat_{floor.threatType}" : null);

        // Merchant type 1 is the normal merchant and 2 the red one.
        if (merchantImage)
        {
            merchantImage.SetActive(floor != null && floor.generateMerchantType == 1);
        }

        if (redMerchantImage)
        {
            // Any other merchant value shows neither mark.
            redMerchantImage.SetActive(floor != null && floor.generateMerchantType == 2);
        }

        UpdateData();
    }

    private static void SetKeywordIcon(Image image, string keywordName)
    {
        if (!image)
        {
            return;
        }

        KeywordEntity entity = string.IsNullOrEmpty(keywordName) ? null : KeywordDatabase.GetEntity(keywordName);
        bool show = entity != null && entity.keywordImage;
        image.gameObject.SetActive(show);
        if (show)
        {
            image.sprite = entity.keywordImage;
            // A shown icon takes the sprite's pixel rect size, so a 32x24 sprite gives a 32x24
            // icon.
            image.rectTransform.sizeDelta = new Vector2(image.sprite.rect.width, image.sprite.rect.height);
        }
    }

    /// <summary>
    /// Reads again where the players are and whether the local player has been on this floor.
    /// </summary>
    public void UpdateData()
    {
        if (floor == null)
        {
            return;
        }

        // Without a camera there is no local player, so nothing counts as visited or current, and
        // every player found here counts as another player.
        PlayerAvatar local = GameCamera.Instance ? GameCamera.Instance.Observer : null;
        bool visited = local && local.floorTravelHistory.Contains(floor.guid);
        bool isCurrent = false;
        bool otherPlayerHere = false;

        if (DungeonManager.Instance)
        {
            // Each key is a player's net id and each value the guid of the floor that player is
            // on.
            foreach (var pair in DungeonManager.Instance.eachPlayersPosition)
            {
                if (pair.Value != floor.guid)
                {
                    continue;
                }

                // Several other players on this floor still turn on the one other-player mark.
                if (local && local.netIdentity && local.netIdentity.netId == pair.Key)
                {
                    isCurrent = true;
                }
                else
                {
                    otherPlayerHere = true;
                }
            }
        }

        if (visitedScreen)
        {
            // On the current floor the visited screen stays hidden, even when the floor is in the
            // travel history.
            visitedScreen.SetActive(visited && !isCurrent);
        }

        if (currentMark)
        {
            currentMark.SetActive(isCurrent);
        }

        if (otherPlayerMark)
        {
            otherPlayerMark.SetActive(otherPlayerHere);
        }
    }

    public void Click()
    {
        OnClick?.Invoke(this);
    }

    public void SetInteractable(bool interactable)
    {
        if (buttonBase)
        {
            buttonBase.interactable = interactable;
        }
    }

    public void ActiveWhiteOverlay()
    {
        if (whiteOverlayImage)
        {
            // Calling this again during a fade restarts the flash from 0.3.
            whiteOverlayImage.color = new Color(1f, 1f, 1f, 0.3f);
        }
    }
}
