/*
 * Grants extra casts when the avatar's maximum MP reaches a per-level threshold, and shows a
 * watering can while that holds. While enabled, it answers the skill controller's
 * OnGetMultipleCastCount query through GetMultipleCastCount. OnUpdate re-checks the threshold
 * periodically and writes showWateringCan, a SyncVar whose hook toggles the renderers on clients.
 * Update_Client makes the charm object trail the avatar.
 */
using System;
using UnityEngine;
using Mirror;

public class Charm_MPMultipleCast : Charm_StatusInstance
{
    [Header("Watering Can")]
    [SyncVar(hook = nameof(OnShowWateringCanChanged))]
    public bool showWateringCan;

    private bool newShowWateringCan;

    public SpriteRenderer[] wateringCanRenderers = new SpriteRenderer[0];

    public Transform updateFxParent;

    public GameObject updateFxPrefab;

    public float moveSpeed = 5f;

    /// <summary>
    /// The maximum MP needed for the bonus. At level index 2 the threshold is 400: an avatar with
    /// 420 maximum MP gets multicast casts, and one with 380 gets 0.
    /// </summary>
    public int[] multipleCastMPThresholdByLevel = new int[] { 500, 450, 400, 300, 200 };
    
    /// <summary>
    /// 멀티플캐스트 버튼 한번에 발동하는 수
    /// </summary>
    public int multicast = 1;
    
    private SkillController skillController;

    public Timer showWateringCanTimer = new Timer(1f);

    public override Loc.KeywordValue[] BuildKeywords(UnitAvatar avatar, int level, int virtualLevelOffset, bool showAllLevel, bool ignoreAvatarStatus)
    {
        string thresholdText;
        if (!showAllLevel)
        {
            thresholdText = multipleCastMPThresholdByLevel.SafeRandomAccess(LevelToIdx(level)).ToString();
        }
        else
        {
            thresholdText = multipleCastMPThresholdByLevel.SafeRandomAccess(0).ToString() + "→" + multipleCastMPThresholdByLevel.SafeRandomAccess(maxLevel);
        }
        Loc.KeywordValue[] keywords = new Loc.KeywordValue[2];
        keywords[0] = new Loc.KeywordValue("THRESHOLD", thresholdText, Charm_Basic.GetPositiveColor(virtualLevelOffset));
        keywords[1] = new Loc.KeywordValue("MULTIPLECAST", multicast.ToString());
        return keywords;
    }

    protected override void OnEnabledEffect()
    {
        base.OnEnabledEffect();
        // The controller is cached so OnDisabledEffect can unsubscribe from the same instance and
        // then drop the reference.
        skillController = NetworkAvatar.GetComponent<SkillController>();
        if (skillController != null)
        {
            skillController.OnGetMultipleCastCount += GetMultipleCastCount;
        }
    }

    protected override void OnUpdate()
    {
        base.OnUpdate();
        // The check runs only when showWateringCanTimer.Update returns true, not every frame. The
        // IsEffectEnabled term keeps the can hidden whenever the effect is not enabled.
        if (showWateringCanTimer.Update(Time.deltaTime) && NetworkAvatar)
        {
            newShowWateringCan = NetworkAvatar.MaxMp >= multipleCastMPThresholdByLevel.SafeRandomAccess(CurrentLevelToIdx()) && IsEffectEnabled;
            if (newShowWateringCan != showWateringCan)
            {
                showWateringCan = newShowWateringCan;
            }
        }
    }

    protected override void OnDisabledEffect()
    {
        base.OnDisabledEffect();
        if (skillController != null)
        {
            skillController.OnGetMultipleCastCount -= new Func<int>(GetMultipleCastCount);
            skillController = null;
        }
    }

    protected override void Update_Client()
    {
        base.Update_Client();
        if ((bool)NetworkAvatar)
        {
            // Each frame covers moveSpeed times deltaTime of the remaining gap. With speed 5 and
            // 0.02 seconds per frame that is 10 percent, so the object eases in and slows as it
            // nears the avatar.
            Vector3 toAvatar = NetworkAvatar.transform.position - base.transform.position;
            base.transform.position += toAvatar * moveSpeed * Time.deltaTime;
        }
    }

    private int GetMultipleCastCount()
    {
        if (!NetworkAvatar)
        {
            return 0;
        }
        if (NetworkAvatar.MaxMp >= multipleCastMPThresholdByLevel.SafeRandomAccess(CurrentLevelToIdx()))
        {
            return multicast;
        }
        return 0;
    }

    /// <summary>
    /// Mirror calls this hook when the synced value changes. A set updateFxPrefab spawns at
    /// updateFxParent on every toggle, whether the can is being shown or hidden.
    /// </summary>
    void OnShowWateringCanChanged(bool oldValue, bool newValue)
    {
        if (wateringCanRenderers != null)
        {
            if ((bool)updateFxPrefab)
            {
                SpriteFx.Pool.Spawn(updateFxPrefab, updateFxParent.position);
            }

            foreach (SpriteRenderer sr in wateringCanRenderers)
            {
                sr.enabled = newValue;
            }
        }
    }
}
