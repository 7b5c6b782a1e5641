using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// One line of the damage results: what dealt the damage (icon, name, category), its element, the
/// damage dealt and a bar sized against the largest line (ratio 1 for the top one).
/// </summary>
public class UI_GameOver_DealLabel : MonoBehaviour
{
    public Image iconImage;
    public TextMeshProUGUI nameText;
    public TextMeshProUGUI valueText;
    public Image barImage;
    public Image elementalImage;
    [Tooltip("EDamageElementalType 순서의 속성 그림.")]
    public Sprite[] elementalSprites = new Sprite[0];
    [Tooltip("DamageIdEntity.ECategory 순서의 막대 색.")]
    public Color[] categoryColors = new Color[0];

    public DamageIdEntity.ECategory Category { get; private set; }
    public EDamageElementalType ElementalType { get; private set; }
    public float Value { get; private set; }
    public float Ratio { get; private set; }

    public void Initialize(Sprite icon, EDamageElementalType elementalType, DamageIdEntity.ECategory category, string name, float value, float ratio)
    {
        ElementalType = elementalType;
        Category = category;
        Value = value;
        Ratio = Mathf.Clamp01(ratio);

        if (iconImage)
        {
            iconImage.sprite = icon;
            iconImage.enabled = icon;
        }

        if (nameText)
        {
            nameText.text = name;
        }

        if (valueText)
        {
            // Damage is floored for display, as in the totals.
            valueText.text = Mathf.FloorToInt(value).ToString();
        }

        if (barImage)
        {
            barImage.fillAmount = Ratio;
            int categoryIndex = (int)category;
            if (categoryIndex >= 0 && categoryIndex < categoryColors.Length)
            {
                barImage.color = categoryColors[categoryIndex];
            }
        }

        if (elementalImage)
        {
            int elementIndex = (int)elementalType;
            Sprite sprite = elementIndex >= 0 && elementIndex < elementalSprites.Length ? elementalSprites[elementIndex] : null;
            elementalImage.sprite = sprite;
            elementalImage.enabled = sprite;
        }
    }
}
