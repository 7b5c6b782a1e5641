/*
 * Networked base for a timed status effect on a unit. On the server, Initialize scales the
 * duration and spawns the object, and OnStartServer then applies the status and creates the
 * target's HUD entry. Each server Update refreshes that HUD entry and ends the buff through
 * Destroy once the target dies or the timer runs out. Subclasses put their effect into the paired
 * ApplyStatusInner and RemoveStatusInner hooks, which the base runs again around stack and amplify
 * changes. Clients only play the start effects and move a looping effect along with Target.
 */
using Mirror;
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;
using FMODUnity;
using System.Runtime.InteropServices;

public abstract class CharacterBuff : NetworkBehaviour, IKeywordValueConvertible
{
    [Message("버프 시간 증가 효과를 무시합니다(예: 시스템 버프의 경우)")]
    public bool ignoreDurationBonus = false;

    [Header("Start Fx")]
    public GameObject startFxPrefab;
    public EventReference startFxEvent;

    [Header("Loop Fx")]
    public ELoopFxType loopFxType;
    public GameObject loopFxPrefab;

    protected GameObject loopFxObject;
    protected ElementalParticle loopElementalParticle;

    public EStickLocalPositionType stickLocalPositionType;
    public Vector3 stickPosition;


    [Header("HUD Prefab")]
    public string HUD_ID;

    public abstract string ID { get; }

    [Header("Duration")]
    public float defaultDuration = 5f;

    [SyncVar] public UnitAvatar Target;

