/*
 * Extends the boss HP bar with a mouse-orb slot row, a seal bar and a name glitch. SetBoss builds
 * one slot for each orb the Unit_QQBoss requires, subscribes SetMouseOrbStack to the boss's stack
 * event (OnDestroy removes it), and turns on the glitch when the boss also carries Unit_QQQBoss.
 * SetSealBarRatio slides the seal bar toward 0 and latches a sealed state at ratio 1.
 * SetMouseOrbSpawnStarted latches when the orb row appears. Update fades the orb row in only while
 * spawning has started and the bar is not sealed.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class UI_QTempleQliphothHpBar : UI_BossHPBar
{
    private Unit_QQBoss qqBoss = null;

    [Header("Qliphoth Mouse Orb")]
    public CanvasGroup mouseOrbGroupCanvasGroup;
    public RectTransform mouseOrbSlotContainer;
    public RectTransform mouseOrbSlotOriginal;
    /// <summary>
    /// Slots are kept in creation order and are filled with orbs starting from the last one.
    /// </summary>
    private List<MouseOrbSlot> mouseOrbSlotList = new List<MouseOrbSlot>();
    private bool mouseOrbSpawnStarted = false;
    /// <summary>
    /// The previous stack lets the bar detect a drop from a full stack to 0, which plays the use
    /// animation.
    /// </summary>
    private int prevMouseOrbStack = 0;

    [Header("Qliphoth Seal Bar")]
    public Image sealBarImage; public float sealBarStartX = -222f;
    public GameObject sealedActivateObject;
    public Timer sealBarRemoveTimer = new Timer(1f);
    /// <summary>
    /// Once set, the flag is never cleared, so further seal ratios are ignored and the orb row
    /// fades out.
    /// </summary>
    private bool isSealed = false;

    [Header("Qliphoth Phase 3 Name Glitch")]
    public TMPGlitchEffect nameGlitchEffect; public Color nameGlitchColor = Color.red;

    class MouseOrbSlot
    {
        public GameObject slotObject;
        public GameObject orbObject;
        public SimpleAnimator2D_UI useAnimator;
    }

    void OnDestroy()
    {
        if(qqBoss)
        {
            qqBoss.OnMouseOrbStackChanged -= SetMouseOrbStack;
        }
    }

    public override void SetBoss(UnitAvatar boss)
    {
        base.SetBoss(boss);
        qqBoss = boss.GetComponent<Unit_QQBoss>();
        if (qqBoss)
        {
            qqBoss.OnMouseOrbStackChanged += SetMouseOrbStack;

            mouseOrbSlotList.Clear();
            for (int i = 0; i < qqBoss.requiredMouseOrbStack; i++)
            {
                MouseOrbSlot _slot = new MouseOrbSlot();
                _slot.slotObject = Instantiate(mouseOrbSlotOriginal.gameObject, mouseOrbSlotContainer);
                _slot.slotObject.SetActive(true);
                // The slot template must have the orb as child 0 and an object with
                // SimpleAnimator2D_UI as child 1.
                _slot.orbObject = _slot.slotObject.transform.GetChild(0).gameObject;
                _slot.useAnimator = _slot.slotObject.transform.GetChild(1).gameObject.GetComponent<SimpleAnimator2D_UI>();
                mouseOrbSlotList.Add(_slot);
            }
        }

        if(boss.TryGetComponent<Unit_QQQBoss>(out _))
        {
            nameGlitchEffect.enabled = true;
            nameText.color = nameGlitchColor;
        }
    }

    public void SetMouseOrbStack(int stack)
    {
        if (qqBoss == null)
            return;

        // With 3 orbs required, going from a stack of 3 to 0 hides each orb and replays each
        // slot's use animation.
        if(prevMouseOrbStack == qqBoss.requiredMouseOrbStack && stack == 0)
        {
            for(int i = 0; i < prevMouseOrbStack; i++)
            {
                mouseOrbSlotList[i].orbObject.SetActive(false);
                mouseOrbSlotList[i].useAnimator.gameObject.SetActive(true);
                mouseOrbSlotList[i].useAnimator.ResetAnimation();
            }
        }
        prevMouseOrbStack = stack;

        int index = 0;
        // Walks from the last slot backwards, so with 4 slots and a stack of 1 only slot index 3
        // shows an orb.
        for (int i = mouseOrbSlotList.Count - 1; i >= 0; i--)
        {
            if (index < stack)
            {
                mouseOrbSlotList[i].orbObject.SetActive(true);
            }
            else
            {
                mouseOrbSlotList[i].orbObject.SetActive(false);
            }
            index++;
        }
    }

    public void SetSealBarRatio(float ratio)
    {
        if (isSealed)
            return;

        RectTransform rect = sealBarImage.rectTransform;
        Vector2 pos = rect.anchoredPosition;
        // Mathf.Lerp clamps the ratio, so with startX -222 a ratio of 0.5 puts the bar at -111 and
        // anything past 1 stays at 0.
        pos.x = Mathf.Lerp(sealBarStartX, 0f, ratio);
        rect.anchoredPosition = pos;

        // At a full ratio the bar snaps to 0, the sealed flag latches, the optional sealed object
        // appears and the bar image is hidden.
        if(!isSealed && ratio >= 1f)
        {
            pos.x = 0f;
            rect.anchoredPosition = pos;
            isSealed = true;

            if(sealedActivateObject)
            {
                sealedActivateObject.SetActive(true);
            }
            sealBarImage.gameObject.SetActive(false);
        }
    }

    public void SetMouseOrbSpawnStarted(bool started)
    {
        if (started)
        {
            // Only a true value is stored, so once spawning has started the flag stays set.
            mouseOrbSpawnStarted = started;
        }
    }

    protected override void Update()
    {
        base.Update();

        if (mouseOrbSpawnStarted && !isSealed)
        {
            if (mouseOrbGroupCanvasGroup.alpha < 1f)
            {
                // A rate of 5 per second takes the group from fully hidden to fully visible in 0.2
                // s; the else branch fades it out at the same rate.
                mouseOrbGroupCanvasGroup.alpha += Time.deltaTime * 5f;
                if (mouseOrbGroupCanvasGroup.alpha >= 1f)
                {
                    mouseOrbGroupCanvasGroup.alpha = 1f;
                }
            }
        }
        else
        {
            if (mouseOrbGroupCanvasGroup.alpha > 0f)
            {
                mouseOrbGroupCanvasGroup.alpha -= Time.deltaTime * 5f;
                if (mouseOrbGroupCanvasGroup.alpha <= 0f)
                {
                    mouseOrbGroupCanvasGroup.alpha = 0f;
                }
            }
        }

        // The remove timer advances only while the bar is sealed and still active. After it fires,
        // alpha drops by 1 per second and the bar is hidden at 0.
        if(isSealed && sealBarImage.gameObject.activeSelf && sealBarRemoveTimer.Update(Time.deltaTime))
        {
            Color color = sealBarImage.color;
            if(color.a > 0f)
            {
                color.a -= Time.deltaTime;
                sealBarImage.color = color;

                if(color.a <= 0f)
                {
                    sealBarImage.gameObject.SetActive(false);
                }
            }
        }
    }
}
