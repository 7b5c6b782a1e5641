/*
 * A player-house prop that advances through build steps and only takes damage from one weapon once
 * built far enough. On the server, Update copies the run's wood delivery count into the synced
 * currentStep for steps 0 and 1, and moves step 2 to 3 once HP falls below half. GetTransition
 * turns these steps, and optionally the broken state, into the shadow animator's transitions.
 * ApplyDamage rejects hits unless the step, the destiny switch and the attacker's current weapon
 * all allow it. Damage and break handlers, subscribed in OnStartServer, set switches, run client
 * effects and may save.
 */
using System.Collections.Generic;
using FMODUnity;
using Miniscript;
using Mirror;
using UnityEngine;
using System.Runtime.InteropServices;

public class BreakableProp_DamagedPlayerHouse : BreakableProp
{
    [Header("Player House")]
    public WeaponEntity targetWeapon;
    public bool canBreakByDestinySwitch;
    public string destinySwitchNameForBreak = "";
    public GameObject fxPrefab;
    public bool useBrokenAnimation;
    public Animator2D_SpriteRenderer shadowAnimator;

    [Header("Switch")] 
    public bool sendHitSwitchOnDamaged = true;
    public string hitSwitchName = "Attack_PlayerHouse";
    public string rebuildSwitchName = "RebuildDone";
    public string destinySwitchName = "";
    public bool setDestinySwitchOnBreak_ServerOlny;
    
    [Header("mini Fx")]
    public GameObject buildFx_L_Prefab;
    public GameObject buildFx_M_Prefab;
    public GameObject buildFx_S_Prefab;

    [SyncVar]
    public int currentStep;

