/*
 * Drives the boss's power-crystal, melee, mouse-orb and mouse-slash attacks, plus the sync hooks
 * and appear calls that go with them. The server runs the timing and damage and sends Mirror RPCs
 * to clients. Animator events then play each step on every peer, and each peer checks isServer or
 * isClient inside the event. Shared fields such as currentAction, powerCrystalState, the coroutine
 * handles and the spawned instances keep the patterns apart: melee only starts when currentAction
 * is None, and each clear or stop method resets its own handles so a pattern can be started again.
 */
using System.Collections;
using System.Collections.Generic;
using Mirror;
using UnityEngine;

public partial class Unit_QQBoss : UnitAvatar, IHardPatternUnit
{
    /// <summary>
    /// Uses the collider's position and size as they are when the coroutine starts, and stores them
    /// in fields that the gizmo drawing also reads. Each tick starts two untargeted strikes, plus
    /// one aimed strike when i is a multiple of 7. With 15 ticks, i = 0, 7 and 14 add aimed
    /// strikes, so there are 3 in all. At the end the handle is set to null, so
    /// StopPowerCrystalSuccessAttack won't try to stop a coroutine that has already finished.
    /// </summary>
    private IEnumerator PowerCrystalSuccessAttackCoroutine()
    {
        powerCrystalSuccessAttackPosition = (Vector2)bossEnvironmentOnServer.foxAttackCollider.transform.position;
        powerCrystalSuccessAttackSize = bossEnvironmentOnServer.foxAttackCollider.size;

        int playerHit = 7;

        for (int i = 0; i < powerCrystalSuccessAttackCount; i++)
        {
            StartPowerCrystalSuccessAttackServerCoroutine(false);
            StartPowerCrystalSuccessAttackServerCoroutine(false);
            if (i % playerHit == 0)
                StartPowerCrystalSuccessAttackServerCoroutine(true);
            yield return powerCrystalSuccessAttackIntervalWfs;
        }
        powerCrystalSuccessAttackCoroutine = null;
    }

    /// <summary>
    /// Stops the driving coroutine and every strike coroutine still in the list, then empties the
    /// list. A null handle is skipped.
    /// </summary>
    private void StopPowerCrystalSuccessAttack()
    {
        if (powerCrystalSuccessAttackCoroutine != null)
        {
            StopCoroutine(powerCrystalSuccessAttackCoroutine);
            powerCrystalSuccessAttackCoroutine = null;
        }

        foreach (Coroutine coroutine in powerCrystalSuccessAttackServerCoroutines)
        {
            if (coroutine != null)
                StopCoroutine(coroutine);
        }
        powerCrystalSuccessAttackServerCoroutines.Clear();
    }

    /// <summary>
    /// The variable is declared before StartCoroutine so the lambda can capture it. The lambda
    /// reads it when the callback runs, not when it is made, so it sees the handle assigned on the
    /// same line. That lets a finished strike remove its own entry from the list that
    /// StopPowerCrystalSuccessAttack walks.
    /// </summary>
    [Server]
    private void StartPowerCrystalSuccessAttackServerCoroutine(bool aimAtPlayer)
    {
        Coroutine runningCoroutine = null;
        runningCoroutine = StartCoroutine(CreatePowerCrystalSuccessAttackServer(aimAtPlayer, () => powerCrystalSuccessAttackServerCoroutines.Remove(runningCoroutine)));
        powerCrystalSuccessAttackServerCoroutines.Add(runningCoroutine);
    }

    /// <summary>
    /// A spawner is skipped if it was destroyed, has no avatar, or its avatar is dead. With no
    /// players left, it returns false and position is default.
    /// </summary>
    private static bool TryGetRandomAlivePlayerPosition(out Vector2 position)
    {
        List<PlayerAvatar> alivePlayers = new List<PlayerAvatar>();
        foreach (PlayerSpawner spawner in PlayerSpawner.MultiplayerList)
        {
            if (!spawner || !spawner.PlayerAvatar || spawner.PlayerAvatar.IsDead)
                continue;
            alivePlayers.Add(spawner.PlayerAvatar);
        }

        if (alivePlayers.Count == 0)
        {
            position = default;
            return false;
        }

        position = alivePlayers.GetRandom().transform.position;
        return true;
    }