    /// <summary>
    /// Wraps Target so that assignments go through Mirror's sync var setter with dirty bit 1;
    /// Initialize writes the field directly instead.
    /// </summary>
    public UnitAvatar NetworkTarget
    {
        get => Target;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref Target, 1uL, null);
    }

    /// <summary>
    /// Holds the buff's duration in its time value; Initialize and AddStack overwrite the 10 here
    /// from defaultDuration, and BuffTimerRatio feeds the HUD fill amount.
    /// </summary>
    Timer buffTimer = new Timer(10f);
    public float BuffDuration { get{ return buffTimer.time; } set { buffTimer.time = value; } } 
    public float BuffTimerRatio { get => buffTimer.Ratio; }

    public void CreateEffectHUD()
    {
        Target.CreateEffectHUD(HUD_ID, GetBuffHUDID());
    }
    public void RemoveEffectHUD()
    {
        Target.DestroyEffectHUD(GetBuffHUDID());
    }

    /// <summary>
    /// Key shared by every HUD call on Target (create, fill, value, destroy); an ID of "Poison"
    /// gives "Buff_Poison".
    /// </summary>
    public virtual string GetBuffHUDID()
    {
        return "Buff_" + ID;
    }




    [Header("Duration Options")]
    public bool renewDurationOnStacked = true;

    public bool IsEndBuff { get; private set; } = false;




    /// <summary>
    /// Guards ApplyStatus and RemoveStatus so that each ApplyStatusInner is matched by at most one
    /// RemoveStatusInner, even when Destroy follows a RemoveStatus and ApplyStatus pair.
    /// </summary>
    bool isStatusApplied = false;
    public float Amplified { get; private set; } = 1f;

    public int CurrentStack { get; protected set; } = 0;
    public virtual int MaxStackCount { get; } = 1;

    public Action<CharacterBuff> onDestroy;

    protected virtual void Start()
    {
        // The loop effect is created at a fixed parking position; OnUpdate_Client moves it onto
        // Target each frame and returns it to that same position once the buff ends.
        if (loopFxPrefab)
        {
            loopFxObject = Instantiate(loopFxPrefab, new Vector3(-4000f, 4000f, 0f), Quaternion.identity);
            loopElementalParticle = loopFxObject.GetComponent<ElementalParticle>();
        }
    }

    protected virtual void OnDestroy()
    {
        // Stops the elemental particle before the loop effect object is moved back to the parking
        // position and destroyed.
        if (loopFxObject)
        {
            if (loopElementalParticle)
            {
                loopElementalParticle.Stop();
                loopElementalParticle = null;
            }

            loopFxObject.transform.position = new Vector3(-4000f, 4000f, 0f);
            Destroy(loopFxObject.gameObject);
            loopFxObject = null;
        }
    }

    private void Update()
    {
        if (isServer)
        {
            OnUpdate_Server();

            // IsEndBuff stops Destroy from running twice while the 0.5 second despawn delay is
            // pending; OnUpdate_Server still runs during that window.
            if (!IsEndBuff)
            {
                // Checking IsDead first ends the buff on the frame the target dies, without
                // advancing the timer on that frame.
                if (Target.IsDead || buffTimer.Update(Time.deltaTime))
                {
                    Destroy();
                }
            }
        }

        if (isClient)
        {
            OnUpdate_Client();
        }
    }

    protected virtual void OnUpdate_Server()
    {
        // Pushes the remaining-time ratio and the stack count to the target's HUD entry on every
        // server frame.
        Target.SetEffectHUDFillAmount(GetBuffHUDID(), BuffTimerRatio);
        Target.SetEffectHUDValue(GetBuffHUDID(), CurrentStack.ToString());
    }

    protected virtual void OnUpdate_Client()
    {
        if (loopFxObject)
        {
            if (Target && !IsEndBuff)
            {
                // Mirrors the effect horizontally to match the sign of the target's x scale, so it
                // faces the same way as the unit.
                loopFxObject.transform.localScale = new Vector3(Mathf.Sign(Target.transform.localScale.x), 1f, 1f);

                SetLoopFxPositionClientside(loopFxObject, Target);
            }
            else
            {
                loopFxObject.transform.position = new Vector3(-4000f, 4000f, 0f);
            }
        }
    }

    protected virtual void SetLoopFxPositionClientside(GameObject loopFxObject, UnitAvatar target)
    {
        if (target.TopdownActor)
        {
            // The elemental particle only receives a new matrix while its ParticlePhase is 0; the
            // object itself always sits half the actor's height above the target's position.
            if (loopElementalParticle && loopElementalParticle.ParticlePhase == 0)
            {
                loopElementalParticle.SetMatrix(false, (Vector2)(target.transform.position + new Vector3(0f, target.TopdownActor.size.y * 0.5f)), target.TopdownActor.size);
            }

            loopFxObject.transform.position = target.transform.position + new Vector3(0f, target.TopdownActor.size.y * 0.5f);
        }
        else
        {
            loopFxObject.transform.position = target.transform.position;
        }
    }

    public override void OnStartServer()
    {
        base.OnStartServer();

        // Resets the timer at spawn, then applies the subclass status once through the
        // isStatusApplied guard.
        buffTimer.SetTimer(0f);
        ApplyStatus();

        // The target's owner gets the buff's icon on its effect HUD.
        if (!string.IsNullOrEmpty(HUD_ID))
        {
            CreateEffectHUD();
        }
    }

    public override void OnStartClient()
    {
        base.OnStartClient();
        // Start effects play at the centre of the target's top-down box, falling back to the buff
        // object's own position when there is no target or no TopdownActor.
        Vector3 startFxPosition;
        if (Target && Target.TopdownActor)
        {
            startFxPosition = Target.transform.position + new Vector3(0f, Target.TopdownActor.size.y * 0.5f);
        }
        else
        {
            startFxPosition = transform.position;
        }

        if (startFxPrefab)
        {
            SpriteFx.Pool.Spawn(startFxPrefab, startFxPosition);
        }

        if (!startFxEvent.IsNull)
        {
            RuntimeManager.PlayOneShot(startFxEvent, startFxPosition);
        }
    }

    [Server]
    public void Initialize(UnitAvatar caster, UnitAvatar target, float amplified = 1f)
    {
        Target = target;
        Amplified = amplified;

        // The caster's BuffDuration stat is read as a percentage: defaultDuration 5 with a stat of
        // 20 gives 5 + 5 * 20 / 100 = 6 seconds. A null caster or ignoreDurationBonus keeps the
        // plain default.
        buffTimer.time = defaultDuration;

        if (caster && !ignoreDurationBonus)
        {
            buffTimer.time += buffTimer.time * caster.GetCustomStat(ECustomStat.BuffDuration) / 100f;
        }

        CurrentStack = 1;

        // InitializeInner runs before NetworkServer.Spawn, so subclass setup is already in place
        // when OnStartServer applies the status.
        InitializeInner(target, amplified);
        NetworkServer.Spawn(gameObject);
    }

    protected virtual void InitializeInner(UnitAvatar target, float amplified) { }

    [Server]
    public void Destroy()
    { 
        // Order matters here: flag the end so Update stops checking, undo the status while Target
        // is still valid, let the subclass clean up, drop the HUD entry, notify listeners, then
        // despawn after 0.5 seconds.
        IsEndBuff = true;
        RemoveStatus();
        DestroyInner();
        if (!string.IsNullOrEmpty(HUD_ID) && Target)
        {
            RemoveEffectHUD();
        }
        onDestroy?.Invoke(this);
        StartCoroutine(DestroyDelay(0.5f));
    }

    [Server]
    public void RequestEnd()
    {
        // Does not end the buff itself; it changes the timer and leaves the ending to the server
        // Update, which calls Destroy when buffTimer.Update returns true.
        buffTimer.SetTimer(9999f);
    }

    protected virtual void DestroyInner() { }

    protected void ApplyStatus()
    {
        if (!isStatusApplied)
        {
            isStatusApplied = true;

            ApplyStatusInner();
        }
    }
    protected virtual void ApplyStatusInner() { }

    protected void RemoveStatus()
    {
        if (isStatusApplied)
        {
            isStatusApplied = false;
            RemoveStatusInner();
        }
    }
    protected virtual void RemoveStatusInner() { }

    IEnumerator DestroyDelay(float time = 0.1f)
    {
        yield return new WaitForSeconds(time);

        NetworkServer.Destroy(gameObject);
    }




    public virtual void AddStack(UnitAvatar caster)
    { 
        // Each stack recomputes the duration from defaultDuration with the caster's current bonus,
        // even when the stack count is already at the cap.
        buffTimer.time = defaultDuration;
        if (caster && !ignoreDurationBonus)
        {
            buffTimer.time += buffTimer.time * caster.GetCustomStat(ECustomStat.BuffDuration) / 100f;
        }

        if (renewDurationOnStacked)
        {
            buffTimer.SetTimer(0f);
        }


        // At the cap only the duration refresh happens: with MaxStackCount 3 and CurrentStack 3, a
        // fourth AddStack changes neither the status nor the count.
        if (CurrentStack >= MaxStackCount)
        {
            return;
        }

        // Removing before the increment and reapplying after it lets subclasses rebuild their
        // effect from the new CurrentStack instead of adding on top of the old one.
        RemoveStatus();

        CurrentStack++;

        ApplyStatus();

        Target.SetEffectHUDFillAmount(GetBuffHUDID(), BuffTimerRatio);
        Target.SetEffectHUDValue(GetBuffHUDID(), CurrentStack.ToString());
    }

    public virtual void Amplify(float amplify)
    {
        // Same remove-and-reapply pattern as AddStack, so the status is rebuilt with the new
        // Amplified factor.
        RemoveStatus();
        Amplified = amplify;
        ApplyStatus();
    }

    public virtual List<(string, string)> ConvertValue()
    {
        // Keyword pairs for text substitution; the format "0.##" drops trailing zeros, so 5
        // becomes "5" and 2.5 becomes "2.5".
        return new List<(string, string)>()
        {
            ("DURATION", defaultDuration.ToString("0.##")),
            ("STACK", MaxStackCount.ToString()),
        };
    }
}
