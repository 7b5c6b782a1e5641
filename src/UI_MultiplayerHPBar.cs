/*
 * Draws one remote player's status row: HP, shield, MP and reserved-MP fills, the eaBadge, a ping
 * readout, a cursor sprite, and the name and face chip. SetSpawner must be called first. It stores
 * the spawner and its PlayerAvatar, which Update reads every frame and SetSteamProfile reads
 * without a null check. The bars refresh every frame. The badge, ping and cursor refresh only when
 * their timers report true. UI_MultiplayerHPBar_Steam is a reduced row with only a nickname and
 * avatar, which the HUD uses as a placeholder for lobby members.
 */
using Steamworks;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class UI_MultiplayerHPBar : MonoBehaviour
{
    public GameObject eaBadge;
    Timer eaBadgeUpdateTimer = new Timer(1f);
    public TextMeshProUGUI playerNameText;
    public Image hpBar;
    public Image shieldBar;
    public Image mpBar;
    public Image reservedMpBar;
    public RawImage faceChip;
    public HeathenEngineering.SteamworksIntegration.UserData userData;
    public ulong userSteamId = ulong.MaxValue;

    [Header("Ping")]
    public TextMeshProUGUI pingText;
    public Timer pingUpdateTimer = new Timer(2f);
    public Color lowPingColor = Color.green;
    public Color midPingColor = Color.yellow;
    public Color highPingColor = Color.red;

    PlayerAvatar player;
    PlayerSpawner spawner;

    public Image cursorImage;
    [Header("Cursor")]
    public Sprite[] multiCursorByIdx = new Sprite[0];
    int imageIdx = -1;
    public Sprite emptyImageSprite;

    private void Update()
    {
        if (player)
        {
            // HP and shield share one denominator so the two fills split a single track. For
            // example, MaxHp 100, Shield 25 and hp 80 give an HP fill of 0.64 and a shield fill of
            // 0.2.
            float maxHp = player.MaxHp + player.Shield;
            hpBar.fillAmount = player.hp / maxHp;
            shieldBar.fillAmount = player.Shield / maxHp;
            // The casts force floating division, so mp 30 of MaxMp 40 gives 0.75 instead of an
            // integer result.
            mpBar.fillAmount = (float)player.mp / (float)player.MaxMp;
            reservedMpBar.fillAmount = (float)player.reservedMp / (float)player.MaxMp;
        }
        // The eaBadge is only re-evaluated while a spawner is set, and only on ticks of its own
        // timer.
        if(spawner && eaBadgeUpdateTimer.Update(Time.deltaTime))
        {
            if(spawner.isEAPlayer)
            {
                eaBadge.SetActive(true);
            } else
            {
                eaBadge.SetActive(false);
            }
        }
        if(pingUpdateTimer.Update(Time.deltaTime))
        {
            // With no spawner or no client connection, the ping text is blanked instead of showing
            // a stale value.
            if(spawner && spawner.connectionToClient != null)
            {
                // Mirror's rtt is in seconds and is truncated to whole milliseconds, so 0.1237
                // becomes 123. Above 200 shows highPingColor, 101 to 200 shows midPingColor, and
                // 100 or less shows lowPingColor.
                int ping = (int)(spawner.connectionToClient.rtt * 1000d);
                if(ping > 200)
                {
                    pingText.color = highPingColor;
                }
                else if(ping > 100)
                {
                    pingText.color = midPingColor;
                }
                else
                {
                    pingText.color = lowPingColor;
                }
                pingText.text = ping.ToString();
            }
            else
            {
                pingText.text = "";
            }

            if(spawner)
            {
                // The sprite is reassigned only when the player index changes. Resetting imageIdx
                // to -1 below forces a reassignment once a spawner returns.
                if(imageIdx != spawner.currentPlayerIdx)
                {
                    imageIdx = spawner.currentPlayerIdx;
                    cursorImage.sprite = multiCursorByIdx.SafeRandomAccess(imageIdx, ArrayExtensions.ERandomAccessType.Repeat);
                }
            }
            else
            {
                imageIdx = -1;
                cursorImage.sprite = emptyImageSprite;
            }
        }
    }

    public void SetSpawner(PlayerSpawner spawner)
    {
        // The spawner must not be null, and its GameObject is expected to carry the PlayerAvatar
        // that the other methods use.
        this.spawner = spawner;
        player = spawner.GetComponent<PlayerAvatar>();
    }

    public void SetSteamProfile(string nickname, Texture2D face)
    {
        string name = "";
        if(!string.IsNullOrEmpty(nickname)) {
            // The nickname is appended in the localized parenthesis tokens after the player's own
            // name source, for example name, open token, nickname, close token.
            name = player.playerNameSource + Loc._("#ParenthesisOpen") + nickname + Loc._("#ParenthesisClose");
        } else
        {
            name = player.playerNameSource;
        }
        playerNameText.text = name;
        // The label is widened to its preferred text width while keeping its height, so the whole
        // name fits.
        playerNameText.rectTransform.sizeDelta = new Vector2(playerNameText.preferredWidth, playerNameText.rectTransform.sizeDelta.y);
        // A null face keeps whatever texture the chip already has.
        if (face) faceChip.texture = face;
    }

    public void ShowPlayerInfo()
    {
        if(player)
        {
            UIManager.Instance.GetElement<UI_OtherCharacterPanel>().Open(player);
        }
    }
}

/// <summary>
/// Placeholder row for a lobby member, holding only a nickname label and an avatar chip.
/// </summary>
public class UI_MultiplayerHPBar_Steam : MonoBehaviour
{
    public TextMeshProUGUI playerNameText;
    public RawImage faceChip;

    public void SetNickname(string nickname)
    {
        playerNameText.text = nickname;
        playerNameText.rectTransform.sizeDelta = new Vector2(playerNameText.preferredWidth, playerNameText.rectTransform.sizeDelta.y);
    }

    public void SetAvatar(Texture2D avatar)
    {
        // A null avatar leaves the current texture unchanged.
        if (avatar) faceChip.texture = avatar;
    }
}