    /// <summary>
    /// Picks u and v uniformly in [-1,1] and maps them linearly onto a square turned 45 degrees
    /// whose corners sit halfWidth and halfHeight from the center, so points stay inside the
    /// diamond. Example: u = v = 1 gives x = halfWidth, y = 0, the right corner; u = 1, v = -1
    /// gives the top corner.
    /// </summary>
    private static Vector2 GetRandomPointInDiamond(Vector2 center, Vector2 size)
    {
        float halfWidth = size.x * 0.5f;
        float halfHeight = size.y * 0.5f;

        float u = UnityEngine.Random.Range(-1f, 1f);
        float v = UnityEngine.Random.Range(-1f, 1f);

        float x = (u + v) * 0.5f * halfWidth;
        float y = (u - v) * 0.5f * halfHeight;

        return center + new Vector2(x, y);
    }

    /// <summary>
    /// Draws the same diamond that GetRandomPointInDiamond samples from, plus its translucent
    /// bounding box. It uses the live collider when there is one, otherwise the stored copy, and
    /// draws nothing if either size axis is zero or less.
    /// </summary>
    private void DrawPowerCrystalSuccessAttackGizmos()
    {
        Vector2 center;
        Vector2 size;

        if (BossEnvironment_QQBoss.Current && BossEnvironment_QQBoss.Current.foxAttackCollider)
        {
            center = (Vector2)BossEnvironment_QQBoss.Current.foxAttackCollider.transform.position;
            size = BossEnvironment_QQBoss.Current.foxAttackCollider.size;
        }
        else
        {
            center = powerCrystalSuccessAttackPosition;
            size = powerCrystalSuccessAttackSize;
        }

        if (size.x <= 0f || size.y <= 0f)
            return;

        float halfWidth = size.x * 0.5f;
        float halfHeight = size.y * 0.5f;

        Vector3 right = new Vector3(center.x + halfWidth, center.y, 0f);
        Vector3 left = new Vector3(center.x - halfWidth, center.y, 0f);
        Vector3 top = new Vector3(center.x, center.y + halfHeight, 0f);
        Vector3 bottom = new Vector3(center.x, center.y - halfHeight, 0f);

        Gizmos.color = Color.yellow;
        Gizmos.DrawLine(right, top);
        Gizmos.DrawLine(top, left);
        Gizmos.DrawLine(left, bottom);
        Gizmos.DrawLine(bottom, right);

        Gizmos.color = new Color(1f, 1f, 0f, 0.35f);
        Gizmos.DrawWireCube(new Vector3(center.x, center.y, 0f), new Vector3(size.x, size.y, 0f));
    }

    /// <summary>
    /// Writes position, size and waitTime into a pooled writer in that order and sends it to
    /// clients. The receiving side reads the values in the same order, so the write order must not
    /// change.
    /// </summary>
    [ClientRpc]
    private void RpcCreatePowerCrystalSuccessWarning(Vector2 position, Vector2 size, float waitTime)
    {
        NetworkWriterPooled writer = NetworkWriterPool.Get();
        writer.WriteVector2(position);
        writer.WriteVector2(size);
        writer.WriteFloat(waitTime);
        SendRPCInternal("System.Void Unit_QQBoss::RpcCreatePowerCrystalSuccessWarning(UnityEngine.Vector2,UnityEngine.Vector2,System.Single)", 306678253, writer, 0, true);
        NetworkWriterPool.Return(writer);
    }

    /// <summary>
    /// On the server, clears the action, removes the damage reduction and stun immunity, and resets
    /// powerCrystalState. Every peer then asks its lion to end, drops the reference, resets the
    /// camera's dual target and clears the spear progress objects.
    /// </summary>
    [AnimatorEvent]
    public void EndPowerCrystal()
    {
        if (isServer)
        {
            currentAction = EAnimation.None;
            DisableCrystalLionDamageReduction();
            DisablePatternStunImmunity(ref crystalLionStunImmunityApplied);
            powerCrystalState = 0;
        }

        if (crystalLionInstance)
        {
            crystalLionInstance.endRequest = true;
            crystalLionInstance = null;
        }

        GameCamera.Instance.targetTracker.ResetDualTarget();
        powerCrystalFailState = 0;
        ClearPowerCrystalSpearProgress();
    }

