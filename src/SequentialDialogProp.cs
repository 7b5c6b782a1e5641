using UnityEngine;
using System;
using System.Collections.Generic;
using Mirror;
using WaitUntil = UnityEngine.WaitUntil;
using Color = UnityEngine.Color;
using UnityEngine.Tilemaps;
using UnityEngine.Events;
using UnityEngine.Rendering.Universal;
using FMODUnity;
using FMOD.Studio;
using Task = System.Threading.Tasks.Task;
using Debug = UnityEngine.Debug;
using UnityStatus = UnityEngine.Networking.UnityWebRequest.Result;
using TextMeshProUGUI = TMPro.TextMeshProUGUI;
using Random = UnityEngine.Random;

// 순차 로어 열람형 비석.
// - loreEntities 배열을 순서대로 검사해, 아직 본 적 없는 '첫 번째' 로어를 보여줍니다.
//   (각 로어에 고유한 key가 있어야 "본 적 있음" 판정이 가능합니다.)
// - 모든 로어를 다 봤다면 배열의 '마지막' 로어를 계속 보여줍니다.
// - 상단 카드(로어 패널)는 부모 DialogProp의 로직을 그대로 사용합니다.
// - useReadChoice가 켜져 있으면 상호작용 시 [N] 읽기 / [Esc] 그만두기 선택지를 먼저 띄웁니다. (오벨리스크와 동일)
public class SequentialDialogProp : DialogProp
{
    [Header("Sequential Lore Entities")]
    [Message("세이브 기준 아직 안 본 첫 번째 로어를 보여줍니다. 각 로어에 고유 key가 있어야 순차 진행됩니다. (상단 단일 loreEntity 필드는 사용되지 않음)")]
    public LoreEntity[] loreEntities;

    [Header("Read Choice")]
    [Message("켜면 상호작용 시 오벨리스크처럼 읽을지 그만둘지 선택지를 먼저 띄웁니다.")]
    public bool useReadChoice = false;
    public LocalizedString choiceReadName = new LocalizedString("Talk_Obelisk_Choice0");
    public LocalizedString choiceQuitName = new LocalizedString("Talk_Obelisk_Choice1");

    private bool choiceOpened;
    private LoreEntity resolvedLore;
    private bool resolved;
    /// <summary>
    /// The pick is cached on the first read after SaveManager exists, so the shown lore stays fixed
    /// for this prop's lifetime even after it is marked viewed.
    /// </summary>
    protected override LoreEntity ActiveLore
    {
        get
        {
            if (resolved) return resolvedLore;
            // SaveManager가 아직 없으면(초기화 전) 첫 유효 로어를 보여주되, 해소 자체는 보류해
            // 이후(정상 상태)에 올바른 "다음 로어"가 캐싱되도록 합니다.
            if (SaveManager.Current == null) return FirstValidLore();
            resolvedLore = ResolveCurrentLore();
            resolved = true;
            return resolvedLore;
        }
    }

    private LoreEntity ResolveCurrentLore()
    {
        // 부모(DialogProp)가 보여줄 로어.
        // ① 배열 순서대로 본 적 없는 첫 로어를 반환.
        // ② 전부 봤으면 배열의 마지막 로어. 배열이 비었으면 null.
        if (loreEntities == null) return null;

        LoreEntity last = null;
        foreach (LoreEntity entity in loreEntities)
        {
            // Null slots are skipped, so they neither block progress nor become the fallback last
            // entry.
            if (entity == null) continue;
            last = entity;
            if (!entity.IsViewed())
            {
                return entity;
            }
        }
        return last;
    }

    protected override void HandleInteraction(GameObject actor)
    {
        if (!useReadChoice)
        {
            // 선택지 사용 안 하면 부모의 기본 흐름(버블이 떠 있으면 버블을, 아니면 로어를)
            base.HandleInteraction(actor);
            return;
        }

        // 이미 떠 있는(또는 방금 연) 선택지가 있으면 중복 생성하지 않음
        if (choiceOpened) return;

        // 부모와 동일: 버블이 이미 활성화되어 있으면 선택지 대신 부모에게 처리 위임(버블 페이지 전환)
        if (IsSpeechBubbleActive)
        {
            base.HandleInteraction(actor);
            return;
        }

        // The battle check only applies on the choice path; without useReadChoice the base class
        // handles it.
        if (actor.TryGetComponent(out UnitAvatar actorUnit) &&
            actorUnit.isInBattle > 0)
        {
            UIManager.Instance.GetElement<UI_SystemMessage>().
                Open(cannotOpenInBattleStateString.ToString(), 3f);
            return;
        }

        OpenReadChoice(actor);
    }

    private void OpenReadChoice(GameObject actor)
    {
        choiceOpened = true;
        UI_ConversationChoicePanel panel = UIManager.Instance.GetElement<UI_ConversationChoicePanel>();

        List<ConversationChoice> choices = new List<ConversationChoice>()
        {
            new ConversationChoice(choiceReadName, true),
            new ConversationChoice(choiceQuitName, true),
        };

        // The callback may run after this prop or the actor is destroyed, hence the Unity null
        // checks before reading.
        panel.SetChoices(choices, (int idx) =>
        {
            choiceOpened = false;
            // 읽기(0)를 골랐고, 그 사이 비석/행위자(파괴·비활성)가 사라지지 않았을 때만 로어 열람
            if (idx == 0 && this && isActiveAndEnabled && actor)
            {
                base.HandleInteraction(actor);
            }
        }, true);

        panel.Open();
        // The panel is placed at the actor's world position, so it follows whoever interacted
        // rather than the stone.
        panel.transform.position = actor.transform.position;
    }

    // 패널이 떠 있는 사이 비석이 사라지면(다른 씬 이동 등) 선택지도 함께 정리 → 월드 선택지 고착 방지
    private void OnDisable()
    {
        CloseReadChoiceIfOpen();
    }

    private void CloseReadChoiceIfOpen()
    {
        if (!choiceOpened) return;
        choiceOpened = false;
        if (UIManager.Instance == null) return;
        UI_ConversationChoicePanel panel = UIManager.Instance.GetElement<UI_ConversationChoicePanel>();
        if (panel && panel.IsOpened) panel.Close();
    }

    protected override void Update()
    {
        base.Update();
        // 선택지가 떠 있으면 월드의 "발견/가이드" 표시를 숨김
        if (choiceOpened)
        {
            // The guide is only forced hidden while the choice is open; resetting it is left to
            // the base Update.
            interactable.hideGuide = true;
        }
    }

    /// <summary>배열에서 처음으로 찾은 0번 대체용 첫 로어(없으면 null).</summary>
    private LoreEntity FirstValidLore()
    {
        if (loreEntities == null) return null;
        foreach (LoreEntity entity in loreEntities)
        {
            if (entity != null) return entity;
        }
        return null;
    }
}
