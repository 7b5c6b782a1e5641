using System;
using System.Collections.Generic;
using UnityEngine;
using Mirror;
using UnityEngine.Rendering;
using FMOD.Studio;
using FMODUnity;
using System.Runtime.InteropServices;

public class BreakableProp : CombatBehaviour, IRandomID
{
    #region Properties
    public PropEntity.PropType propType; 

    /// <summary>
    /// Used for specifiying the ID of this Prop, and used for store to SaveManager so it's kept outside of a running scene and go back to the same place without referencing it
    /// </summary>
    public string id = "";
    public TopdownActorRenderingMetadata TopdownActor { get; private set; }
    public TopdownRigidbody TopdownRigidbody { get; private set; }

    /// <summary>
    /// Some Prop might not be able to block projectile (eg. shadowfang bottle, no idea why it is like that) so put this in to prevent the issue
    /// </summary>
    public bool isBlockProjectile = true;

    #region HP
    [Header("HP")]

    /// <summary>
    /// Hp of this Prop   !!!!!IMPORTANT!!!!!  Try not put 0 hp Prop, because it has an unique handling 
    /// </summary>
    public float hp = 50;

    /// <summary>
    /// Maximum amount of HP
    /// </summary>
    public float MaxHP { get => maxHp; protected set => maxHp = value; }
    protected float maxHp;

    /// <summary>
    /// Percentage refering to current HP divid by maximum HP
    /// </summary>
    public float HPRatio => hp / MaxHP;

    /// <summary>
    /// Flag to determine if hp bar UI should be created or not
    /// </summary>
    public bool hasHPBar;
    private UI_PropHPBar HPBar;

    [SyncVar]
    public bool isBreakableByElemental;

    [SyncVar]
    public EDamageElementalType elementalType;