    /// <summary>
    /// Clears first, so firing the event again stops any earlier spawn run and removes its spears
    /// instead of stacking a second set.
    /// </summary>
    [AnimatorEvent]
    public void CreatePowerCrystalSpearProgress()
    {
        ClearPowerCrystalSpearProgress();
        powerCrystalSpearProgressCoroutine = StartCoroutine(CreatePowerCrystalSpearProgressCoroutine());
    }

    /// <summary>
    /// Stops spawning before disabling the spears, so no new spear is added after the list is
    /// cleared. Entries already destroyed are skipped.
    /// </summary>
    private void ClearPowerCrystalSpearProgress()
    {
        StopPowerCrystalSpearProgressCoroutine();

        foreach (QQBossSpearProgress spearProgress in powerCrystalSpearProgressList)
        {
            if (spearProgress)
                spearProgress.Disable();
        }

        powerCrystalSpearProgressList.Clear();
        lastActivatedSpearProgressIndex = -1;
    }

    private void StopPowerCrystalSpearProgressCoroutine()
    {
        if (powerCrystalSpearProgressCoroutine != null)
        {
            StopCoroutine(powerCrystalSpearProgressCoroutine);
            powerCrystalSpearProgressCoroutine = null;
        }
    }

    /// <summary>
    /// Spawns ten spears 0.1 s apart, about one second in total, 2–3 units from the boss. The
    /// direction's y component is halved, which flattens the ring vertically. Each spear moves the
    /// angle on by a fixed step, so neighbouring spears face different ways.
    /// </summary>
    private IEnumerator CreatePowerCrystalSpearProgressCoroutine()
    {
        float angle = UnityEngine.Random.Range(0f, 360f);
        for (int i = 0; i < 10; i++)
        {
            Vector2 verticalCenterDirection = BratavexUtility.GetVector2FromAngle(angle) * new Vector2(1f, 0.5f);
            float distance = UnityEngine.Random.Range(2f, 3f);

            Vector3 position = transform.position + (Vector3)(verticalCenterDirection * distance);
            GameObject spearObject = Instantiate(powerCrystalSpearProgressPrefab, position, Quaternion.identity);
            QQBossSpearProgress spearProgress = spearObject.GetComponent<QQBossSpearProgress>();
            powerCrystalSpearProgressList.Add(spearProgress);

            angle += 137.50776405003785f;
            yield return new WaitForSeconds(0.1f);
        }

        powerCrystalSpearProgressCoroutine = null;
    }

    /// <summary>
    /// Direction is ±1 (from the rigidbody, or from the sign of the x scale), so the warning cone
    /// centers on 90 or -90 degrees.
    /// </summary>
    private float MeleeAttackCenterDeg => 90f * (TopdownRigidbody ? TopdownRigidbody.Direction : Mathf.Sign(transform.localScale.x));
    private Vector2 MeleeAttackDirection => new Vector2(TopdownRigidbody ? TopdownRigidbody.Direction : Mathf.Sign(transform.localScale.x), 0f);
    /// <summary>
    /// Tile cracks are centered 4 units ahead of the boss on the facing side.
    /// </summary>
    private Vector2 MeleeAttackCrackCenter => (Vector2)transform.position + MeleeAttackDirection * 4f;

    /// <summary>
    /// Ignored while another action is running. Random.Range(-1, 1) on ints returns -1 or 0, and
    /// Mathf.Sign(0) is 1, so the direction sent is -1 or 1.
    /// </summary>
    [Server]
    public void MeleeAttack()
    {
        if (currentAction != EAnimation.None)
            return;

        float randomSign = Mathf.Sign(UnityEngine.Random.Range(-1, 1));
        currentAction = EAnimation.MeleeAttack;
        RpcMeleeAttack((int)randomSign);
    }

