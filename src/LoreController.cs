/*
 * Marks lore entries as viewed for the owning player and shows a lore update indicator. Entries
 * arrive through ActivateLore, called by world triggers, and through two client-side events from
 * PlayerLocalDataStorage: a main-quest progress number that unlocks fixed chapter entries, some
 * gated on switches, saved boss-clear counts or a custom stat, and an update that scans cleared
 * quest nodes for their lore. Any newly viewed entry sets LoreUpdated, and LateUpdate opens the
 * indicator and clears the flag when the timer reports ready. Event subscriptions made in Awake
 * are removed in OnDestroy.
 */
using System;
using Mirror;
using UnityEngine;
using Random = UnityEngine.Random;

public class LoreController : MonoBehaviour
{
    /// <summary>
    /// Advanced with unscaled time, so a paused time scale does not hold it back; the indicator
    /// opens only on frames where its Update returns true.
    /// </summary>
    public Timer loreUpdateVeryFirstDelayTimer = new Timer(2f);
    
    [Message("메인 퀘스트가 진행되면서 자동으로 기록되는 로어 데이터들 + 이미 진행중인 플레이어들이 놓친 챕터 로어들도")]
    [Header("Prologue Lore Data")] 
    public LoreEntity[] prologueClearLore;
    
    [Header("Chapter 1 Lore Data")]
    public LoreEntity chapter1RylieTalkLore;
    public LoreEntity chapter1AskardBattleLore;
    public LoreEntity[] chapter1ClearLore;
    public LoreEntity[] chapter1CompleteLore;

    [Header("Chapter 2 Lore Data")]
    public LoreEntity chapter2AskardBattleLore;
    public LoreEntity chapter2ClearLore;
    public LoreEntity chapter2CompleteLore;

    [Header("Chapter 3 Lore Data")]
    public LoreEntity chapter3AskardBattleLore;
    public LoreEntity chapter3EnterCrackLore;
    public LoreEntity chapter3MeetHero_1_Lore;
    public LoreEntity chapter3MeetHero_2_Lore;
    public LoreEntity chapter3MeetHero_3_Lore;
    public LoreEntity chapter3CompleteLore;
    
    /// <summary>
    /// Set by any path that views a new entry and cleared when the indicator opens, so several
    /// unlocks in a row show one indicator.
    /// </summary>
    private bool LoreUpdated = false;

    public PlayerAvatar Avatar { get; private set; }
    private PlayerLocalDataStorage localDataStorage;
    private void Awake()
    {
        Avatar = GetComponent<PlayerAvatar>();
        localDataStorage = Avatar.GetComponent<PlayerLocalDataStorage>();
        // Subscribes only when the storage component exists; OnDestroy repeats the null check
        // before removing the handlers.
        if (localDataStorage != null)
        {
            localDataStorage.OnMainQuestProgressChangedClientside += OnMainQuestProgressChanged;
            localDataStorage.OnMainQuestProgressUpdatedAfterC4Clientside += OnMainQuestProgressUpdatedAfterC4;
        }
    }

    private void OnDestroy()
    {
        if (localDataStorage != null)
        {
            localDataStorage.OnMainQuestProgressChangedClientside -= OnMainQuestProgressChanged;
            localDataStorage.OnMainQuestProgressUpdatedAfterC4Clientside -= OnMainQuestProgressUpdatedAfterC4;
        }
    }

    

