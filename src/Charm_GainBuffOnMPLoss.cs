/*
 * Counts the MP the owner spends in battle, and each time the total reaches requiredMP it resets
 * the count, flashes the HUD entry and applies buffPrefab amplified by buffAmplify. The count
 * returns to zero whenever the owner is out of battle (checked every update) and on disconnect.
 * The HUD shows the progress as "count/required".
 */
using UnityEngine;

public class Charm_GainBuffOnMPLoss : Charm_Basic
{
    public int requiredMP = 20;
    public float buffAmplify = 2f;
    [Space(5f)]
    public CharacterBuff buffPrefab;

    private int lossMpCounter = 0;


    protected override void OnUpdate()
    {
        base.OnUpdate();
        if (!NetworkAvatar.IsInBattle)
        {
            lossMpCounter = 0;
        }
    }

    public override Loc.KeywordValue[] BuildKeywords(UnitAvatar avatar, int level, int virtualLevelOffset, bool showAllLevel, bool ignoreAvatarStatus)
    {
        return new[]
        {
            new Loc.KeywordValue("MP", requiredMP.ToString()),
            new Loc.KeywordValue("BUFF", buffAmplify.ToString()),
            new Loc.KeywordValue("TIME", buffPrefab.defaultDuration.ToString()),
            new Loc.KeywordValue("STACK", buffPrefab.MaxStackCount.ToString())
        };
    }

    protected override void OnDisconnected()
    {
        base.OnDisconnected();
        lossMpCounter = 0;
    }

    protected override void OnEnabledEffect()
    {
        base.OnEnabledEffect();
        NetworkAvatar.OnMpUsedServerside += OnMpUsed;
        
        // This shows the current progress as soon as the effect turns on, since OnMpUsed refreshes
        // the HUD only when MP is spent.
        NetworkAvatar.SetEffectHUDValue(GetCharmHUDID(), $"{lossMpCounter}/{requiredMP}");
    }
    protected override void OnDisabledEffect()
    {
        base.OnDisabledEffect();
        NetworkAvatar.OnMpUsedServerside -= OnMpUsed;
    }

    private void OnMpUsed(int used)
    {
        if (NetworkAvatar.IsDead)
            return;
        if (!NetworkAvatar.IsInBattle)
            return;
        
        // Zero or negative amounts add nothing, but the threshold check and the HUD refresh below
        // still run.
        if (used > 0)
        {
            lossMpCounter += used;
        }

        if (lossMpCounter >= requiredMP)
        {
            // Any overshoot is dropped: spending 15 and then 8 with 20 required reaches 23, resets
            // to 0 and grants one buff.
            lossMpCounter = 0;
            NetworkAvatar.SetEffectHUDFlash(GetCharmHUDID());

            //Apply Buff
            if (buffPrefab)
            {
                NetworkAvatar.ApplyBuff(buffPrefab, buffAmplify);
            }
        }
        
        NetworkAvatar.SetEffectHUDValue(GetCharmHUDID(), $"{lossMpCounter}/{requiredMP}");
    }
    
    public override bool Weaved() => true;
}