    /// <summary>
    /// Sends the melee direction as a variable-length int.
    /// </summary>
    [ClientRpc]
    public void RpcMeleeAttack(int direction)
    {
        NetworkWriterPooled writer = NetworkWriterPool.Get();
        writer.WriteVarInt(direction);
        SendRPCInternal("System.Void Unit_QQBoss::RpcMeleeAttack(System.Int32)", -944829745, writer, 0, true);
        NetworkWriterPool.Return(writer);
    }

    /// <summary>
    /// The warning is only drawn when CombatManager says this unit's warnings are visible. It is a
    /// cone of radius 8 around the facing angle.
    /// </summary>
    [AnimatorEvent]
    public void CreateMeleeAttackWarning()
    {
        if (CombatManager.Instance && CombatManager.Instance.CheckAttackWarningVisible(this))
        {
            AOEWarningFactory.CreateAoe_Procedural(new Pacman(8f, MeleeAttackCenterDeg, meleeAttackWarningMouthDeg), transform.position, AOEWarningFactory.HostileWarningColor, 1, 0.5f);
        }
    }

    /// <summary>
    /// The target point is 2 units to the side given by the x-scale sign. The server deals damage
    /// and, in hard mode, cracks tiles at a random rotation. Clients play the swing effect, rotated
    /// ±90 degrees to match the facing.
    /// </summary>
    [AnimatorEvent]
    public void CreateMeleeAttack()
    {
        Vector3 target = transform.position + new Vector3(Mathf.Sign(transform.localScale.x) * 2f, 0f, 0f);
        if (isServer)
        {
            meleeAttackFireData.CreateAttack(EDamageFromType.DirectAttack, RequestStandardDamage(), "MeleeAttack", false, this, transform.position, target);
            if (HardPatternActivated)
                CreateSparseTileCracksInEllipse(MeleeAttackCrackCenter, meleeAttackCrackRadiusX, meleeAttackCrackRadiusY, meleeAttackCrackCount, meleeAttackCrackInnerRadius, UnityEngine.Random.Range(0f, Mathf.PI * 2f));
        }

        if (isClient)
        {
            meleeAttackFireData.CreateSwingFx(false, transform, transform.position, new Vector3(0f, 0f, -90f * Mathf.Sign(transform.localScale.x)), 1f, -1, TopdownActor.CenterYPos);
        }
    }

    /// <summary>
    /// Mirrors the boss horizontally for the second swing. y and z are forced to 1.
    /// </summary>
    [AnimatorEvent]
    public void FlipMeleeAttack()
    {
        transform.localScale = new Vector3(-transform.localScale.x, 1f, 1f);
    }

    /// <summary>
    /// Same as the first warning except for the last argument (0.4 instead of 0.5). It runs after
    /// FlipMeleeAttack, so the cone faces the new direction.
    /// </summary>
    [AnimatorEvent]
    public void CreateSecondMeleeAttackWarning()
    {
        if (CombatManager.Instance && CombatManager.Instance.CheckAttackWarningVisible(this))
        {
            AOEWarningFactory.CreateAoe_Procedural(new Pacman(8f, MeleeAttackCenterDeg, meleeAttackWarningMouthDeg), transform.position, AOEWarningFactory.HostileWarningColor, 1, 0.4f);
        }
    }

    [AnimatorEvent]
    public void CreateSecondMeleeAttack()
    {
        Vector3 target = transform.position + new Vector3(Mathf.Sign(transform.localScale.x) * 2f, 0f, 0f);
        if (isServer)
        {
            secondMeleeAttackFireData.CreateAttack(EDamageFromType.DirectAttack, RequestStandardDamage(), "MeleeAttack", false, this, transform.position, target);
            if (HardPatternActivated)
                CreateSparseTileCracksInEllipse(MeleeAttackCrackCenter, meleeAttackCrackRadiusX, meleeAttackCrackRadiusY, meleeAttackCrackCount, meleeAttackCrackInnerRadius, UnityEngine.Random.Range(0f, Mathf.PI * 2f));
        }

        if (isClient)
        {
            secondMeleeAttackFireData.CreateSwingFx(false, transform, transform.position, new Vector3(0f, 0f, -90f * Mathf.Sign(transform.localScale.x)), 1f, -1, TopdownActor.CenterYPos);
        }
    }

