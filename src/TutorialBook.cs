/*
 * Shows the tutorial whose ID matches targetTutorialID when the local camera observer interacts
 * with the book. Tutorials are indexed by ID in Awake, where a later duplicate ID replaces an
 * earlier one. An unknown ID opens nothing. Only targetTutorialID is saved and loaded as XML.
 */
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using UnityEngine;

public class TutorialBook : MonoBehaviour, IXml
{
    [Serializable]
    public class TutorialInfo
    {
        public string tutorialID = "UPPER";
        public LocalizedString title = new("");
        public RectTransform[] images = new RectTransform[0];
        public RectTransform[] texts = new RectTransform[0];
    }

    public TutorialInfo[] tutorialInfos = new TutorialInfo[0];

    public Interactable interactable;

    private Dictionary<string, TutorialInfo> cachedTutorialInfos = new();
    public string targetTutorialID = "";

    void Awake()
    {
        interactable.OnInteraction += HandleInteraction;
        foreach(var tutorialInfo in tutorialInfos)
        {
            cachedTutorialInfos[tutorialInfo.tutorialID] = tutorialInfo;
        }
    }

    private void OnDestroy()
    {
        interactable.OnInteraction -= HandleInteraction;
    }

    private void HandleInteraction(GameObject actor)
    {
        // Interactions from any actor other than the camera observer are ignored.
        if (actor == GameCamera.Instance.Observer.gameObject)
        {
            if (cachedTutorialInfos.TryGetValue(targetTutorialID, out var value))
            {
                UIManager.Instance.GetElement<UI_MessageBox_MultiImageYes>().Open(value.title.ToString(), value.images, value.texts, null);
            }
        }
    }

    public XElement Export()
    {
        var book = new XElement("tutorialBook");

        var targetTutorialID = new XElement("targetTutorialID", this.targetTutorialID);
        book.Add(targetTutorialID);

        return book;
    }

    /// <summary>
    /// Reads targetTutorialID from a tutorialBook child of the given element. The ID set here is
    /// looked up at the next interaction.
    /// </summary>
    public void Import(XElement element)
    {
        var book = element.Element("tutorialBook");
        XElement targetTutorialID = book.Element("targetTutorialID");
        this.targetTutorialID = targetTutorialID.Value;
    }
}
