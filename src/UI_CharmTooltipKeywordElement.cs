/*
 * Shows one keyword row: the name runs through KeywordDatabase.Convert with fixed flags, and the
 * effect text is shown as given.
 */
using TMPro;
using UnityEngine;

public class UI_CharmTooltipKeywordElement : MonoBehaviour
{
    public TextMeshProUGUI keywordNameText;
    public TextMeshProUGUI keywordEffectText;
    public void Initialize(string name, string effect)
    {
        keywordNameText.text = KeywordDatabase.Convert(name, false, false, true);
        keywordEffectText.text = effect;
    }
}