    /// <summary>
    /// Resets the scale to (1,1,1) on every peer, which undoes any flip from the combo.
    /// </summary>
    [AnimatorEvent]
    public void EndMeleeAttack()
    {
        if (isServer)
            currentAction = EAnimation.None;

        transform.localScale = new Vector3(1f, 1f, 1f);
    }

    /// <summary>
    /// Returns false when an orb already exists, no prefab is set, no spawn point is found after
    /// all tries, or the prefab has no QQBossMouseOrb (the copy is then destroyed). Initialize is
    /// called before NetworkServer.Spawn, so the orb is set up before it is spawned on the network.
    /// </summary>
    [Server]
    public bool RequestCreateMouseOrb()
    {
        if (mouseOrbInstance)
            return false;

        if (!mouseOrbPrefab)
            return false;

        if (!TryGetRandomMouseOrbSpawnPosition(out Vector3 spawnPosition))
            return false;

        GameObject mouseOrbObject = Instantiate(mouseOrbPrefab, spawnPosition, Quaternion.identity, transform.parent);
        mouseOrbInstance = mouseOrbObject.GetComponent<QQBossMouseOrb>();

        if (!mouseOrbInstance)
        {
            Destroy(mouseOrbObject);
            return false;
        }

        mouseOrbInstance.Initialize(this);
        NetworkServer.Spawn(mouseOrbObject);

        return true;
    }

    /// <summary>
    /// A required stack of zero or less is treated as 1, so every orb would trigger the slash.
    /// Example: with requiredMouseOrbStack = 3, the third call resets the stack to 0 and starts the
    /// slash.
    /// </summary>
    [Server]
    public void AddMouseOrbStack()
    {
        if (IsDead)
            return;

        mouseOrbStack = mouseOrbStack + 1;

        if (mouseOrbStack < Mathf.Max(1, requiredMouseOrbStack))
            return;

        mouseOrbStack = 0;
        RpcStartMouseSlashAttack();
    }

    /// <summary>
    /// The reference is only cleared when it matches, so a notice from an older orb can't drop the
    /// reference to a newer one.
    /// </summary>
    [Server]
    public void NotifyMouseOrbRemoved(QQBossMouseOrb mouseOrb)
    {
        if (mouseOrbInstance == mouseOrb)
            mouseOrbInstance = null;
    }

    [Server]
    private void ClearMouseOrbPattern(bool stopSlashAttack = true)
    {
        if (mouseOrbInstance)
        {
            mouseOrbInstance.RequestDestroy(false);
            mouseOrbInstance = null;
        }

        if (stopSlashAttack)
            RpcDestroyMouseSlashInstance();
    }

    /// <summary>
    /// Sends an RPC with no arguments.
    /// </summary>
    [ClientRpc]
    private void RpcStartMouseSlashAttack()
    {
        NetworkWriterPooled writer = NetworkWriterPool.Get();
        SendRPCInternal("System.Void Unit_QQBoss::RpcStartMouseSlashAttack()", -1932270146, writer, 0, true);
        NetworkWriterPool.Return(writer);
    }