    /// <summary>
    /// Assign through this property, not currentStep, so Mirror's SyncVar setter marks the change
    /// for replication.
    /// </summary>
    public int NetworkcurrentStep
    {
        get => currentStep;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref currentStep, 16uL, null);
    }

    /// <summary>
    /// Interval for polling the wood delivery count in Update.
    /// </summary>
    Timer delayTimer = new Timer(0.1f);
    /// <summary>
    /// Throttle for the hit switch; Update advances it on the server only.
    /// </summary>
    Timer hitSwitchDelay = new Timer(1f);
    
    [Header("lore")]
    public DestinyQuestEntity relatedQuest;
    public Interactable loreObj;

    /// <summary>
    /// Each hop tests only its own threshold, so a step that jumps from 0 to 3 satisfies every
    /// transition from IDLE through STEP3.
    /// </summary>
    protected override List<FSMTransitionMetadata> GetTransition()
    {
        List<FSMTransitionMetadata> result = new List<FSMTransitionMetadata>
        {
            new FSMTransitionMetadata("IDLE", "STEP1", new FSMTransitionCriteria(() => currentStep >= 1)),
            new FSMTransitionMetadata("STEP1", "STEP2", new FSMTransitionCriteria(() => currentStep >= 2)),
            new FSMTransitionMetadata("STEP2", "STEP3", new FSMTransitionCriteria(() => currentStep >= 3)),
            new FSMTransitionMetadata("STEP3", "STEP4", new FSMTransitionCriteria(() => currentStep >= 4))
        };

        if(useBrokenAnimation)
        {
            // With useBrokenAnimation, every step state can leave for BROKEN once the prop breaks.
            result.Add(new FSMTransitionMetadata("IDLE", "BROKEN", new FSMTransitionCriteria(() => IsBroken)));
            result.Add(new FSMTransitionMetadata("STEP1", "BROKEN", new FSMTransitionCriteria(() => IsBroken)));
            result.Add(new FSMTransitionMetadata("STEP2", "BROKEN", new FSMTransitionCriteria(() => IsBroken)));
            result.Add(new FSMTransitionMetadata("STEP3", "BROKEN", new FSMTransitionCriteria(() => IsBroken)));
            result.Add(new FSMTransitionMetadata("STEP4", "BROKEN", new FSMTransitionCriteria(() => IsBroken)));
        }

        return result;
    }

    public override void OnStartServer()
    {
        base.OnStartServer();
        // Subscribed on the server only; OnStopServer removes both handlers.
        OnDamaged += BreakableProp_DamagedPlayerHouse_OnDamaged;

        OnBreak += BreakableProp_DamagedPlayerHouse_OnBreak;

        if(loreObj != null)
        {
            loreObj.CheckInteractable += LoreObj_CheckInteractable;
        }
    }

    bool LoreObj_CheckInteractable()
    {
        // The lore object can be used only while its related quest is not in progress for the
        // camera observer's QuestController.
        return GameCamera.Instance.Observer.GetComponent<QuestController>().IsDoingQuest(relatedQuest.id) == false;
    }

    public override void OnStopServer()
    {
        base.OnStopServer();
        OnDamaged -= BreakableProp_DamagedPlayerHouse_OnDamaged;

        OnBreak -= BreakableProp_DamagedPlayerHouse_OnBreak;
    }

    protected override void Start()
    {
        base.Start();

        if(shadowAnimator != null)
        {shadowAnimator.SetTransition(GetTransition());}

        destroyTimer.SetTimer(0.5f);
    }

    private void BreakableProp_DamagedPlayerHouse_OnDamaged(DamageInstance obj)
    {
        if(sendHitSwitchOnDamaged)
        {
            // Check reads the timer Update advances; setting Ratio to 0 restarts it, so a burst of
            // hits sets the switch once and then waits for the timer again.
            if(hitSwitchDelay.Check())
            {
                SwitchManager.SetSwitch(hitSwitchName, true);
                hitSwitchDelay.Ratio = 0;
            }
        }
    }

    private void BreakableProp_DamagedPlayerHouse_OnBreak(BreakableProp obj)
    {
        // Runs on the server when the prop breaks; the RPCs replay the break and transform effects
        // on every client.
        RpcBreakEffect();
        RpcSetTransformEffect();

        if(setDestinySwitchOnBreak_ServerOlny)
        {
            SwitchManager.SetDestinySwitch(destinySwitchName, true);
            SaveManager.Save();
        }
    }

    public FMODUnity.StudioEventEmitter breakSoundEvent2;

    [ClientRpc]
    void RpcBreakEffect()
    {
        // Each client sets the rebuild switch locally as the break effect plays.
        SwitchManager.SetSwitch(rebuildSwitchName, true);

        GameCamera.Instance.targetTracker.CreateCameraShaking(transform.position, EShakeCameraType.Impact, Vector2.right * 3f/16, 0.2f, 1);

        if(breakSoundEvent2)
        {
            breakSoundEvent2.Play();
        }
    }

    protected override void Update()
    {
        base.Update();

        if(isServer)
        {
            hitSwitchDelay.AddTimer(Time.deltaTime);

            // Steps 0 and 1 follow the delivery count: every 0.1 s the count is copied in, so a
            // count of 2 moves to step 2 and polling stops. A count above 2 lands in default and
            // is kept. Step 2 rises to 3 only once HPRatio drops below 0.5; steps 3 and up are not
            // changed here.
            switch (currentStep)
            {
                case 0:
                case 1:
                    if(delayTimer.Update(Time.deltaTime))
                    {
                        int count = SaveManager.CurrentRun.GetInt("WOOD_DELIVERY_COUNT", 0);
                        NetworkcurrentStep = count;
                    }
                    break;
                case 2:
                    if(HPRatio < 0.5f)
                        NetworkcurrentStep = currentStep + 1;
                    break;
                default:
                    break;
            }
        }
    }

    public override EApplyDamageResult ApplyDamage(DamageInstance instance)
    {
        // Checks run in order, and any failure rejects the whole hit before base damage is
        // applied.
        if(isServer == false || IsBroken == true)
        return EApplyDamageResult.Fail_Absolute;

        if(canBreakByDestinySwitch && SwitchManager.GetDestinySwitch(destinySwitchNameForBreak) == false)
        {
            return EApplyDamageResult.Fail_Absolute;
        }

        // Below step 2, fewer than two deliveries, the house cannot be hit at all.
        if(currentStep < 2)
        {
            return EApplyDamageResult.Fail_Absolute;
        }

        if(instance.origin == null)
        {
            return EApplyDamageResult.Fail_Absolute;
        }

        // Only a UnitAvatar whose WeaponControllerSimple currently holds the weapon matching
        // targetWeapon.id may deal damage; every other origin fails.
        if(instance.origin is UnitAvatar)
        {
            var weapon = (instance.origin as UnitAvatar).GetComponent<WeaponControllerSimple>();
            if(weapon == null || weapon.currentWeapon == null || weapon.currentWeapon.entityId != targetWeapon.id)
            {
                return EApplyDamageResult.Fail_Absolute;
            }
        }
        else
        {return EApplyDamageResult.Fail_Absolute;}

        var result = base.ApplyDamage(instance);
        
        // Build particles appear only for hits the base class accepted.
        if(result == EApplyDamageResult.Success)
        {
            RpcCreateBuildFx(instance.damagePoint);
        }

        return result;
    }

    [ClientRpc]
    void RpcCreateBuildFx(Vector3 point)
    {
        // One large, two medium and three small particles burst from the hit point in random
        // directions over the full circle, with faster speed ranges for smaller particles.
        SpriteFx fx = SpriteFx.Pool.Spawn(buildFx_L_Prefab, point + Vector3.down * 0.0001f);
        SimpleMover fxMover = fx.GetComponent<SimpleMover>();
        fx.animationSpeed = Random.Range(4.5f, 5.5f);
        fxMover.moveAngle = Random.Range(0f,360f);
        fxMover.moveSpeed = Random.Range(0.25f,0.5f);

        for (int i = 0; i < 2; i++)
        {
            SpriteFx _fx = SpriteFx.Pool.Spawn(buildFx_M_Prefab, point + Vector3.down * 0.0001f);
            SimpleMover _fxMover = _fx.GetComponent<SimpleMover>();
            _fx.animationSpeed = Random.Range(2f, 3.25f);
            _fxMover.moveAngle = Random.Range(0f,360f);
            _fxMover.moveSpeed = Random.Range(0.375f,1);
        }

        for (int i = 0; i < 3; i++)
        {
            SpriteFx _fx = SpriteFx.Pool.Spawn(buildFx_S_Prefab, point + Vector3.down * 0.0001f);
            SimpleMover _fxMover = _fx.GetComponent<SimpleMover>();
            _fx.animationSpeed = Random.Range(1.75f, 3.25f);
            _fxMover.moveAngle = Random.Range(0f,360f);
            _fxMover.moveSpeed = Random.Range(0.5f,1.5f);
        }
        
    }

    /// <summary>
    /// Server-side entry point for playing the transform effect on every client; client calls do
    /// nothing.
    /// </summary>
    public void CreateTransformFx()
    {
        if(isServer == false)
        return;

        RpcSetTransformEffect();
    }

    [ClientRpc]
    void RpcSetTransformEffect()
    {
        SpriteFx.Pool.Spawn(fxPrefab, transform.position + Vector3.down * 0.0001f);
        GameCamera.Instance.targetTracker.CreateCameraShaking(transform.position, EShakeCameraType.Impact, Vector2.right * 3f/16, 0.2f, 1);

        // Particles gather around a point half a unit above the prop.
        Vector3 fxSpawnCenter = transform.position + Vector3.up * 1f/2;

        Vector3 randomDist = Random.insideUnitCircle;
        // Scaling y by 0.4 flattens the circle of offsets into a wide ellipse.
        randomDist.y *= 0.4f;

        {
            SpriteFx newFx = SpriteFx.Pool.Spawn(buildFx_L_Prefab, fxSpawnCenter + randomDist * 0.5f);
            newFx.animationSpeed = 3.5f + Random.Range(-0.5f, 0.5f);
            SimpleMover newFxMover = newFx.GetComponent<SimpleMover>();
            Vector3 centerToFx = newFx.transform.position - fxSpawnCenter;
            // Each particle moves outward from the center, with up to 20 degrees of random spread.
            newFxMover.moveAngle = BratavexUtility.GetAngle(centerToFx) + Random.Range(-20f,20f);
            newFxMover.moveSpeed = Random.Range(0.25f,0.5f);
        }

        for (int i = 0; i < 2; i++)
        {
            // Each medium particle picks a side at random, -90 or 90 degrees plus up to 15 degrees
            // of jitter, at half a unit out.
            Vector3 randomDist2 = BratavexUtility.GetVector3FromAngle((Random.Range(0,2) == 0 ? -1 : 1) * 90 + Random.Range(-15f,15f));
            randomDist2.y *= 0.4f;
            
            SpriteFx newFx = SpriteFx.Pool.Spawn(buildFx_M_Prefab, fxSpawnCenter + randomDist2 * 0.5f);
            newFx.animationSpeed = 3f + Random.Range(-0.5f, 0.5f);
            SimpleMover newFxMover = newFx.GetComponent<SimpleMover>();
            Vector3 centerToFx = newFx.transform.position - fxSpawnCenter;
            newFxMover.moveAngle = BratavexUtility.GetAngle(centerToFx) + Random.Range(-20f,20f);
            newFxMover.moveSpeed = Random.Range(0.375f,0.75f);
        }

        // Random.Range with ints excludes its upper bound, so there are 3 or 4 small particles and
        // randInt is 0 or 1.
        int smallFxCount = 3 + Random.Range(0,2);
        int randInt = Random.Range(0,2);
        for (int i = 0; i < smallFxCount; i++)
        {
            // Sides alternate from a random start: with randInt 0, i = 0, 1, 2 give -90, 90, -90
            // degrees, each with up to 30 degrees of jitter, placed 1.25 units out.
            Vector3 randomDist2 = BratavexUtility.GetVector3FromAngle((((randInt + i)%2 == 0 ? -1 : 1) * 90) + Random.Range(-30f,30f));
            randomDist2.y *= 0.4f;
            
            SpriteFx newFx = SpriteFx.Pool.Spawn(buildFx_S_Prefab, fxSpawnCenter + randomDist2 * 1.25f);
            newFx.animationSpeed = 2.5f + Random.Range(-0.5f, 0.5f);
            SimpleMover newFxMover = newFx.GetComponent<SimpleMover>();
            Vector3 centerToFx = newFx.transform.position - fxSpawnCenter;
            newFxMover.moveAngle = BratavexUtility.GetAngle(centerToFx) + Random.Range(-20f,20f);
            newFxMover.moveSpeed = Random.Range(0.75f,1f);
        }
    }
}
