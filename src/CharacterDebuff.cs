/*
 * Base class for a networked, timed status effect on a unit. The server calls InitializeAndSpawn
 * to set the target, attacker, duration and first stack, then spawns the object; OnStartServer
 * applies the status and creates the target's HUD icon. Each server Update refreshes the icon,
 * advances the timer and calls Destroy once the timer reports expiry or the target is dead.
 * Clients play the start sound and effect, create a loop effect that follows the target, and show
 * a stack widget only when the local camera observes the attacker. Subclasses customise behaviour
 * through the Inner hooks, which ApplyStatus and RemoveStatus keep paired through isStatusApplied.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using FMODUnity;
using Mirror;
using UnityEngine;
using System.Runtime.InteropServices;

public abstract class CharacterDebuff : NetworkBehaviour, IKeywordValueConvertible
{
    public UI_BuffStack buffStackUIPrefab;
    
    private UI_BuffStack buffStackUI;
    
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

    [Header("Duration")]
    public float defaultDuration = 5f;
    /// <summary>
    /// Its time field is overwritten with the computed duration in InitializeAndSpawn; SetTimer(0)
    /// resets it, and RequestEnd sets it to 9999.
    /// </summary>
    private Timer buffTimer = new Timer(10f);
    public bool renewDurationOnStacked = true;

    [Header("Stack")] 
    [SyncVar] public sbyte CurrentStack;

    /// <summary>
    /// Writing through this property marks dirty bit 1 so Mirror sends the stack count to clients;
    /// Target and Attacker use bits 2 and 4, and Burn's SyncVar continues with 8.
    /// </summary>
    public sbyte NetworkCurrentStack
    {
        get => CurrentStack;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref CurrentStack, 1uL, null);
    }

    public virtual int MaxStackCount { get; } = 1;

    [SyncVar] public UnitAvatar Target;

    public UnitAvatar NetworkTarget
    {
        get => Target;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref Target, 2uL, null);
    }

    [SyncVar] public UnitAvatar Attacker;

    public UnitAvatar NetworkAttacker
    {
        get => Attacker;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref Attacker, 4uL, null);
    }

    /// <summary>
    /// Kept on the server only: it is not a SyncVar, and only InitializeAndSpawn and Amplify change
    /// it.
    /// </summary>
    public float Amplified { get; private set; } = 1f;

    /// <summary>
    /// Guards ApplyStatus and RemoveStatus so each Inner hook runs once per application, however
    /// often those methods are called.
    /// </summary>
    private bool isStatusApplied;

    public Action<CharacterDebuff> onDestroy;

    public abstract string ID { get; }
    
    public virtual bool DenySameID { get => false; }

    public virtual bool CompareID(string id)
    {
        return ID == id;
    }

    public float BuffDuration {
        get => buffTimer.time;
    }

    public float BuffTimerRatio {
        get => buffTimer.Ratio;
    }

    public void CreateEffectHUD()
    {
        // The HUD entry is keyed by GetBuffHUDID, which is "Buff_" plus ID unless overridden, so
        // fill updates and removal find the same icon.
        NetworkTarget.CreateEffectHUD(HUD_ID, GetBuffHUDID());
    }

    public void RemoveEffectHUD()
    {
        NetworkTarget.DestroyEffectHUD(GetBuffHUDID());
    }

    public virtual string GetBuffHUDID()
    {
        return "Buff_" + ID;
    }

    public bool IsEndBuff { get; private set; }
    protected bool IsSpawnFinalized { get; private set; }

    protected virtual void Start()
    {
    }
    
    protected virtual void OnDestroy()
    {
        // The loop effect is a separate scene object, so it is stopped and moved off-screen before
        // being destroyed along with the debuff.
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
        // On a host, both the server and client branches run in the same frame.
        if (isServer)
        {
            OnUpdate_Server();

            // IsEndBuff prevents repeated Destroy calls during the 0.5 second delay before
            // despawn.
            if (!IsEndBuff)
            {
                if (NetworkTarget.IsDead || buffTimer.Update(Time.deltaTime))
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
        NetworkTarget.SetEffectHUDFillAmount(GetBuffHUDID(), BuffTimerRatio);
        NetworkTarget.SetEffectHUDValue(GetBuffHUDID(), CurrentStack.ToString());
    }

    protected virtual void OnUpdate_Client()
    {
        if (loopFxObject)
        {
            if (NetworkTarget && !IsEndBuff)
            {
                // Mirrors the effect horizontally to match the target's facing, taken from the
                // sign of its x scale.
                loopFxObject.transform.localScale = new Vector3(Mathf.Sign(NetworkTarget.transform.localScale.x), 1f, 1f);
                SetLoopFxPositionClientside(loopFxObject, NetworkTarget);
            }
            else
            {
                // With no target, or after the end, the effect is parked off-screen and the stack
                // widget is hidden rather than destroyed.
                loopFxObject.transform.position = new Vector3(-4000f, 4000f, 0f);

                if (buffStackUI && buffStackUI.gameObject.activeSelf)
                {
                    buffStackUI.gameObject.SetActive(false);
                }
            }
        }

        if (NetworkTarget)
        {
            transform.position = NetworkTarget.transform.position;
        }
    }
    
    protected virtual void SetLoopFxPositionClientside(GameObject loopFxObject, UnitAvatar target)
    {
        if (target.TopdownActor)
        {
            // ElementalParticle is given the target's centre and size only while it is in phase 0.
            if (loopElementalParticle && loopElementalParticle.ParticlePhase == 0)
            {
                loopElementalParticle.SetMatrix(false, target.transform.position + new Vector3(0f, target.TopdownActor.size.y * 0.5f), target.TopdownActor.size);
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
        
        // Resets the timer to zero so the duration set in InitializeAndSpawn counts from spawn.
        buffTimer.SetTimer(0f);
                
        ApplyStatus();

        // The target's owner gets the debuff's icon on its effect HUD.
        if (!string.IsNullOrEmpty(HUD_ID))
        {
            CreateEffectHUD();
        }
    }

    public override void OnStartClient()
    {
        base.OnStartClient();

        Vector3 pos;
        
        if (NetworkTarget && NetworkTarget.TopdownActor)
        {
            pos = NetworkTarget.transform.position + new Vector3(0f, NetworkTarget.TopdownActor.size.y * 0.5f);
        }
        else
        {
            pos = transform.position;
        }

        if (!startFxEvent.IsNull)
        {
            RuntimeManager.PlayOneShot(startFxEvent, pos);
        }
        
        // The stack widget appears only for the client whose camera observer is the attacker,
        // parented to the target's stack UI anchor.
        if (NetworkTarget && buffStackUIPrefab && NetworkAttacker && GameCamera.Instance && GameCamera.Instance.Observer == NetworkAttacker)
        {
            GameObject parent = NetworkTarget.GetBuffStackUIParentInstance();
            
            if (parent)
            {
                UI_BuffStack stack = Instantiate(buffStackUIPrefab, parent.transform);
                
                stack.Initialize(this);
                buffStackUI = stack;
            }
        }
        
        CreateLoopFx();
        CreateStartFx(pos);
    }

    public override void OnStopClient()
    {
        base.OnStopClient();
        
        if (buffStackUI)
        {
            Destroy(buffStackUI.gameObject);
            buffStackUI = null;
        }
    }

    protected virtual void CreateStartFx(Vector3 pos)
    {
        if (startFxPrefab)
        {
            SpriteFx.Pool.Spawn(startFxPrefab, pos, null);
        }
    }

    [Server]
    public void InitializeAndSpawn(UnitAvatar attacker, UnitAvatar target, float amplified = 1f)
    {
        if (!NetworkServer.active)
        {
            Debug.LogWarning("[Server] function 'System.Void CharacterDebuff::InitializeAndSpawn(UnitAvatar,UnitAvatar,System.Single)' called when server was not active");
            return;
        }
        NetworkTarget = target;
        NetworkAttacker = attacker;
        Amplified = amplified;

        // Worked example: a 5 second base, no additional duration and a 20 percent bonus stat give
        // a 6 second timer.
        float defaultDuration = this.defaultDuration + GetAdditionalDuration(attacker);
        float bonusPercent = GetBonusPercent(attacker);
        buffTimer.time = defaultDuration * (1f + bonusPercent / 100f);

        // The first stack comes from AddStackInner, which subclasses may enlarge, and is then
        // clamped to MaxStackCount.
        NetworkCurrentStack = 0;
        AddStackInner();

        if (CurrentStack > MaxStackCount)
        {
            NetworkCurrentStack = (sbyte)MaxStackCount;
        }

        InitializeInner(attacker, target, amplified, defaultDuration, bonusPercent);

        // The synced target, attacker and stack are set before Spawn, so the initial spawn state
        // carries them; OnSpawnFinalized runs only after spawning.
        NetworkServer.Spawn(gameObject);

        OnSpawnFinalized();
    }

    protected virtual void InitializeInner(UnitAvatar caster, UnitAvatar target, float amplified, float defaultDuration, float durationBonusPercent)
    {
    }

    protected virtual void OnSpawnFinalized()
    {
        IsSpawnFinalized = true;
    }
    
    protected virtual void CreateLoopFx()
    {
        // Any previous loop effect is destroyed first, so recreating it, as Burn's hook does,
        // never leaves two effects.
        DestroyLoopFx();
        
        if (loopFxPrefab)
        {
            loopFxObject = Instantiate(loopFxPrefab, new Vector3(-4000f, 4000f, 0f), Quaternion.identity);
            loopElementalParticle = loopFxObject.GetComponent<ElementalParticle>();
        }
    }
    
    protected void DestroyLoopFx()
    {
        if (loopFxObject)
        {
            Destroy(loopFxObject.gameObject);
            loopFxObject = null;
        }
    }

    [Server]
    public void Destroy()
    {
        if (!NetworkServer.active)
        {
            Debug.LogWarning("[Server] function 'System.Void CharacterDebuff::Destroy()' called when server was not active");
            return;
        }
        
        // Set first so Update stops checking for expiry. Status removal, subclass cleanup, HUD
        // removal and the onDestroy callback then run before the object is despawned 0.5 seconds
        // later.
        IsEndBuff = true;
        
        RemoveStatus();
        DestroyInner();

        if (!string.IsNullOrEmpty(HUD_ID) && NetworkTarget)
        {
            RemoveEffectHUD();
        }
        
        onDestroy?.Invoke(this);
        
        StartCoroutine(DestroyDelay(0.5f));
    }

    [Server]
    public void RequestEnd()
    {
        if (!NetworkServer.active)
        {
            Debug.LogWarning("[Server] function 'System.Void CharacterDebuff::RequestEnd()' called when server was not active");
            return;
        }

        // Ends the debuff through the timer instead of destroying it directly; AddStack treats a
        // reading of 9998 or more as this ended state and refuses further stacks.
        buffTimer.SetTimer(9999f);
    }

    protected virtual void DestroyInner()
    {
    }

    protected void ApplyStatus()
    {
        if (!isStatusApplied)
        {
            isStatusApplied = true;
            
            ApplyStatusInner();
        }
    }

    protected virtual void ApplyStatusInner()
    {
    }
    
    protected void RemoveStatus()
    {
        if (isStatusApplied)
        {
            isStatusApplied = false;
            
            RemoveStatusInner();
        }
    }

    protected virtual void RemoveStatusInner()
    {
    }

    private IEnumerator DestroyDelay(float time = 0.1f)
    {
        yield return new WaitForSeconds(time);

        NetworkServer.Destroy(gameObject);
    }

    public virtual void AddStack()
    {
        if (buffTimer.GetTimer() >= 9998f)
        {
            Debug.LogError($"This Buff is expired: {buffTimer.GetTimer()}");
            return;
        }
        
        // Duration is renewed before the max-stack check, so stacking an already full debuff still
        // refreshes its duration.
        if (renewDurationOnStacked)
        {
            float defaultDuration = this.defaultDuration + GetAdditionalDuration(NetworkAttacker);
            float bonusPercent = GetBonusPercent(NetworkAttacker);;
            
            RefreshDurationTimer(defaultDuration, bonusPercent);
        }
        
        if (CurrentStack >= MaxStackCount)
        {
            AddStackFailedByMaxStackCount();
            return;
        }

        // Status is removed and reapplied around the stack change so that ApplyStatusInner sees
        // the new stack count.
        RemoveStatus();

        AddStackInner();

        if (CurrentStack > MaxStackCount)
        {
            NetworkCurrentStack = (sbyte)MaxStackCount;
        }

        ApplyStatus();
        
        NetworkTarget.SetEffectHUDFillAmount(GetBuffHUDID(), BuffTimerRatio);
        NetworkTarget.SetEffectHUDValue(GetBuffHUDID(), CurrentStack.ToString());
    }

    protected virtual void AddStackInner()
    {
        NetworkCurrentStack = (sbyte) (CurrentStack + 1);
    }

    protected virtual void AddStackFailedByMaxStackCount()
    {
    }

    public virtual void RefreshDurationTimer(float defaultDuration, float bonusPercent)
    {
        // The base version ignores both arguments and only resets the timer to zero.
        buffTimer.SetTimer(0f);
    }

    public virtual void Amplify(float amplify)
    {
        // Removing first lets RemoveStatusInner undo its effects with the old Amplified value
        // before the new value is applied.
        RemoveStatus();
        Amplified = amplify;
        ApplyStatus();
    }

    protected virtual float GetAdditionalDuration(UnitAvatar attacker)
    {
        return 0f;
    }

    protected virtual float GetBonusPercent(UnitAvatar attacker)
    {
        // Percent bonus from the attacker's DebuffDuration stat; with no attacker there is no
        // bonus.
        if (attacker)
        {
            return attacker.GetCustomStat(ECustomStat.DebuffDuration);
        }
        else
        {
            return 0f;
        }
    }

    public virtual List<(string, string)> ConvertValue()
    {
        // Formats with at most two decimals, so 5 becomes "5" and 2.5 becomes "2.5".
        return new List<(string, string)>{("DURATION", defaultDuration.ToString("0.##"))};
    }
}