    /// <summary>
    /// The camera pans to the slash point, the slash spawns after 0.5 s, and the camera then tracks
    /// it. After mouseSlashAttackDelay (negative counts as 0) the attack fires if the slash still
    /// exists. The server's self-damage never takes hp below 0.5. Example: MaxHp 1000, ratio 0.1,
    /// hp 300 gives 200; hp 50 gives 0.5. The camera resets 1 s later.
    /// </summary>
    private IEnumerator MouseSlashAttackClientCoroutine()
    {
        GameCamera.Instance.targetTracker.SetDualTarget(GetMouseSlashSpawnPosition(), 0.5f, true, 48f, 4f);
        GameCamera.Instance.targetTracker.SetDualFollowSpeed(3f);

        yield return new WaitForSeconds(0.5f);

        GameObject spawnedMouseSlash = Instantiate(mouseSlashPrefab, GetMouseSlashSpawnPosition(), Quaternion.identity);
        mouseSlashInstance = spawnedMouseSlash.GetComponent<QQBossMouseSlash>();
        mouseSlashInstance.SetTargetTransform(transform);

        GameCamera.Instance.targetTracker.SetDualTarget(mouseSlashInstance.topdownActor.body, 0.5f, true, 48f, 4f);
        GameCamera.Instance.targetTracker.SetDualFollowSpeed(3f);

        yield return new WaitForSeconds(Mathf.Max(0f, mouseSlashAttackDelay));

        if (mouseSlashInstance)
        {
            mouseSlashInstance.attackRequest = true;

            if (isServer)
            {
                if (hp > 0.5f)
                    SetHp(Mathf.Max(0.5f, hp - MaxHp * Mathf.Max(0f, mouseSlashSelfDamageMaxHpRatio)));

                LocalApplySystemDamage(1f);
                ClearPreparingLineGroundAreaAttacks();
                ClearWindmillBulletHells();
                StopPerimeterBulletGimmick(true);
            }
        }

        yield return new WaitForSeconds(1f);

        GameCamera.Instance.targetTracker.ResetDualTarget();
        mouseSlashAttackClientCoroutine = null;
    }

    /// <summary>
    /// Sends an RPC with no arguments.
    /// </summary>
    [ClientRpc]
    private void RpcDestroyMouseSlashInstance()
    {
        NetworkWriterPooled writer = NetworkWriterPool.Get();
        SendRPCInternal("System.Void Unit_QQBoss::RpcDestroyMouseSlashInstance()", -1306406365, writer, 0, true);
        NetworkWriterPool.Return(writer);
    }

    /// <summary>
    /// When the boss faces left (negative x scale), the point is mirrored across the boss's x.
    /// Example: boss x = 10, point x = 13, result x = 7. With no point set, the boss position is
    /// used.
    /// </summary>
    private Vector3 GetMouseSlashSpawnPosition()
    {
        if (!mouseSlashPoint)
            return transform.position;

        Vector3 position = mouseSlashPoint.position;
        if (transform.localScale.x < 0f)
            position.x = transform.position.x - (position.x - transform.position.x);

        return position;
    }

    /// <summary>
    /// Tries up to mouseOrbSpawnPositionTryCount times (at least once) at a random angle and
    /// distance around the zone center. The limits are clamped so max ≥ min ≥ 0. The exclusion
    /// radius is squared so it can be compared with sqrMagnitude: with radius 3, a candidate 2.5
    /// units from the boss (6.25 &lt; 9) is rejected. Each candidate takes the boss's z.
    /// </summary>
    private bool TryGetRandomMouseOrbSpawnPosition(out Vector3 position)
    {
        float minDistance = Mathf.Max(0f, mouseOrbSpawnMinDistance);
        float maxDistance = Mathf.Max(minDistance, mouseOrbSpawnMaxDistance);
        float excludedRadius = Mathf.Max(0f, mouseOrbBossExcludeDistance);
        excludedRadius *= excludedRadius;

        Vector3 center = GetMouseOrbCenterPosition();
        int tryCount = Mathf.Max(1, mouseOrbSpawnPositionTryCount);

        for (int i = 0; i < tryCount; i++)
        {
            float angle = UnityEngine.Random.Range(0f, 360f);
            float distance = UnityEngine.Random.Range(minDistance, maxDistance);

            Vector3 candidate = center + BratavexUtility.GetVector3FromAngle(angle) * distance;
            candidate.z = transform.position.z;

            float sqrDistanceFromBoss = ((Vector2)candidate - (Vector2)transform.position).sqrMagnitude;
            if (sqrDistanceFromBoss >= excludedRadius)
            {
                position = candidate;
                return true;
            }
        }

        position = default;
        return false;
    }

    /// <summary>
    /// Uses the prop found by that GUID, or the boss position if there is none.
    /// </summary>
    private Vector3 GetMouseOrbCenterPosition()
    {
        SearchablePositionProp centerProp = SearchablePositionProp.FindByGuid("BossZoneCenter_QQBoss");
        if (centerProp)
            return centerProp.transform.position;

        return transform.position;
    }

