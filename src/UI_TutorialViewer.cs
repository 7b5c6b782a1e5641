using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Tutorial viewer embedded in the journal's lore tab (in place of the lore info): a title and
/// pages made of an image prefab and a text prefab, turned with the previous / next buttons.
/// </summary>
public class UI_TutorialViewer : MonoBehaviour
{
    public TextMeshProUGUI titleText;
    public RectTransform imageZone;
    public RectTransform textZone;
    public TextMeshProUGUI pageText;
    public Button prevButton;
    public Button nextButton;

    private RectTransform[] images = new RectTransform[0];
    private RectTransform[] texts = new RectTransform[0];
    private readonly List<GameObject> shown = new List<GameObject>();

    public int CurrentPage { get; private set; }

    private void Awake()
    {
        if (prevButton)
        {
            prevButton.onClick.AddListener(PrevPage);
        }

        if (nextButton)
        {
            nextButton.onClick.AddListener(NextPage);
        }
    }

    public void Show(string rawTitle, RectTransform[] images, RectTransform[] texts)
    {
        this.images = images ?? new RectTransform[0];
        this.texts = texts ?? new RectTransform[0];

        gameObject.SetActive(true);
        if (titleText)
        {
            titleText.text = KeywordDatabase.Convert(rawTitle ?? "", true, true, true);
        }

        ShowPage(0);
    }

    public void Hide()
    {
        ClearPage();
        gameObject.SetActive(false);
    }

    public void PrevPage()
    {
        ShowPage(CurrentPage - 1);
    }

    public void NextPage()
    {
        ShowPage(CurrentPage + 1);
    }

    private void ShowPage(int page)
    {
        ClearPage();

        // The text count sets the pages; an image is shown when there is one for the page.
        int count = Mathf.Max(texts.Length, images.Length);
        CurrentPage = count > 0 ? Mathf.Clamp(page, 0, count - 1) : 0;

        if (CurrentPage < images.Length && images[CurrentPage] && imageZone)
        {
            shown.Add(Instantiate(images[CurrentPage], imageZone).gameObject);
        }

        if (CurrentPage < texts.Length && texts[CurrentPage] && textZone)
        {
            shown.Add(Instantiate(texts[CurrentPage], textZone).gameObject);
        }

        if (pageText)
        {
            pageText.text = count > 1 ? $"{CurrentPage + 1}/{count}" : "";
        }

        if (prevButton)
        {
            prevButton.gameObject.SetActive(count > 1 && CurrentPage > 0);
        }

        if (nextButton)
        {
            nextButton.gameObject.SetActive(count > 1 && CurrentPage < count - 1);
        }
    }

    private void ClearPage()
    {
        foreach (var item in shown)
        {
            if (item)
            {
                Destroy(item);
            }
        }

        shown.Clear();
    }
}
