/*
 * Lays out a title text above a body text and reports their combined size to Unity's layout
 * system. UpdateLayout sizes each Text to its preferred height, places the body one space below
 * the title, resizes this RectTransform to preferredHeight and marks it for rebuild. It runs on
 * enable, after SetText, and whenever the layout system asks for vertical input, so the box tracks
 * text changes.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class UI_TextBox : UIBehaviour, ILayoutElement
{
    [SerializeField] Text titleText;
    [SerializeField] Text contextText;

    public float contextMinHeight = 0;

    [SerializeField] float space = 1;

    public RectTransform rectTransform { get; private set; }

    public Text TitleText => titleText;
    public Text ContextText => contextText;

    #region Part of ILayoutElement, y'know (interface)


    public float minWidth => 0;
    public float minHeight => 0;


    /// <summary>
    /// Width of the wider of the two texts, or of whichever one is assigned; 0 if neither is.
    /// </summary>
    public float preferredWidth
    {
        get
        {
            if (titleText && contextText)
            {
                return Mathf.Max(titleText.preferredWidth, contextText.preferredWidth);
            }
            else if (titleText)
            {
                return titleText.preferredWidth;
            }
            else if (contextText)
            {
                return contextText.preferredWidth;
            }
            return 0;
        }
    }
    public float preferredHeight
    {
        get
        {
            if (titleText && contextText)
            {
                // Title height plus body height floored at contextMinHeight plus the gap; e.g. 20
                // + max(12, 30) + 1 = 51. The gap is added only when both texts exist.
                return titleText.preferredHeight + Mathf.Max(contextText.preferredHeight, contextMinHeight) + space;
            }
            else if (titleText)
            {
                return titleText.preferredHeight;
            }
            else if (contextText)
            {
                return Mathf.Max(contextText.preferredHeight, contextMinHeight);
            }
            return 0;
        }
    }

    /// <summary>
    /// -1 tells layout groups to ignore this element for flexible sizing.
    /// </summary>
    public float flexibleWidth => -1;
    public float flexibleHeight => -1;

    /// <summary>
    /// Priority 1 makes these values take precedence over layout elements with priority 0 on the
    /// same object.
    /// </summary>
    public int layoutPriority => 1;

    #endregion Part of ILayoutElement

    #region You can (but don't need to) change these methods

    protected override void Awake()
    {
        rectTransform = GetComponent<RectTransform>();
    }

    protected override void OnEnable()
    {
        UpdateLayout();
    }

    #endregion You can (but don't need to) change these methods

    #region These methods are Unity oddities, and I don't recommend touching them

    public void CalculateLayoutInputHorizontal()
    {
    }
    public void CalculateLayoutInputVertical()
    {
        UpdateLayout();
    }

    #endregion These methods are Unity oddities, and I don't recommend touching them


    // This could be private, I guess, but why bother?
    public void SetText(string title, string context)
    {
        titleText.text = title;
        contextText.text = context;
        UpdateLayout();
    }

    // This could also be private too
    public void UpdateLayout()
    {
        titleText.rectTransform.sizeDelta = new Vector2(titleText.rectTransform.sizeDelta.x, titleText.preferredHeight);
        // The body's top sits the title's height plus space below the top, hence the negative y.
        contextText.rectTransform.anchoredPosition = new Vector2(contextText.rectTransform.anchoredPosition.x, -titleText.rectTransform.sizeDelta.y - space);
        contextText.rectTransform.sizeDelta = new Vector2(contextText.rectTransform.sizeDelta.x, contextText.preferredHeight);

        // Uses the preferredHeight getter so the box's own height matches what it reports to
        // layout groups.
        rectTransform.sizeDelta = new Vector2(rectTransform.sizeDelta.x, preferredHeight);

        LayoutRebuilder.MarkLayoutForRebuild(rectTransform);
    }
}