    /// <summary>
    /// Magenta and green show the min and max spawn rings, red shows the area around the boss where
    /// orbs can't spawn, and yellow marks the slash point.
    /// </summary>
    private void DrawMouseOrbGizmos()
    {
        Vector3 center = GetMouseOrbCenterPosition();

        Gizmos.color = Color.magenta;
        Gizmos.DrawWireSphere(center, Mathf.Max(0f, mouseOrbSpawnMinDistance));

        Gizmos.color = Color.green;
        Gizmos.DrawWireSphere(center, Mathf.Max(0f, mouseOrbSpawnMaxDistance));

        Gizmos.color = Color.red;
        Gizmos.DrawWireSphere(transform.position, Mathf.Max(0f, mouseOrbBossExcludeDistance));

        if (mouseSlashPoint)
        {
            Gizmos.color = Color.yellow;
            Gizmos.DrawWireSphere(mouseSlashPoint.position, 0.25f);
        }
    }

    /// <summary>
    /// Only these four actions react. Any other value, including None, leaves the triggers and the
    /// client state as they are.
    /// </summary>
    private void HookCurrentAction(EAnimation oldValue, EAnimation newValue)
    {
        if (newValue == EAnimation.SatelliteAttack)
        {
            satelliteAttackAnimationTrigger.SetValue(true);
            return;
        }

        if (newValue == EAnimation.FoxAttack)
        {
            foxAttackAnimationTrigger.SetValue(true);
            return;
        }

        if (newValue == EAnimation.PowerCrystal)
        {
            powerCrystalAnimationTrigger.SetValue(true);
            return;
        }

        if (newValue == EAnimation.WindmillBulletHell)
            windmillBulletHellStateInClient = 1;
    }

    /// <summary>
    /// 1 sets hide and clears show, 2 does the reverse. Any other value leaves both triggers as
    /// they are.
    /// </summary>
    private void HookBlinkState(int oldValue, int newValue)
    {
        if (newValue == 1)
        {
            blinkHideAnimationTrigger.SetValue(true);
            blinkShowAnimationTrigger.SetValue(false);
        }
        else if (newValue == 2)
        {
            blinkHideAnimationTrigger.SetValue(false);
            blinkShowAnimationTrigger.SetValue(true);
        }
    }

    /// <summary>
    /// The safe zone is only made once, even if the value flips to true again. When it sits at or
    /// right of the boss, it is mirrored to face back toward it.
    /// </summary>
    private void HookFoxAttackSafePositionObjectSpawned(bool oldValue, bool newValue)
    {
        if (newValue)
        {
            if (!foxAttackSafeZoneInstance)
            {
                foxAttackSafeZoneInstance = Instantiate(foxAttackSafeZonePrefab, foxAttackSafePosition, Quaternion.identity);
                foxAttackSafeZoneInstance.CreateSpeechBubble();

                if (foxAttackSafeZoneInstance.transform.position.x >= transform.position.x)
                    foxAttackSafeZoneInstance.transform.localScale = new Vector3(-1f, 1f, 1f);
            }
        }
        else if (foxAttackSafePositionObjectInstance)
        {
            Destroy(foxAttackSafePositionObjectInstance);
            foxAttackSafePositionObjectInstance = null;
        }
    }

    /// <summary>
    /// The server only removes the lion's reduction and immunity on the exact change from 1 to 2.
    /// On every peer, 2 plays the success animation; 3 plays the fail animation, clears the spears,
    /// and starts the lion sequence if a prefab is set.
    /// </summary>
    private void HookPowerCrystalActivated(int oldValue, int newValue)
    {
        if (isServer && oldValue == 1 && newValue == 2)
        {
            DisableCrystalLionDamageReduction();
            DisablePatternStunImmunity(ref crystalLionStunImmunityApplied);
        }

        if (newValue == 2)
        {
            powerCrystalFailAnimationTrigger.SetValue(false);
            powerCrystalSuccessAnimationTrigger.SetValue(true);
        }
        else if (newValue == 3)
        {
            powerCrystalFailAnimationTrigger.SetValue(true);
            powerCrystalSuccessAnimationTrigger.SetValue(false);
            ClearPowerCrystalSpearProgress();

            if (crystalLionPrefab)
                crystalLionCoroutine = StartCoroutine(CreateCrystalLionCoroutine());

            powerCrystalFailState = 0;
        }
    }

