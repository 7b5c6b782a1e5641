/*
 * A paged tutorial box with one image prefab and one text prefab per page. Left and right moves
 * step pages through UpdateScene, which swaps instances, updates an "n / total" label and plays a
 * page sound. The confirm button stays hidden until the last page has been shown. After that,
 * submit presses and releases are forwarded to it, and confirming invokes the yes callback and
 * closes.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class UI_MessageBox_MultiImageYes : UI_MessageBox
{
    public TextMeshProUGUI titleText;
    public RectTransform progressArea;
    public TextMeshProUGUI progressText;
    public RectTransform panelZone;
    public RectTransform imageZone;
    public RectTransform imageObject;
    public RectTransform textObject;
    public FMODUnity.StudioEventEmitter nextPageSound;

    int numberOfContext;
    /// <summary>
    /// -1 before the first page so the opening UpdateScene always counts as a page change.
    /// </summary>
    int currentScene = -1;
    RectTransform[] imagePrefabs;
    RectTransform[] textPrefabs;

    /// <summary>
    /// Once true it stays true until the next Open, so paging back after seeing the last page keeps
    /// the confirm button available.
    /// </summary>
    bool closeable;
    public UI_DelayedButtonClickAction confirmButton;

    event System.Action YesAction;

    private void Update()
    {
        if(PlayerInputController.Instance.uiInputModule.move.action.WasPressedThisFrame())
        {
            var value = PlayerInputController.Instance.uiInputModule.move.action.ReadValue<Vector2>();
            // Only the horizontal sign of the move matters; vertical input does not page.
            if (value.x > 0)
            {
                UpdateScene(currentScene + 1, true);
            }
            else if (value.x < 0)
            {
                UpdateScene(currentScene - 1, true);
            }
        }

        
        // SubmitControlAction 처리
        if (CanvasGroup.interactable && closeable)
        {
            if (PlayerInputController.Instance.uiInputModule.submit.action.WasPressedThisFrame())
            {
                confirmButton.OnDown();
            }
            else if(PlayerInputController.Instance.uiInputModule.submit.action.WasReleasedThisFrame())
            {
                confirmButton.OnUp();
            }
        }
    }

    public override void OnClosed()
    {
        base.OnClosed();
        YesAction = null;
    }

    public void Open(string title, RectTransform[] imagePrefabs, RectTransform[] textPrefabs, System.Action yes = null)
    {
        Open();
        
        this.imagePrefabs = imagePrefabs;
        this.textPrefabs = textPrefabs;
        // The page count comes from textPrefabs alone.
        numberOfContext = textPrefabs.Length;

        // A single page or none can be confirmed at once; more pages hide the confirm button until
        // the end.
        closeable = numberOfContext <= 1;
        confirmButton.gameObject.SetActive(closeable);

        titleText.text = KeywordDatabase.Convert(title);

        UpdateScene(0, false);
        YesAction = yes;
    }

    public void ClickYes()
    {
        YesAction?.Invoke();
        Close();
    }

    private void UpdateScene(int sceneIdx, bool playSound = false)
    {
        if (imageObject)
        {
            GameObject.Destroy(imageObject.gameObject);
            imageObject = null;
        }

        if (textObject)
        {
            GameObject.Destroy(textObject.gameObject);
            textObject = null;
        }

        if (numberOfContext > 0)
        {
            int oldScene = currentScene;
            // Paging past either end is clamped. With 3 pages on page index 2, a right move asks
            // for 3, which clamps back to 2, so no sound plays.
            currentScene = Mathf.Clamp(sceneIdx, 0, numberOfContext - 1);

            //씬이 바뀌었고 리소스가 복사되는(=load중이 아닐 때) 순간에만 사운드가 나오도록 설정
            if (playSound && oldScene != currentScene && nextPageSound)
            {
                nextPageSound.Play();
            }

            imageObject = Instantiate(imagePrefabs.SafeRandomAccess(sceneIdx), imageZone);
            textObject = Instantiate(textPrefabs.SafeRandomAccess(sceneIdx), panelZone);
        }

        if(progressText)
        {
            progressArea.SetAsLastSibling();
            if(numberOfContext > 1)
            {
                progressArea.gameObject.SetActive(true);
                // Shown one-based, e.g. "2 / 5" for currentScene 1.
                progressText.text = string.Format("{0} / {1}", currentScene + 1, numberOfContext);
            }
            else
            {
                progressArea.gameObject.SetActive(false);
            }
        }

        confirmButton.transform.SetAsLastSibling();

        // Reaching the last page unlocks confirming for the rest of this opening.
        if (currentScene >= numberOfContext - 1)
        {
            closeable = true;
            confirmButton.gameObject.SetActive(closeable);
        }
    }
}
