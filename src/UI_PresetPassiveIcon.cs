/*
 * Shows a passive's point count and its three perk backgrounds, which unlock at 5, 10 and 20
 * points. Initialize stores the entity and point, grays every perk background whose threshold the
 * point has not reached, then applies the unlocked look. SetLocked replaces that look with red
 * tints and a placeholder sprite. SetLimit only adds red tints to the text and to the perks that a
 * lower point limit would cut off.
 */
using Mirror;
using UnityEngine;
using UnityEngine.EventSystems;
using TMPro;
using UnityEngine.UI;

public class UI_PresetPassiveIcon : MonoBehaviour
{
	public TextMeshProUGUI pointText;
	public Material grayMaterial;
	/// <summary>
	/// Taken from the lv5 background in Initialize and reused as the normal material for all three
	/// backgrounds.
	/// </summary>
	Material defaultMaterial;
    public Image lv5PerkBG;
    public TextMeshProUGUI lv5PerkGuideText;
    public Image lv10PerkBG;
    public TextMeshProUGUI lv10PerkGuideText;
    public Image lv20PerkBG;
    public TextMeshProUGUI lv20PerkGuideText;
    public Sprite unknownPerkSprite;

    public int Point { get; private set; }
	public bool IsUnlocked { get; private set; } = true;

    public PassiveEntity passiveEntity;

	public void Initialize(PassiveEntity passiveEntity, int point)
	{
        this.passiveEntity = passiveEntity;
		pointText.text = point.ToString();
		Point = point;

		defaultMaterial = lv5PerkBG.material;
		// With point 12, lv5 and lv10 keep the normal material and lv20 turns gray.
		lv5PerkBG.material = point >= 5 ? defaultMaterial : grayMaterial;
		lv10PerkBG.material = point >= 10 ? defaultMaterial : grayMaterial;
		lv20PerkBG.material = point >= 20 ? defaultMaterial : grayMaterial;

		SetUnlocked(true);
    }

	/// <summary>
	/// The unlocked branch restores white tints, the entity's color on the point text, and each
	/// perk's icon from its prefab metadata. The locked branch tints everything red and shows the
	/// unknown sprite.
	/// </summary>
	void SetUnlocked(bool unlocked)
	{
		IsUnlocked = unlocked;
        if (!unlocked)
		{
			pointText.color = Color.red;
			lv5PerkBG.color = Color.red;
			lv10PerkBG.color = Color.red;
			lv20PerkBG.color = Color.red;

			lv5PerkBG.sprite = unknownPerkSprite;
			lv10PerkBG.sprite = unknownPerkSprite;
			lv20PerkBG.sprite = unknownPerkSprite;
        }
		else
		{
			lv5PerkBG.color = Color.white;
			lv10PerkBG.color = Color.white;
			lv20PerkBG.color = Color.white;

            // Without an entity, only the white tints are applied, and the point text color and
            // sprites keep their previous values.
            if (!passiveEntity)
				return;

			pointText.color = passiveEntity.mainColor;

			if (passiveEntity.lv5PerkPrefab)
			{
				PassiveObjectMetadata metadata = passiveEntity.lv5PerkPrefab.GetComponent<PassiveObjectMetadata>();
				// A perk prefab without PassiveObjectMetadata leaves the background with no
				// sprite.
				lv5PerkBG.sprite = metadata ? metadata.icon : null;
			}

			// The lv10 and lv20 backgrounds are hidden when the entity has no prefab for them,
			// while the lv5 background is always left visible.
			lv10PerkBG.gameObject.SetActive(passiveEntity.lv10PerkPrefab);
			if (passiveEntity.lv10PerkPrefab)
			{
				PassiveObjectMetadata metadata = passiveEntity.lv10PerkPrefab.GetComponent<PassiveObjectMetadata>();
				lv10PerkBG.sprite = metadata ? metadata.icon : null;
			}

			lv20PerkBG.gameObject.SetActive(passiveEntity.lv20PerkPrefab);
			if (passiveEntity.lv20PerkPrefab)
			{
				PassiveObjectMetadata metadata = passiveEntity.lv20PerkPrefab.GetComponent<PassiveObjectMetadata>();
				lv20PerkBG.sprite = metadata ? metadata.icon : null;
			}
        }
	}

	public void SetLocked()
	{
		SetUnlocked(false);
	}

	/// <summary>
	/// Never restores colors. With Point 12 and limit 7, the text and lv10 turn red, lv5 stays
	/// because 7 is not below 5, and lv20 stays because 12 is below 20.
	/// </summary>
	public void SetLimit(int limitPoint)
	{
		if (Point > limitPoint)
		{
			pointText.color = Color.red;
			if(Point >= 5 && limitPoint < 5)
            {
				lv5PerkBG.color = Color.red;
			}
            if (Point >= 10 && limitPoint < 10)
            {
				lv10PerkBG.color = Color.red;
			}
            if (Point >= 20 && limitPoint < 20)
            {
				lv20PerkBG.color = Color.red;
			}
        }
	}
}