    public EDamageElementalType NetworkelementalType
    {
        get => elementalType;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref elementalType, 2uL, null);
    }

    #endregion

    /// <summary>
    /// Every other Animator on this prop that is not root (for destructable)
    /// </summary>
    public List<Animator2D_Basic> subAnimator = new List<Animator2D_Basic>();

    [Header("Animator")]
    public Animator2D_Basic animator;
    public SortingGroup sortingGroup;
    public string brokenStateSortingLayer = "Default";
    public int brokenStateSortingOrder;

    [Header("Light")]
    public GameObject connectedLight;

    #region Hit and Break
    [Header("Hit & Break")]

    /// <summary>
    /// If false it means this can't be broken by anything thus prevent user be able to perform skill on it (for now)
    /// </summary>
    [SyncVar]
    public bool CanBeBroken = true;

    public bool NetworkCanBeBroken
    {
        get => CanBeBroken;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref CanBeBroken, 4uL, null);
    }

    /// <summary>
    /// Is this prop broken?
    /// </summary>
    [SyncVar]
    public bool IsBroken;

    public bool NetworkIsBroken
    {
        get => IsBroken;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref IsBroken, 8uL, null);
    }

    /// <summary>
    /// Fragment that fly off after breaking
    /// </summary>
    public List<Unit_LibraryLivingStatue_Fragment> breakFxFragments = new List<Unit_LibraryLivingStatue_Fragment>();

    public GameObject breakFxPrefab;
    public StudioEventEmitter breakSoundEvent;

    /// <summary>
    /// Assume that the Break FX will be created on specific position based on its MeshComponent <b>(TopDownActor)</b>, if no MeshComponent detected, it will be the breakable prop position
    /// </summary>
    public bool createBreakFxOnCenterPos = true;

    /// <summary>
    /// For breakable environment that must be broken to move on, this will appear
    /// </summary>
    public GameObject brokenObjectPrefab;

    public bool turnOffColliderOnBroken;
    public Collider2D connectCollider;

    /// <summary>
    /// Destroy this prop after broken, perhaps the animation are done and not need these objects anymore
    /// </summary>
    public bool destroyOnBroken = true;

    /// <summary>
    /// Used to destroy this Prop on broken
    /// </summary>
    protected Timer destroyTimer = new Timer(2f);
    #endregion


    #region Random Drop
    [Header("Random Item")]
    public DropItemData[] droppableItems = new DropItemData[0];
    #endregion

    [Header("Camera Shake On Hit")]
    public bool shakeCameraOnHit;

    #region External Force
    [Header("External Force")]
    public Vector3 externalForce = Vector3.zero;
    public float ExternalForceDrag { get; } = 20f;
    #endregion

    #region Exp
    [Header("Exp")]
    public int exp;
    private bool isEXPAlreadyDropped;
    #endregion

    #region Sapphire
    [Header("Sapphire")]
    public int sapphire;
    private bool isSapphireAlreadyDropped;
    #endregion
    #endregion


    #region Methods
    #region UI
    public void TurnOffHPBar()
    {
        RpcTurnOffHPbar();
    }

    public void TurnOnHPBar()
    {
        RpcTurnOnHPbar();
    }

    [ClientRpc]
    void RpcTurnOffHPbar()
    {
        if (HPBar)
            HPBar.gameObject.SetActive(false);
    }

    [ClientRpc]
    void RpcTurnOnHPbar()
    {
        if (HPBar)
            HPBar.UpdateHPValue();
    }
    #endregion

    /// <summary>
    /// Clients cannot write SyncVars themselves, so they go through a Command. That Command needs
    /// the calling client to have authority over this object.
    /// </summary>
    public void SetCanBeBroken(bool value)
    {
        if (isServer)
            this.NetworkCanBeBroken = value;
        else
            CmdSetCanBeBroken(value);
    }

    #region Instantiate Method
    public event Action<BreakableProp> OnBreak;
    public event Action OnBreak_ClientSide;
    public event Action<DamageInstance> OnDamaged;
    protected override void Awake()
    {
        base.Awake();
        this.TopdownActor = GetComponent<TopdownActorRenderingMetadata>();
        this.TopdownRigidbody = GetComponent<TopdownRigidbody>();
        // MaxHP is captured from the inspector value before any damage. A prop set to 0 HP gives a
        // HPRatio of 0 divided by 0.
        maxHp = hp;
    }

    protected override void Start()
    {
        base.Start();

        if (hasHPBar)
        {
            HPBar = Instantiate(CombatManager.Instance.propHpBarPrefab, transform.position, Quaternion.identity, UIManager.Instance.GetRootFromType(EUIObjectPoolingParent.World).transform);
            HPBar.SetTarget(this);
            HPBar.gameObject.SetActive(false);
        }

        if (animator)
        {
            // The animators only switch from IDLE to BROKEN when IsBroken is true. Subclasses can
            // add further transitions by overriding GetTransition.
            animator.SetTransition(GetTransition());
        }

        foreach (Animator2D_Basic animator in subAnimator)
        {
            animator.SetTransition(GetTransition());
        }
    }

    protected virtual List<FSMTransitionMetadata> GetTransition()
    {
        return new List<FSMTransitionMetadata>()
        {
            new FSMTransitionMetadata("IDLE", "BROKEN", new FSMTransitionCriteria(()=>IsBroken), false)
        };
    }
    #endregion

    protected override void Update()
    {
        base.Update();

        if (isServer)
        {
            if (TopdownRigidbody)
            {
                // Do external forces
                externalForce = Vector3.MoveTowards(externalForce, Vector3.zero, ExternalForceDrag * Time.deltaTime);
                TopdownRigidbody.RequestMove(externalForce * Time.deltaTime);
            }

            // The prop is destroyed on the network about 2 seconds after it breaks, which gives
            // clients time to play effects. Nothing is destroyed when destroyOnBroken is false.
            if (IsBroken && destroyOnBroken)
                if (destroyTimer.Update(Time.deltaTime))
                    NetworkServer.Destroy(this.gameObject);
        }
    }

    /// <summary>
    /// Disabling the prop hides its world-space HP bar, which lives under the UI root and not under
    /// this object.
    /// </summary>
    protected void OnDisable()
    {
        if (HPBar)
            HPBar.gameObject.SetActive(false);
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        if (HPBar)
        {
            Destroy(HPBar.gameObject);
            HPBar = null;
        }
    }

    /// <summary>
    /// Do something to the damage before the damage actually apply
    /// </summary>
    /// <param name="inputDamage"></param>
    /// <returns></returns>
    public virtual float GetClampedDamage(float inputDamage)
    {
        // Overrides can change incoming damage, but the base version keeps it at 1 or more.
        return Mathf.Clamp(inputDamage, 1f, float.PositiveInfinity);
    }

    public virtual bool CheckCustomCondition(DamageInstance instance)
    {
        return true;
    }

    public override EApplyDamageResult ApplyDamage(DamageInstance instance)
    {
        // Damage is only ever applied on the server. Clients learn about it through RpcApplyDamage
        // and RpcBreak.
        if (!base.isServer)
            return EApplyDamageResult.Fail_Absolute;

        if (IsBroken)
            return EApplyDamageResult.Fail_Absolute;

        if (!CanBeBroken)
            return EApplyDamageResult.Fail_Absolute;

        if (!CheckCustomCondition(instance))
            return EApplyDamageResult.Fail_Absolute;

        // Elemental props ignore any hit whose element does not match, and report it as a block
        // rather than an absolute failure.
        if (isBreakableByElemental)
        {
            if (!instance.IsSameElementalType(elementalType))
                return EApplyDamageResult.Fail_Block;
        }

        // Damage is clamped to at least 1, so every accepted hit costs HP, even one with zero or
        // negative damage. The reported damageResult below still uses the raw value cut to an int.
        hp -= GetClampedDamage(instance.damage);

        instance.damageResult = (int)instance.damage;

        // Only a nonzero force replaces the current knockback, so hits without force leave an
        // ongoing push alone.
        if (Mathf.Abs(instance.externalForcePower) > float.Epsilon)
        {
            externalForce = instance.direction * instance.externalForcePower;
        }

        RpcApplyDamage();

        OnDamaged?.Invoke(instance);

        // Breaking happens once HP reaches zero or less. After this, IsBroken makes every later
        // ApplyDamage return early, so drops and save counts are never repeated from here.
        if (hp <= 0)
        {
            // Broken                
            // Sorting layer
            if (sortingGroup != null)
            {
                sortingGroup.sortingLayerName = brokenStateSortingLayer;
                sortingGroup.sortingOrder = brokenStateSortingOrder;
            }
            else if (animator != null)
            {
                if (animator is Animator2D_SpriteRenderer sr)
                {
                    sr.spriteRenderer.sortingLayerName = brokenStateSortingLayer;
                    sr.spriteRenderer.sortingOrder = brokenStateSortingOrder;
                }
                else if (animator is Animator2D_MultipleSpriteRenderer MsR)
                {
                    foreach (var partRenderer in MsR.spriteRenderers)
                    {
                        partRenderer.sortingLayerName = brokenStateSortingLayer;
                        partRenderer.sortingOrder = brokenStateSortingOrder;
                    }
                }
            }

            foreach (Animator2D_Basic animator in subAnimator)
            {
                if (animator is Animator2D_SpriteRenderer sr)
                {
                    sr.spriteRenderer.sortingLayerName = brokenStateSortingLayer;
                }
                else if (animator is Animator2D_MultipleSpriteRenderer MsR)
                {
                    foreach (var partRenderer in MsR.spriteRenderers)
                    {
                        partRenderer.sortingLayerName = brokenStateSortingLayer;
                        partRenderer.sortingOrder = brokenStateSortingOrder;
                    }
                }
            }

            // IsBroken has to be set before RpcBreak and before the animators' IDLE to BROKEN
            // transition checks it. Setting it also starts the destroy timer in Update.
            NetworkIsBroken = true;
            OnBreakServerside();
            RpcBreak();

            // Save the data of player destroyed on spawn info. This is used for other player join midway so they can spawn the destroyed stuff
            if (id != "")
            {
                // The key counts breaks instead of storing a flag, so a prop that breaks again in
                // the same run adds one more. This count is what lets players joining mid-run
                // spawn the prop as already destroyed.
                int count = SaveManager.CurrentRun.GetInt(id + "_BROKEN", 0);
                SaveManager.CurrentRun.SetInt(id + "_BROKEN", count + 1);
            }

            if (droppableItems.Length != 0)
            {
                // The seed is RandomID, so the server and every client holding the same id pick
                // the same drop entry. SetRandomID has to run before the prop breaks, otherwise
                // the seed is the default 0.
                System.Random random = new System.Random(RandomID);
                // random.Next(0, Length) never reaches Length, and Clamp mode also keeps the index
                // in range, so the pick is always one of the entries.
                DropItemData dropItem = droppableItems.SafeRandomAccess(random.Next(0, droppableItems.Length), ArrayExtensions.ERandomAccessType.Clamp);
                for (int i = 0; i < dropItem.quantity; i++)
                {
                    // Each loot item is seeded from the same random stream that picked the entry,
                    // so a given RandomID always yields the same pick and the same instance seeds.
                    GameObject instantiatedItem = Instantiate(Resources.Load<GameObject>("LootableItem"), this.transform.position, Quaternion.identity, this.transform.parent);
                    instantiatedItem.GetComponent<Item>().Initialize(random.Next(), dropItem.entity.id);
                    NetworkServer.Spawn(instantiatedItem);
                }
            }

            if (exp > 0)
                DropEXP(exp);

            if (sapphire > 0)
                DropSapphire(sapphire);

            OnBreak?.Invoke(this);
            
            // Call onBreakProp callback to source unit avatar
            if (instance.origin)
            {
                if(instance.origin is UnitAvatar unitAvatar)
                {
                    unitAvatar.OnBreakProp?.Invoke(this, instance);
                }
            }
        }

        // The base damage handling runs even on the breaking hit, after all of the break work
        // above.
        base.ApplyDamage(instance);

        // Do blocking on default projectile after applying damage
        if (!isBlockProjectile)
            if (instance.damageObject)
                if (instance.damageObject.TryGetComponent<Bullet>(out Bullet b))
                    return EApplyDamageResult.Fail_Pass;

        return EApplyDamageResult.Success;
    }

    /// <summary>
    /// Drop exp with partication of how many active players in the server, if there is partying
    /// </summary>
    /// <param name="exp"></param>
    public void DropEXP(int exp)
    {
        if (!isServer) return;
        // These flags make EXP and sapphire drop only once per prop, even if they are called
        // again.
        if (isEXPAlreadyDropped) return;

        isEXPAlreadyDropped = true;

        GameObject expPrefab = Resources.Load<GameObject>("Exp");
        GameObject expMiniPrefab = Resources.Load<GameObject>("ExpMini");

        // One set of orbs is spawned for each connection, so every player gets the full amount.
        // Connections without a UnitAvatar still receive orbs, but with no target and no owner.
        foreach (KeyValuePair<int, NetworkConnectionToClient> connection in NetworkServer.connections)
        {
            int parsedExp = exp;
            UnitAvatar target = null;
            if (connection.Value.identity)
            {
                target = connection.Value.identity.GetComponent<UnitAvatar>();
            }

            if (target)
            {
                // The EXPDrop stat is a percent bonus and is rounded toward zero. For example, 50
                // EXP at 20% gives 50 + 10 = 60.
                parsedExp += (int)(parsedExp * (target.GetCustomStat(ECustomStat.EXPDrop) / 100f));
            }

            // Each player's EXP is split into orbs worth 100 each, plus one smaller orb for the
            // remainder. For example, 250 becomes 100, 100 and 50, and the 50 uses the mini
            // prefab.
            for (int i = parsedExp; i > 0; i -= 100)
            {
                int actualExp = Mathf.Min(i, 100);
                GameObject prefab = actualExp < 100 ? expMiniPrefab : expPrefab;

                Vector3 pos = transform.position;
                pos.z = 0;
                GameObject inst = Instantiate(prefab, pos, Quaternion.identity);
                Exp expOrb = inst.GetComponent<Exp>();
                expOrb.target = target;
                expOrb.amount = actualExp;
                // Each orb is owned by its receiving player's object, so that client has authority
                // over it.
                NetworkServer.Spawn(inst, target ? target.gameObject : null);
                expOrb.AddPhysicalForce(UnityEngine.Random.insideUnitCircle * 3f, UnityEngine.Random.Range(3f, 5f));
            }
        }
    }

    public void DropSapphire(int sapphire)
    {
        if (!isServer) return;
        if (isSapphireAlreadyDropped) return;

        isSapphireAlreadyDropped = true;

        // Every connected player who has a PlayerSpawner gets the full sapphire amount added, not
        // a share of it.
        foreach (var conn in NetworkServer.connections.Values)
        {
            if (conn.identity)
            {
                PlayerSpawner player = conn.identity.GetComponent<PlayerSpawner>();
                if (player)
                {

                    // Assigning through the Network setter makes the new total sync to clients.
                    player.NetworksapphireInRun = player.sapphireInRun + sapphire;

                    TargetShowSapphireParticle(conn, player.PlayerAvatar, sapphire);
                }
            }
        }
    }

    [TargetRpc]
    private void TargetShowSapphireParticle(NetworkConnectionToClient conn, PlayerAvatar player, int amount)
    {
        // The particle shows only on the receiving client, placed randomly about one unit above
        // that player.
        var particlePos = player.transform.position + new Vector3(UnityEngine.Random.insideUnitCircle.x, UnityEngine.Random.insideUnitCircle.y + 1, 0);
        UI_DamageParticle particle = UIManager.Pool.Spawn<UI_DamageParticle>(particlePos);
        particle.SetDamage($"<sprite=\"Keyword\" name=Sapphire> +{amount}", Color.white);
    }

    #region RPC
    [ClientRpc]
    void RpcApplyDamage()
    {
        if (HPBar)
        {
            HPBar.UpdateHPValue();
        }

        if (shakeCameraOnHit)
        {
            GameCamera.Instance.targetTracker.CreateCameraShaking(transform.position, EShakeCameraType.Continous,
            new Vector2(0.0625f, 0.03125f), 0.125f, 1f);
        }

    }

    [ClientRpc]
    void RpcBreak()
    {
        OnRpcBreak();
    }

    /// <summary>
    /// Called additionally by <b>RpcBreak()</b> so when inheriting and use custom RPC, this method can be used the most
    /// </summary>
    protected virtual void OnRpcBreak()
    {
        // This assumes connectCollider is set whenever turnOffColliderOnBroken is on.
        if (turnOffColliderOnBroken)
            connectCollider.enabled = false;

        if (breakFxPrefab)
        {
            SpriteFx breakFx = SpriteFx.Pool.Spawn(breakFxPrefab, transform.position);

            if (this.TopdownActor != null)
            {
                if (createBreakFxOnCenterPos)
                    breakFx.SetBodyYPos(TopdownActor.CenterYPos);
                else
                    breakFx.SetBodyYPos(TopdownActor.YPos);
            }
        }

        if (breakSoundEvent)
            breakSoundEvent.Play();

        if (HPBar)
            HPBar.gameObject.SetActive(false);

        // Fragment
        foreach (Unit_LibraryLivingStatue_Fragment fr in breakFxFragments)
        {
            // Fragments are moved out from under the prop first, so they outlive its destruction.
            fr.transform.SetParent(transform.parent);
            fr.gameObject.SetActive(true);
        }

        if (brokenObjectPrefab)
        {
            // Assign the chunk
            Transform targetChunk = null;

            // find the parent chunk of this entity
            foreach (var chunk in FloorGenerator.FloorGenerators)
            {
                Vector3 diff = chunk.transform.position - transform.position;
                if (Mathf.Abs(diff.x) > 250) continue;
                if (Mathf.Abs(diff.y) > 250) continue;
                targetChunk = chunk.transform;
                break;
            }


            Instantiate(brokenObjectPrefab, transform.position, Quaternion.identity, targetChunk);
        }

        if (connectedLight)
        {
            connectedLight.SetActive(false);
        }

        OnBreak_ClientSide?.Invoke();
    }

    /// <summary>
    /// Called on the server when this prop breaks, so inheriting classes can add their own handling
    /// </summary>
    protected virtual void OnBreakServerside()
    {

    }

    #endregion

    /// <summary>
    /// BreakForce does the break work locally and does not call RpcBreak. Because of that, clients
    /// only see IsBroken sync, and collider, light and broken-object handling is skipped. It also
    /// drops no EXP or sapphire and does not call OnBreakProp.
    /// </summary>
    public virtual void BreakForce()
    {
        if (this.IsBroken)
            return;

        hp = 0;

        if (HPBar)
        {
            HPBar.UpdateHPValue();
        }

        NetworkIsBroken = true;
        OnBreakServerside();

        if (breakFxPrefab)
        {
            SpriteFx breakFx = SpriteFx.Pool.Spawn(breakFxPrefab, transform.position);

            if(this.TopdownActor != null)
            {
                if (createBreakFxOnCenterPos)
                    breakFx.SetBodyYPos(TopdownActor.CenterYPos);
                else
                    breakFx.SetBodyYPos(TopdownActor.YPos);
            }
        }

        if (breakSoundEvent)
            breakSoundEvent.Play();

        if (this.id != "")
        {
            int count = SaveManager.CurrentRun.GetInt(this.id + "_BROKEN", 0);
            SaveManager.CurrentRun.SetInt(this.id + "_BROKEN", count + 1);
        }

        // Fragment
        foreach (Unit_LibraryLivingStatue_Fragment fr in breakFxFragments)
        {
            fr.transform.SetParent(transform.parent);
            fr.gameObject.SetActive(true);
        }

        if (droppableItems.Length != 0)
        {
            System.Random random = new System.Random(RandomID);
            DropItemData dropItem = droppableItems.SafeRandomAccess(random.Next(0, droppableItems.Length), ArrayExtensions.ERandomAccessType.Clamp);
            for (int i = 0; i < dropItem.quantity; i++)
            {
                GameObject instantiatedItem = Instantiate(Resources.Load<GameObject>("LootableItem"), this.transform.position, Quaternion.identity, this.transform.parent);
                // Item seeds here come from ItemDatabase.GenerateInstanceID, not random.Next as in
                // ApplyDamage, so the two ways of breaking give different instance ids.
                instantiatedItem.GetComponent<Item>().Initialize(ItemDatabase.GenerateInstanceID(random), dropItem.entity.id);
                NetworkServer.Spawn(instantiatedItem);
            }
        }

        OnBreak?.Invoke(this);

        if (HPBar)
            HPBar.gameObject.SetActive(false);
    }

    //Use for RNG in this prop (when dropping item for example). Must be setup on server and client ASAP.
    public void SetRandomID(int id)
    {
        this.randomID = id;
    }
    private int randomID;
    public int RandomID { get => randomID; }

    #endregion

    [Command]
    void CmdSetCanBeBroken(bool value)
    {
        this.NetworkCanBeBroken = value;
    }

    [Serializable]
    public struct DropItemData
    {
        public ItemEntity entity;
        public int quantity;
    }
}