    /// <summary>
    /// Same camera pattern as the slash: pan to crystalLionPoint, spawn after 0.5 s, track the
    /// lion, and act 1 s later only if the lion still exists. crystalLionPoint must be assigned or
    /// this fails on its first line.
    /// </summary>
    private IEnumerator CreateCrystalLionCoroutine()
    {
        GameCamera.Instance.targetTracker.SetDualTarget(crystalLionPoint.position, 0.5f, true, 48f, 4f);
        GameCamera.Instance.targetTracker.SetDualFollowSpeed(3f);

        yield return new WaitForSeconds(0.5f);

        var instantiated = Instantiate(crystalLionPrefab, crystalLionPoint.position, Quaternion.identity);
        crystalLionInstance = instantiated.GetComponent<QQBossCrystalLion>();
        crystalLionInstance.Initialize(this);
        
        GameCamera.Instance.targetTracker.SetDualTarget(crystalLionInstance.transform, 0.5f, true, 48f, 4f);
        GameCamera.Instance.targetTracker.SetDualFollowSpeed(3f);
        
        yield return new WaitForSeconds(1f);
        
        if (crystalLionInstance)
        {
            powerCrystalFailState = 1;
            
            if (crystalLionInstance)
            {
                crystalLionInstance.attackRequest = true;
            }
            
            if (isServer)
            {
                LocalApplySystemDamage(1f);
            }
            
            crystalLionLockFxAnimator.SetEntryState();
            crystalLionLockFxAnimator_Back.SetEntryState();
        }

        crystalLionCoroutine = null;
    }

    /// <summary>
    /// The amount applied is stored in the bonus field, so Disable subtracts exactly that amount
    /// even if crystalLionDamageReduction changes later. A nonzero bonus blocks a second, stacked
    /// apply.
    /// </summary>
    [Server]
    private void EnableCrystalLionDamageReduction()
    {
        if (crystalLionDamageReductionBonus > 0)
            return;

        if (crystalLionDamageReduction <= 0)
            return;

        crystalLionDamageReductionBonus = crystalLionDamageReduction;
        AddCustomStatUnsafe("RECEIVEDDAMAGEREDUCTION", crystalLionDamageReductionBonus);
    }

    [Server]
    private void DisableCrystalLionDamageReduction()
    {
        if (crystalLionDamageReductionBonus <= 0)
            return;

        AddCustomStatUnsafe("RECEIVEDDAMAGEREDUCTION", -crystalLionDamageReductionBonus);
        crystalLionDamageReductionBonus = 0;
    }

    /// <summary>
    /// stunImmunity is a shared counter. The per-pattern ref flag makes sure each pattern adds at
    /// most one to it, and Disable removes only that one.
    /// </summary>
    [Server]
    private void EnablePatternStunImmunity(ref bool applied)
    {
        if (applied)
            return;

        applied = true;
        stunImmunity++;
    }

    /// <summary>
    /// Clamped at zero, so the counter can't go negative.
    /// </summary>
    [Server]
    private void DisablePatternStunImmunity(ref bool applied)
    {
        if (!applied)
            return;

        applied = false;
        stunImmunity = Mathf.Max(0, stunImmunity - 1);
    }

    /// <summary>
    /// Resets the client-side windmill state that HookCurrentAction set to 1 when the pattern
    /// began.
    /// </summary>
    private void HookWindmillBulletHellActivatedServer(bool oldValue, bool newValue)
    {
        if (!newValue)
            windmillBulletHellStateInClient = 0;
    }

    public void ReadyAppear()
    {
        if (isServer)
            RpcReadyAppear();
    }

    public void Appear()
    {
        if (isServer)
            isAppeared = true;
    }

    /// <summary>
    /// The server tells clients to skip the intro, then sets isAppeared directly through Appear.
    /// </summary>
    public void SkipAppear()
    {
        if (isServer)
        {
            RpcSkipAppear();
            Appear();
        }
    }

    public void CreateOpeningTile()
    {
        if (isServer)
            RpcCreateOpeningTile();
    }
}
