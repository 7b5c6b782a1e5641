/*
 * Counters each successful guard with a delayed attack. OnEnabledEffect hooks the avatar's guard
 * event and every sub-shield's guard event, including shields added later through OnAddSubShield,
 * and OnDisabledEffect undoes all of these hooks. Each guard handler works out damage, height and
 * a start and aim point, then queues them as a GuardCounterData. OnUpdate ticks each queued
 * entry's own timer and, once it reports done, fires guardCounterFireData.CreateAttack with the
 * stored values and drops the entry.
 */
using UnityEngine;
using System.Collections.Generic;

//방어태세 진입시 자동으로 반격기 발동
public class Charm_GuardCounter: Charm_Basic, IAttackableCharm
{

    [Header("Guard Counter")]
    public string damageId = "Charm_GuardCounter";
    public NewWeaponFireData guardCounterFireData;
    public float[] damageRatioByLevel = new float[] { };

    /// <summary>
    /// Shows the ratio as a percent, so 0.5 becomes "50". With showAllLevel it shows the first
    /// entry and the maxLevel entry joined by an arrow.
    /// </summary>
    public override Loc.KeywordValue[] BuildKeywords(UnitAvatar avatar, int level, int virtualLevelOffset, bool showAllLevel, bool ignoreAvatarStatus)
    {
        string valueFormat;
        if (!showAllLevel)
           valueFormat = (damageRatioByLevel.SafeRandomAccess(LevelToIdx(level))*100).ToString();
        else
            valueFormat = (damageRatioByLevel.SafeRandomAccess(0) * 100).ToString() +"→" + (damageRatioByLevel.SafeRandomAccess(maxLevel) * 100).ToString(); 

        return new Loc.KeywordValue[] 
        { 
                new Loc.KeywordValue("DAMAGERATIO", valueFormat,GetPositiveColor(virtualLevelOffset)),
        };
    }

    /// <summary>
    /// One pending counter-attack, captured at guard time so later movement of the avatar does not
    /// change where it fires.
    /// </summary>
    class GuardCounterData
    {
        public float damage;
        public float height;
        public Vector2 startPosition;
        public Vector2 aimedPosition;

        /// <summary>
        /// Each entry has its own 0.025 s delay, so several guards in a row fire in the same order
        /// they were queued.
        /// </summary>
        public Timer delay = new Timer(0.025f);
    }

    /// <summary>
    /// Guard handlers fill this list and OnUpdate drains it.
    /// </summary>
    List<GuardCounterData> guardCounterDataList = new List<GuardCounterData>();

    protected override void OnUpdate()
    {
        base.OnUpdate();
        if(guardCounterDataList.Count > 0)
        {
            for(int i=0;i<guardCounterDataList.Count;i++)
            {
                if(guardCounterDataList[i].delay.Update(Time.deltaTime))
                {
                    GuardCounterData data = guardCounterDataList[i];

                    if (guardCounterFireData != null)
                        guardCounterFireData.CreateAttack(EDamageFromType.None, data.damage, damageId, true, NetworkAvatar, data.startPosition, data.aimedPosition, data.height);

                    // The index is decremented after use so the element that shifts into slot i is
                    // checked on the next pass rather than skipped.
                    guardCounterDataList.Remove(guardCounterDataList[i--]);
                }
            }
        }
    }
    protected override void OnWeaponActivated(WeaponSimple weapon)
    {
        base.OnWeaponActivated(weapon);

    }
    protected override void OnEnabledEffect()
    {
        base.OnEnabledEffect();
        NetworkAvatar.OnGuardSucceeded += OnGuardSucceeded;
        NetworkAvatar.OnAddSubShield += OnAddSubShield;
        NetworkAvatar.OnRemoveSubShield += OnRemoveSubShield;

        // Only shields already in the list are hooked here. Shields that arrive later are hooked
        // by OnAddSubShield.
        foreach (var shield in NetworkAvatar.subShieldList)
        {
            shield.OnGuardSucceeded += OnGuardSucceeded_SubShield;
        }
    }
    protected override void OnDisabledEffect()
    {
        base.OnDisabledEffect();
        NetworkAvatar.OnGuardSucceeded -= OnGuardSucceeded;
        NetworkAvatar.OnAddSubShield -= OnAddSubShield;
        NetworkAvatar.OnRemoveSubShield -= OnRemoveSubShield;

        foreach (var shield in NetworkAvatar.subShieldList)
        {
            shield.OnGuardSucceeded -= OnGuardSucceeded_SubShield;
        }
    }

    /// <summary>
    /// Aims along the avatar's facing. For example, with the avatar at (0,0) and the looking
    /// position at (2,0), the direction is (1,0), the start is (0.25,0) and the aim is (3.25,0).
    /// </summary>
    private void OnGuardSucceeded(DamageInstance damage, bool perfectGuard)
    {
        int levelIdx = CurrentLevelToIdx();
        Vector2 pos = NetworkAvatar.transform.position;
        Vector2 dir = NetworkAvatar.CurrentLookingPosition - pos;
        Vector2 pos2d = new Vector2(pos.x, pos.y);

        float height = NetworkAvatar.TopdownActor.CenterYPos;

        GuardCounterData data = new GuardCounterData()
        {
            damage = NetworkAvatar.GetCustomStat(ECustomStat.PhysicalDamage) * damageRatioByLevel[levelIdx],
            height = height
        };

        var start = pos2d + dir.normalized * 0.25f;
        data.startPosition = start;
        data.aimedPosition = start + dir.normalized * 3f;
        guardCounterDataList.Add(data);
    }

    /// <summary>
    /// Fires from the shield's own position along its DefenseDirection, 0.25 units out and aimed 3
    /// units further. The height still comes from the avatar's centre.
    /// </summary>
    private void OnGuardSucceeded_SubShield(DamageInstance damage, UnitSubShield shield)
    {

        Vector3 pos = shield.transform.position;
        Vector3 dir = pos - NetworkAvatar.transform.position;
        Vector2 pos2d = new Vector2(pos.x, pos.y);

        float height = NetworkAvatar.TopdownActor.CenterYPos;

        float damageAmount = CalculateDamage(this);

        GuardCounterData data = new GuardCounterData()
        {
            damage = damageAmount,
            height = height
        };

        var start = pos2d + shield.DefenseDirection * 0.25f;
        data.startPosition = start;
        data.aimedPosition = start + shield.DefenseDirection * 3f;
        guardCounterDataList.Add(data);
    }

    /// <summary>
    /// Uses the same formula as the avatar guard handler, the PhysicalDamage stat times the current
    /// level's ratio.
    /// </summary>
    public float GetDamage(UnitAvatar avatar)
    {
        int levelIdx = CurrentLevelToIdx();

        return avatar.GetCustomStat(ECustomStat.PhysicalDamage) * damageRatioByLevel[levelIdx];
    }

    private void OnAddSubShield(UnitSubShield shield)
    {
        shield.OnGuardSucceeded += OnGuardSucceeded_SubShield;
    }

    private void OnRemoveSubShield(UnitSubShield shield)
    {
        shield.OnGuardSucceeded -= OnGuardSucceeded_SubShield;
    }
}
