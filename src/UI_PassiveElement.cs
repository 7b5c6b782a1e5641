/*
 * One row of the passive point panel. Initialize binds it to a player avatar and a passive entry,
 * fills in icons, colors and perk badges, and then renders the avatar's current points.
 * UpdatePointUI redraws the point count, the per-point stat totals, and which of the three perk
 * tiers (5, 10 and 20 points) are lit. AddPoint sends the change to the server through the
 * avatar's command and records the expected total in lastPoint, but it does not redraw the row
 * itself.
 */
using TMPro;
using Mirror;
using UnityEngine;
using System.Text;
using UnityEngine.UI;
using UnityEngine.EventSystems;

public class UI_PassiveElement : MonoBehaviour
{
    public GameObject defaultSelectable;

    public Material grayMaterial;
    /// <summary>
    /// Captured from lv5PerkBG in Initialize and reused for all three badges once their tier is
    /// reached, so the three badge images should share one material.
    /// </summary>
    private Material defaultMaterial;

    public TextMeshProUGUI nameText;
    public TextMeshProUGUI pointText;

    public TextMeshProUGUI statText;
    
    public Image headImage;
    public Image labelImage;

    public Image add1ButtonImage;
    public Image add5ButtonImage;
    public Image addMinus1ButtonImage;
    public Image addMinus5ButtonImage;

    public Image lv5PerkBG; 
    public TextMeshProUGUI lv5PerkGuideText;

    public Image lv10PerkBG;
    public TextMeshProUGUI lv10PerkGuideText;

    public Image lv20PerkBG;
    public TextMeshProUGUI lv20PerkGuideText;
    
    public PlayerAvatar avatar; 
    public PassiveEntity passiveEntity;
    
    public LocalizedString cannotAddPointString = new LocalizedString("UI_PassivePanel_CannotAddPoint");
    
    /// <summary>
    /// Total as last set by Initialize or AddPoint.
    /// </summary>
    public int lastPoint;
    
    public void Initialize(PlayerAvatar avatar, PassiveEntity passiveEntity)
    {
        this.avatar = avatar;
        this.passiveEntity = passiveEntity;
        
        headImage.sprite = passiveEntity.iconImage;
        // The image is resized only when an icon exists, and then to the sprite's native pixel
        // size.
        if (headImage.sprite)
        {
            headImage.rectTransform.sizeDelta = new Vector2(headImage.sprite.rect.width, headImage.sprite.rect.height);
        }
        nameText.text = passiveEntity.aName.ToString();
        pointText.color = passiveEntity.mainColor;
        labelImage.color = passiveEntity.mainColor;
        
        add1ButtonImage.sprite = passiveEntity.add1ButtonImage;
        add5ButtonImage.sprite = passiveEntity.add5ButtonImage;
        addMinus1ButtonImage.sprite = passiveEntity.addMinus1ButtonImage;
        addMinus5ButtonImage.sprite = passiveEntity.addMinus5ButtonImage;

        // This must run before UpdatePointUI, which swaps between this material and grayMaterial.
        defaultMaterial = lv5PerkBG.material;
        
        // The prefab goes through Unity's implicit bool conversion, so the badge shows only when a
        // perk prefab is assigned.
        lv5PerkBG.gameObject.SetActive(passiveEntity.lv5PerkPrefab);
        if (passiveEntity.lv5PerkPrefab)
        {
            var meta = passiveEntity.lv5PerkPrefab.GetComponent<PassiveObjectMetadata>();
            // A prefab without PassiveObjectMetadata leaves the badge with no sprite.
            lv5PerkBG.sprite = meta ? meta.icon : null;
        }
        
        lv10PerkBG.gameObject.SetActive(passiveEntity.lv10PerkPrefab);
        if (passiveEntity.lv10PerkPrefab)
        {
            var meta = passiveEntity.lv10PerkPrefab.GetComponent<PassiveObjectMetadata>();
            lv10PerkBG.sprite = meta ? meta.icon : null;
        }

        lv20PerkBG.gameObject.SetActive(passiveEntity.lv20PerkPrefab);
        if (passiveEntity.lv20PerkPrefab)
        {
            var meta = passiveEntity.lv20PerkPrefab.GetComponent<PassiveObjectMetadata>();
            lv20PerkBG.sprite = meta ? meta.icon : null;
        }
        
        int point = avatar.GetPassiveStat(passiveEntity.id);
        UpdatePointUI(point);

        lastPoint = point;
    }
    
    public void UpdatePointUI(int point)
    {
        pointText.text = point.ToString();

        // Each stat is scaled by the point count, so a stat value of 2 at 3 points becomes 6; at 0
        // points every line shows a zero value.
        StringBuilder sb = new StringBuilder();
        foreach (var item in passiveEntity.addStats)
        {
            var status = StatusDatabase.CreateStatusEntity(item);
            status.SetValue(status.Value * point);

            sb.AppendLine(status.ToString(false, false, true));
        }

        // Trim removes the trailing newline that AppendLine leaves after the last stat.
        statText.text = sb.ToString().Trim();
        // Thresholds are inclusive: 5 points lights the first tier, while 19 still leaves the
        // third tier gray.
        lv5PerkGuideText.color = point >= 5 ? Color.white : Color.gray;
        lv10PerkGuideText.color = point >= 10 ? Color.white : Color.gray;
        lv20PerkGuideText.color = point >= 20 ? Color.white : Color.gray;

        lv5PerkBG.material = point >= 5 ? defaultMaterial : grayMaterial;
        lv10PerkBG.material = point >= 10 ? defaultMaterial : grayMaterial;
        lv20PerkBG.material = point >= 20 ? defaultMaterial : grayMaterial;
    }

    public void AddPoint(int amount)
    {
        // Changes are blocked while the IsInDungeon flag is nonzero unless test mode is on; a
        // missing flag counts as being outside the dungeon.
        if (DungeonManager.Instance.dungeonEnvironment.TryGetValue("IsInDungeon", out var value)
            && value != 0
            && !ScreenFader.Instance.IsTestMode)
        {
            UIManager.Instance.GetElement<UI_SystemMessage>().Open(cannotAddPointString.ToString(), 3f);
            return;
        }
        
        // The sum uses the avatar's value before the command goes out, so lastPoint holds this
        // prediction rather than a value confirmed by the server.
        int point = avatar.GetPassiveStat(passiveEntity.id) + amount;
        avatar.CmdAddPassiveStat(passiveEntity.id, amount);
        lastPoint = point;
    }
}
