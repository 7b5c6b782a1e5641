/*
 * Renders one item category as a name with combo progress, a default-effect line and a list of
 * combo tiers, and keeps the effect text pulsing in a tint. Initialize takes the effect component
 * either from a supplied live instance or from the category's prefab, and builds the tier list
 * from that component's effect data. It can also collect every link ID found in both texts into a
 * set the caller owns. After that, Update runs every frame and overwrites the colour of the effect
 * text and the arrow icon.
 */
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using TMPro;
using UnityEngine.UI;

/// <summary>
/// 특정 아이템의 카테고리 하나를 표시하는 UI 요소.
/// 카테고리 이름, 발동 중인 콤보 효과(현재 콤보 횟수 기준으로 음영 처리),
/// 기본 효과, 다음 콤보 단계에서 증가할 내용(화살표로 표시)을 갱신합니다.
/// </summary>
public class UI_ItemCategoryElement : MonoBehaviour
{
    public TextMeshProUGUI nameText;
    public TextMeshProUGUI effectText;
    public TextMeshProUGUI defaultEffectText;

    /// <summary> 다음 콤보 단계에서 증가할 효과가 있을 때 표시되는 화살표 아이콘 </summary>
    public Image nextEffectIcon;

    /// <summary> 다음 콤보 단계 표시 아이콘의 색상 </summary>
    public Color additionColor = Color.yellow;

    float _alpha = 1f;

    /// <summary>
    /// The pulse factor swings between 0.5 and 1.0 with a period of about 1.57 seconds (2π / 4): at
    /// sin = −1 it is 0.5 and at sin = 1 it is 1.0. Only RGB is scaled, so the text dims toward
    /// black instead of fading out.
    /// </summary>
    void Update() {
        // 부드러운 점멸(알파) 효과
        _alpha = (Mathf.Sin(Time.time * 4f) + 1f) * 0.25f + 0.5f;
        effectText.color = new Color(additionColor.r * _alpha, additionColor.g * _alpha, additionColor.b * _alpha, 1f);
        nextEffectIcon.color = new Color(additionColor.r * _alpha, additionColor.g * _alpha, additionColor.b * _alpha, 1f);
    }

    /// <summary>
    /// 아이템 카테고리 UI를 초기화.
    /// <para>comboEffectInstance 가 제공되면 해당 인스턴스를,
    /// 아니면 DB의 카테고리 프리팹에 붙은 효과 컴포넌트를 사용합니다.</para>
    /// </summary>
    public void Initialize(string category, UnitAvatar avatar, ComboEffectBase comboEffectInstance, int currentComboCount, bool expectAddition, HashSet<string> containedDetailKeywords) {
        ItemCategoryEntity c = ItemDatabase.FindItemCategory(category);

        bool haveToDoComboAnimationTemp = false;

        StringBuilder sb = new StringBuilder();
        char index = '-';

        int maxRequiredCount = 0;

        // Both branches build the same output and differ only in where the ComboEffectBase comes
        // from: the supplied instance, or the component on the category's comboEffectPrefab.
        if (comboEffectInstance != null)
        {
            var comboEffect = comboEffectInstance;
            var effects = comboEffect.BuildEffectData(avatar, false, false);
            defaultEffectText.text = comboEffect.GetDefaultEffectString();

            // Each key is the combo count that unlocks a tier. Tiers at or below currentComboCount
            // are white and higher ones are grey; for example, keys 2 and 4 with a current count
            // of 3 give a white (2) line and a grey (4) line, and the name then shows (3 / 4).
            foreach (KeyValuePair<int, List<string>> kvp in effects)
            {
                string effect = string.Join(", ", kvp.Value).TrimEnd();
                if (kvp.Key <= currentComboCount)
                    sb.AppendLine($"<color=white>({kvp.Key}) {effect}</color>");
                else
                    sb.AppendLine($"<color=grey>({kvp.Key}) {effect}</color>");

                maxRequiredCount = Mathf.Max(maxRequiredCount, kvp.Key);
            }
        }
        else
        {
            var comboEffect = c.comboEffectPrefab.GetComponent<ComboEffectBase>();
            var effects = comboEffect.BuildEffectData(avatar, false, false);
            defaultEffectText.text = comboEffect.GetDefaultEffectString();

            foreach (KeyValuePair<int, List<string>> kvp in effects)
            {
                string effect = string.Join(", ", kvp.Value).TrimEnd();
                if (kvp.Key <= currentComboCount)
                    sb.AppendLine($"<color=white>({kvp.Key}) {effect}</color>");
                else
                    sb.AppendLine($"<color=grey>({kvp.Key}) {effect}</color>");

                maxRequiredCount = Mathf.Max(maxRequiredCount, kvp.Key);
            }
        }

        // maxRequiredCount stays 0 when the effect data is empty, which gives a header such as (0
        // / 0).
        nameText.text = c.categoryName.ToString() + $" ({currentComboCount} / {maxRequiredCount})";
        effectText.text = sb.ToString().Trim();
        effectText.ForceMeshUpdate();

        if (haveToDoComboAnimationTemp == false)
            nextEffectIcon.gameObject.SetActive(false);
        else
        {
            nextEffectIcon.gameObject.SetActive(true);

            var textInfo = effectText.textInfo;
            foreach (TMP_LineInfo line in textInfo.lineInfo)
            {
                if (line.firstCharacterIndex < textInfo.characterInfo.Length &&
                    textInfo.characterInfo[line.firstCharacterIndex + 1].character == index)
                {
                    float yPosLocal = line.baseline + line.lineHeight * 0.33f;
                    nextEffectIcon.rectTransform.anchoredPosition = new Vector2(1, effectText.rectTransform.anchoredPosition.y + yPosLocal);
                    break;
                }
             }
        }

        // When a set is passed, both texts are re-meshed so that textInfo holds current link data,
        // and every link ID is added. The HashSet drops duplicates across both texts and across
        // calls, and null skips the collection entirely.
        if (containedDetailKeywords != null)
        {
            defaultEffectText.ForceMeshUpdate();
            effectText.ForceMeshUpdate();

            for (int i = 0; i < defaultEffectText.textInfo.linkCount; ++i)
            {
                var linkInfo = defaultEffectText.textInfo.linkInfo[i];
                containedDetailKeywords.Add(linkInfo.GetLinkID());
            }

            for (int i = 0; i < effectText.textInfo.linkCount; ++i)
            {
                var linkInfo = effectText.textInfo.linkInfo[i];
                containedDetailKeywords.Add(linkInfo.GetLinkID());
            }
        }
    }
}