    private void LateUpdate()
    {
        if (loreUpdateVeryFirstDelayTimer.Update(Time.unscaledDeltaTime))
        {
            if (LoreUpdated)
            {
                LoreUpdated = false;
                UIManager.Instance.GetElement<UI_LoreUpdateIndicator>().Open();
            }
        }
    }

    
    
    
    public void ActivateLore(LoreEntity loreEntity)
    {
        // Only the locally owned avatar records lore, and a null entry is ignored.
        if (!Avatar.isOwned) return;
        if (loreEntity == null) return;

        if (loreEntity.MarkAsViewed())
        {
            LoreUpdated = true;
            // Saves right away only when isInDungeon is 0; otherwise the viewed state waits for a
            // later save.
            if (Avatar.isInDungeon == 0)
            {
                SaveManager.Save(true);
            }
        }
    }
    
    
    /// <summary>
    /// The thresholds add up: progress 3 applies the blocks for 1, 2 and 3, so a player who missed
    /// earlier chapter lore catches up in one call. No block starts at 7 or 9, so 7 adds nothing
    /// over 6.
    /// </summary>
    private void OnMainQuestProgressChanged(int progress)
    {
        if (!Avatar.isOwned) return;

        bool changed = false;
        if (progress >= 1)
        {
            foreach (var lore in prologueClearLore)
            {
                if (!lore.IsViewed())
                {
                    // Here changed is set after calling MarkAsViewed without using its return
                    // value, unlike ActivateLore, and this path does not save.
                    lore.MarkAsViewed();
                    changed = true;
                }
            }
            
            // Chapter 1 Rylie lore also needs the destiny switch, and Askard battle lore a saved
            // clear count above 0.
            if (SwitchManager.GetDestinySwitch("MainDungeonPortal", false))
            {
                if (!chapter1RylieTalkLore.IsViewed())
                {
                    chapter1RylieTalkLore.MarkAsViewed();
                    changed = true;
                }
            }

            if (SaveManager.Current.GetInt("BossCleared_Boss_Askard", 0) > 0)
            {
                if (!chapter1AskardBattleLore.IsViewed())
                {
                    chapter1AskardBattleLore.MarkAsViewed();
                    changed = true;
                }
            }
        }

        if (progress >= 2)
        {
            foreach (var lore in chapter1ClearLore)
            {
                if (!lore.IsViewed())
                {
                    lore.MarkAsViewed();
                    changed = true;
                }
            }
        }

        if (progress >= 3)
        {
            foreach (var lore in chapter1CompleteLore)
            {
                if (!lore.IsViewed())
                {
                    lore.MarkAsViewed();
                    changed = true;
                }
            }
            
            if (SaveManager.Current.GetInt("BossCleared_Boss_Askard_Chapter2", 0) > 0)
            {
                if (!chapter2AskardBattleLore.IsViewed())
                {
                    chapter2AskardBattleLore.MarkAsViewed();
                    changed = true;
                }
            }
        }

        if (progress >= 4)
        {
            if (!chapter2ClearLore.IsViewed())
            {
                chapter2ClearLore.MarkAsViewed();
                changed = true;
            }
        }

        if (progress >= 5)
        {
            // Chapter 2 complete lore needs the "HARDMODEUNLOCK" custom stat above 0 as well as
            // progress 5.
            if (Avatar.GetCustomStatUnsafe("HARDMODEUNLOCK") > 0)
            {
                if (!chapter2CompleteLore.IsViewed())
                {
                    chapter2CompleteLore.MarkAsViewed();
                    changed = true;
                }
            }

            if (SaveManager.Current.GetInt("BossCleared_Boss_Askard_Chapter3", 0) > 0)
            {
                if (!chapter3AskardBattleLore.IsViewed())
                {
                    chapter3AskardBattleLore.MarkAsViewed();
                    changed = true;
                }
            }

            // The crack lore needs "Chapter3ClearCount" of at least 1.
            if (SaveManager.Current.GetInt("Chapter3ClearCount", 0) >= 1)
            {
                if (!chapter3EnterCrackLore.IsViewed())
                {
                    chapter3EnterCrackLore.MarkAsViewed();
                    changed = true;
                }
            }
        }

        if (progress >= 6)
        {
            if (!chapter3MeetHero_1_Lore.IsViewed())
            {
                chapter3MeetHero_1_Lore.MarkAsViewed();
                changed = true;
            }
        }

        if (progress >= 8)
        {
            if (!chapter3MeetHero_2_Lore.IsViewed())
            {
                chapter3MeetHero_2_Lore.MarkAsViewed();
                changed = true;
            }
        }

        if (progress >= 10)
        {
            if (!chapter3MeetHero_3_Lore.IsViewed())
            {
                chapter3MeetHero_3_Lore.MarkAsViewed();
                changed = true;
            }
        }

        if (progress >= 11)
        {
            if (!chapter3CompleteLore.IsViewed())
            {
                chapter3CompleteLore.MarkAsViewed();
                changed = true;
            }
        }
        
        if (changed) LoreUpdated = true;
    }

    private void OnMainQuestProgressUpdatedAfterC4()
    {
        bool changed = false;
        // Every main quest node is checked; for each one cleared in the current save, its clear
        // lore counts as new only when MarkAsViewed returns true.
        var nodes = QuestDatabase.GetAllMainQuestNodes();
        foreach (var node in nodes)
        {
            if (QuestDatabase.IsMainQuestCleared(SaveManager.Current, node))
            {
                foreach (var entity in node.clearLoreEntities)
                {
                    if (!entity.IsViewed())
                    {
                        if (entity.MarkAsViewed())
                        {
                            changed = true;
                        }
                    }
                }
            }
        }
        if (changed) LoreUpdated = true;
    }
}
