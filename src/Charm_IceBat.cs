/*
 * A charm that repeatedly shoots at nearby enemies already carrying its owner's frost debuff. On
 * each timer tick, the update loop computes damage from the owner's ice damage stat, attack speed
 * stat and a per-level bonus. It then sends one client RPC per qualifying target, and each client
 * fires two half-damage projectiles an eighth of a second apart. Separately, the client update
 * makes the charm trail its owner and flip to face it. A handler subscribed on connect and removed
 * on disconnect snaps the charm to its owner's position whenever that position is set client-side.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections;

using UnityEngine;

using UnityEngine.UI;

using TMPro;

using Febucci.UI;

using Mirror;
using FMODUnity;
using Febucci.UI.Core;
using Object = UnityEngine.Object;

public class Charm_IceBat : Charm_StatusInstance, IAttackableCharm
{
    #region Header
    [Header("Attack")]
    public string debuffID = "FROSTBITE";
    /// <summary>
    /// Interval between volleys; its time is also shown as the TIME keyword.
    /// </summary>
    public Timer attackTimer = new Timer(1.0f);
    public int iceDamage = 10;
    /// <summary>
    /// Percent multipliers picked by level index, so 120 scales damage by 1.2.
    /// </summary>
    public int[] attackSpeedBonusByLevel = { 100, 120, 140, 160, 180 };

    [Header("Movement")]
    public float moveSpeed = 5f;

    [Header("Bullet")]
    public Charm_IceBat_Projectile bulletPrefab;
    public string damageId = "Charm_IceBat";

    [Header("Render")]
    public Transform body;

    /// <summary>
    /// One cached wait shared by every volley coroutine, so no new wait object is allocated per
    /// shot.
    /// </summary>
    private readonly WaitForSeconds seconds = new WaitForSeconds(0.125f);
    #endregion
    /// <summary>
    /// Fills tooltip keywords; DAMAGE shows the real per-volley value only when an avatar is given
    /// and its status is not ignored, otherwise "0".
    /// </summary>
    public override Loc.KeywordValue[] BuildKeywords(UnitAvatar avatar, int level, int virtualLevelOffset, bool showAllLevel, bool ignoreAvatarStatus)
    {
        if (avatar && !ignoreAvatarStatus)
        {
            float damage = GetDamage(avatar);
            float attackSpeed = avatar.GetCustomStat(ECustomStat.AttackSpeed) / 100f;

            // Example: ice damage stat 200 gives 20, attack speed 50 gives a factor of 1.5, and
            // level index 1 gives 120, so 20 × 1.5 × 1.2 = 36, printed with no decimals.
            damage = damage * (1f + attackSpeed) * (attackSpeedBonusByLevel.SafeRandomAccess(LevelToIdx(level)) / 100f);

            return new Loc.KeywordValue[]
            {
                new Loc.KeywordValue("DAMAGE", damage.ToString("#"), Charm_Basic.GetPositiveColor(virtualLevelOffset)),
                new Loc.KeywordValue("TIME", attackTimer.time.ToString("0.##")),
                new Loc.KeywordValue("DMG", $"{iceDamage}%"),
                new Loc.KeywordValue("ATKSPDBONUS", attackSpeedBonusByLevel.SafeRandomAccess(LevelToIdx(level)).ToString(), Charm_Basic.GetPositiveColor(virtualLevelOffset)),
            };
        }

        return new Loc.KeywordValue[]
        {
            new Loc.KeywordValue("DAMAGE", "0", Charm_Basic.GetPositiveColor(virtualLevelOffset)),
            new Loc.KeywordValue("TIME", attackTimer.time.ToString("0.##")),
            new Loc.KeywordValue("DMG", $"{iceDamage}%"),
            new Loc.KeywordValue("ATKSPDBONUS", attackSpeedBonusByLevel.SafeRandomAccess(LevelToIdx(level)).ToString(), Charm_Basic.GetPositiveColor(virtualLevelOffset)),
        };
    }

    #region Attack
    protected override void OnConnected(int instanceID)
    {
        base.OnConnected(instanceID);

        // Paired with the unsubscribe in OnDisconnected so the handler stops moving this charm
        // once it is detached.
        NetworkAvatar.OnSetPositionClientside += HandleTeleport;
    }

    protected override void OnDisconnected()
    {
        base.OnDisconnected();

        NetworkAvatar.OnSetPositionClientside -= HandleTeleport;
    }

    private void HandleTeleport(Vector3 position, bool teleport)
    {
        // Snaps straight to the new position instead of letting Update_Client glide there; the
        // teleport flag is not checked.
        this.transform.position = position;
    }

    protected override void OnUpdate()
    {
        base.OnUpdate();

        if (NetworkAvatar)
        {
            if (NetworkAvatar.IsInBattle)
            {
                if (!NetworkAvatar.IsDead)
                {
                    if (IsEffectEnabled && NetworkAvatar.CanMove)
                    {
                        // Everything below runs only on frames where the timer reports that the
                        // interval has elapsed.
                        if (attackTimer.Update(Time.deltaTime))
                        {
                            float damage = Charm_Basic.CalculateDamage(this);
                            float attackSpeed = NetworkAvatar.GetCustomStat(ECustomStat.AttackSpeed) / 100f;

                            // Computed once per tick, and every target hit this tick receives the
                            // same value.
                            damage = damage * (1f + attackSpeed) * (attackSpeedBonusByLevel.SafeRandomAccess(CurrentLevelToIdx()) / 100f);

                            foreach (UnitAvatar unit in CombatManager.Instance.AllCreatures)
                            {
                                if (unit)
                                {
                                    if (!unit.IsDead)
                                    {
                                        if (!unit.canBeTarget.IsFalse())
                                        {
                                            // Squared distances are compared, so the radius is 12
                                            // units with no square root taken.
                                            if ((unit.transform.position - NetworkAvatar.transform.position).sqrMagnitude <= 12f * 12f)
                                            {
                                                if (CombatManager.ContainsAttackableFaction(unit.GetHostileFactionLayers(EDamageFromType.None), NetworkAvatar.faction))
                                                {
                                                    // Only frost debuffs applied by this same owner
                                                    // count; the same debuff from another attacker does
                                                    // not qualify a target, and the search stops at the
                                                    // first match.
                                                    bool hasDebuff = false;

                                                    foreach (CharacterDebuff debuff in unit.Debuffs)
                                                    {
                                                        if (debuff)
                                                        {
                                                            if (debuff.CompareID(debuffID))
                                                            {
                                                                if (debuff.NetworkAttacker == NetworkAvatar)
                                                                {
                                                                    hasDebuff = true;
                                                                    break;
                                                                }
                                                            }
                                                        }
                                                    }

                                                    if (hasDebuff)
                                                    {
                                                        // One RPC per qualifying target per tick, so several
                                                        // frosted enemies are all shot at in the same
                                                        // volley.
                                                        RpcCreateIceBatBullet(unit, damage);
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }
    }

    [ClientRpc]
    private void RpcCreateIceBatBullet(UnitAvatar target, float damage)
    {
        // Checked on the receiving client because the target may already be gone by the time the
        // RPC arrives.
        if (!bulletPrefab || !target)
        {
            return;
        }

        StartCoroutine(AttackBulletCoroutine(target, damage));
    }

    /// <summary>
    /// Splits the damage into two shots of half each, so both landing deal the full computed
    /// amount; the second shot re-checks owner and target after the wait.
    /// </summary>
    private IEnumerator AttackBulletCoroutine(UnitAvatar target, float damage)
    {
        if (NetworkAvatar && target)
        {
            // Spawns at the charm's own position, not the owner's.
            Charm_IceBat_Projectile bullet = Instantiate(bulletPrefab, transform.position, Quaternion.identity);

            bullet.Initialize(NetworkAvatar, target, damage * 0.5f, damageId);
        }

        yield return seconds;

        if (NetworkAvatar && target)
        {
            Charm_IceBat_Projectile bullet = Instantiate(bulletPrefab, transform.position, Quaternion.identity);

            bullet.Initialize(NetworkAvatar, target, damage * 0.5f, damageId);
        }
    }

    protected override void Update_Client()
    {
        base.Update_Client();

        if (NetworkAvatar)
        {
            Vector3 delta = NetworkAvatar.transform.position - transform.position;
            // Subtracting 1 makes the charm settle about one unit from its owner instead of on top
            // of it.
            float distance = Mathf.Max(delta.magnitude - 1f, 0f);

            // Speed scales with the remaining gap: 5 units away gives a gap of 4, and with
            // moveSpeed 5 at 0.02 s per frame it moves 0.4, slowing as it closes in.
            transform.position += delta.normalized * distance * moveSpeed * Time.deltaTime;

            if (body)
            {
                // The threshold keeps the sprite from flipping back and forth when the owner is
                // almost directly above or below.
                if (Mathf.Abs(delta.x) > 0.01f)
                {
                    Vector3 bodyScale = body.localScale;
                    // Keeps the existing scale size and takes only the sign from the direction, so
                    // the sprite faces the owner.
                    bodyScale.x = Mathf.Abs(bodyScale.x) * Mathf.Sign(delta.x);

                    body.localScale = bodyScale;
                }
            }
        }
    }

    public float GetDamage(UnitAvatar avatar)
    {
        // Example: ice damage stat 200 with iceDamage 10 gives 20.
        return avatar.GetCustomStat(ECustomStat.IceDamage) * iceDamage / 100f;
    }
    #endregion
}
