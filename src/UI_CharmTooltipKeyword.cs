/*
 * Builds a charm tooltip's keyword list by instantiating one element per distinct keyword name
 * under contentsParent. registeredKeywords tracks the names already added so duplicates are
 * skipped. ClearKeyword destroys every element and resets both lists, and SetSplitIndex can move
 * trailing elements under a second parent.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class UI_CharmTooltipKeyword : MonoBehaviour
{
    private RectTransform _rectTransform;
    /// <summary>
    /// Looks up the RectTransform once and caches it on first access.
    /// </summary>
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

    public VerticalLayoutGroup verticalLayoutGroup;
    public RectTransform contentsParent;
    public RectTransform subContentsParent;
    public UI_CharmTooltipKeywordElement prefab;
    public List<UI_CharmTooltipKeywordElement> instantiated = new();
    private List<string> registeredKeywords = new();
    public void ClearKeyword()
    {
        foreach(UI_CharmTooltipKeywordElement element in instantiated)
        {
            Destroy(element.gameObject);
        }
        instantiated.Clear();
        registeredKeywords.Clear();
    }

    public void AddKeyword(string name, string effect)
    {
        // Deduplication is by name only, so a later call with the same name but a different effect
        // is ignored.
        if (registeredKeywords.Contains(name))
            return;

        registeredKeywords.Add(name);
        var element = Instantiate(prefab, contentsParent);
        // The copy is activated explicitly, so an inactive prefab still produces a visible
        // element.
        element.gameObject.SetActive(true);
        element.Initialize(name, effect);
        instantiated.Add(element);
    }

    public void SetSplitIndex(int splitIndex)
    {
        // Without a second parent, every element stays under contentsParent.
        if (!subContentsParent)
            return;

        for (int i = 0; i < instantiated.Count;i++)
        {
            // Example: with five elements and splitIndex 3, elements 0–2 go under contentsParent
            // and 3–4 under subContentsParent; passing false to SetParent keeps local layout
            // values.
            RectTransform parent = i < splitIndex ? contentsParent : subContentsParent;
            if (instantiated[i].transform.parent != parent)
                instantiated[i].transform.SetParent(parent, false);
        }
    }
}
