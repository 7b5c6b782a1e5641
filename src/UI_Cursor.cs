/*
 * Draws a UI cursor that follows the mouse, with two images (normal and battle) and a click
 * animation. It also sets the OS cursor's confinement and visibility from command-line switches.
 * Start reads the switches and builds the animator's state transitions. LateUpdate moves the rect
 * to the mouse's viewport position and fires the click trigger. Current exposes the most recently
 * awakened instance for other code.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

public class UI_Cursor : MonoBehaviour
{
    public static UI_Cursor Current { get; private set; }

    /// <summary>
    /// Normal is the plain image (a panel has control); Golden is the battle image used in play.
    /// </summary>
    public enum ECursorType
    {
        Normal = 0,
        Golden = 1,
    }

    private Camera targetCamera;
    /// <summary>
    /// Set by Click and read by the two transitions into ACTION.
    /// </summary>
    private Trigger actionTrigger = new Trigger();
    /// <summary>
    /// Starts at -1 so that the first SetCursorType call, with 0 or 1, always applies its images.
    /// </summary>
    private int cursorType = -1;

    public CanvasGroup group;
    public Image image;
    public Image battleImage;

    bool confinedCursor = true;
    bool showCursor = false;


    public Animator2D_Basic animator; 

    [HideInInspector]
    public RectTransform rectTransform;

    void Awake()
    {
        Current = this;

        rectTransform = transform as RectTransform;
    }

    void Start()
    {
        try
        {
            string[] commandLineArgs = System.Environment.GetCommandLineArgs();

            if (commandLineArgs != null)
            {
                foreach (string arg in commandLineArgs)
                {
                    // "-no_confined_cursor" matches in any letter case and leaves the OS cursor
                    // unconfined.
                    if (arg.ToLower() == "-no_confined_cursor")
                    {
                        confinedCursor = false;
                    }

                    // "-show_cursor=true" splits into two parts. bool.TryParse accepts
                    // "true"/"false" in any case. An unparsable value or an argument with more
                    // than one '=' leaves showCursor unchanged.
                    string[] argValue = arg.Split('=');
                    if (argValue.Length == 2 && argValue[0].ToLower() == "-show_cursor")
                    {
                        if (bool.TryParse(argValue[1], out bool showCursor))
                        {
                            this.showCursor = showCursor;
                        }
                    }
                }
            }
        }
        catch (Exception e)
        {
            Debug.LogError("UICursor: Failed to get command line args: " + e.Message);
        }
       

        if (confinedCursor)
        {
            Cursor.lockState = CursorLockMode.Confined;
        }
        else
        {
            Cursor.lockState = CursorLockMode.None;
        }

        // 콘솔 명령어 또는 스크립트에서 변경할 때까지 처음엔 계속 숨김으로 둔다 
        Cursor.visible = showCursor;

       
      
        List<FSMTransitionMetadata> animatorTransitions = new List<FSMTransitionMetadata>() {
                    // 파티클 재생이 완료되면 IDLE 상태로 복귀
                    new FSMTransitionMetadata("ACTION", "IDLE", new FSMTransitionCriteria(() => { return true; }), true),
                    // 다시 클릭해서 ACTION이 나오게되면 애니메이션이 끝날때까지 IDLE로 못돌아가는 버그때문에 ACTION -> 스스로로의 Transition을 만듦                    
                    new FSMTransitionMetadata("ACTION", "ACTION", new FSMTransitionCriteria(() => { return actionTrigger.IsTriggered(); }), false),
                    new FSMTransitionMetadata("IDLE", "ACTION", new FSMTransitionCriteria(() => { return actionTrigger.IsTriggered(); }), false)
                    
                   
                };

        animator.SetTransition(animatorTransitions);
    }

    void LateUpdate()
    {
        // Camera.main is fetched lazily and again whenever it becomes null. Without a camera the
        // cursor does not move that frame.
        if (!targetCamera)
        {
            targetCamera = Camera.main;
        }

        if (!targetCamera)
        {
            return;
        }

        Vector2 mousePosition = Mouse.current.position.ReadValue();

        Vector3 viewportPosition = targetCamera.ScreenToViewportPoint(mousePosition);

        // Collapsing both anchors to the mouse's viewport point and zeroing anchoredPosition puts
        // the pivot at that fraction of the parent rect. For example, (0.5, 0.5) is the parent's
        // centre.
        rectTransform.anchorMin = viewportPosition;
        rectTransform.anchorMax = viewportPosition;

        rectTransform.anchoredPosition = Vector2.zero;

        if (Mouse.current.leftButton.wasReleasedThisFrame)
        {
            Click();
        }
       
    }

    private void OnApplicationFocus(bool focus)
    {
        // Losing focus releases the confinement and shows the OS cursor, so it stays usable
        // outside the game. Regaining focus restores the settings from Start.
        if(focus && confinedCursor)
        {
            Cursor.lockState = CursorLockMode.Confined;
        }
        else
        {
            Cursor.lockState = CursorLockMode.None;
        }

        if(focus)
        {
            Cursor.visible = showCursor;
        }
        else
        {
            Cursor.visible = true;
        }
    }

    public void ShowCursor()
    {
        // Only changes the CanvasGroup alpha; the rect keeps tracking the mouse while hidden.
        group.alpha = 1;
    }


    public void HideCursor()
    {
        group.alpha = 0;
    }

    public void SetCursorType(ECursorType type)
    {
        SetCursorType((int)type);
    }

    /// <summary>
    /// Values other than 0 and 1 change no image but are still stored as the current type.
    /// </summary>
    public void SetCursorType(int type)
    {
        if (image == null || battleImage == null)
        {
            return;
        }

        if (cursorType == type)
        {
            return;
        }

        if (type == 0)
        {
            image.enabled = true;
            battleImage.enabled = false;
        }
        else if (type == 1)
        {
            battleImage.enabled = true;
            image.enabled = false;
        }

        cursorType = type;
    }

    public void Click()
    {
        // The click animation plays only while the normal image is enabled, not with the battle
        // image.
        if (image.enabled)
        {
            actionTrigger.SetValue(true);
        }
    }
}
