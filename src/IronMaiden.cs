/*
 * A once-only prop that trades a percentage of a player's max HP for a sephirite reward, while a
 * nearby vampire bat owner is alive and out of battle. On each tick of searchOwnerTimer, Update
 * scans CombatManager's creatures for a Unit_VampireBat within 8 units. Once it has an owner, it
 * marks the prop used when that bat dies. OnInteract validates the owner and the player, then
 * marks the prop used. Inside a screen fade it deducts HP and starts IronMaidenCoroutine, which
 * shows the damage and then creates the reward directly on the server or through CmdCreateReward
 * from a client. The animator FSM follows isOpen.
 */
using Mirror;
using System;
using System.Collections;
using System.Collections.Generic;
using FMODUnity;
using UnityEngine;
using static TextHelper;

public class IronMaiden : NetworkBehaviour, IRandomID
{
	public LocalizedString notEnoughHpMessageString = new LocalizedString();
	public LocalizedString noOwnerMessageString = new LocalizedString();
    /// <summary>
    /// Percentage of MaxHp. With 33 and MaxHp 150, the cost is 49.5 HP, displayed as 49.
    /// </summary>
    public int hpCost = 33;

    [Header("Reward")]
	public string sephiritePrefabName = "Sephirite_Charm";
    public Vector3 rewardPosition = new Vector3(0,-2);
    public StudioEventEmitter createRewardSoundEvent;

    [Header("Owner Vampier")]
    public Timer searchOwnerTimer = new Timer(1f);
    public int RandomID { get; set; }
    public Animator2D_SpriteRenderer animator;
    public Interactable interactable;
    /// <summary>
    /// Blocks interaction and stops Update's work. It is set either on payment or when the owner
    /// bat dies.
    /// </summary>
    bool used;
    bool isOpen;
    public Unit_VampireBat ownerVampireBat;
    /// <summary>
    /// Net ids already rewarded through the command, so a repeated command for the same owner
    /// spawns nothing. The server-side direct path does not consult it.
    /// </summary>
    private readonly HashSet<uint> rewardedOwners = new HashSet<uint>();

    private void Awake()
    {
        this.interactable.OnInteraction += this.OnInteract;
        this.interactable.InteractionString += this.GetInteractionString;
        this.interactable.CheckInteractable += this.OnCheckInteractable;
    }


    private bool OnCheckInteractable()
    {
        return !this.used;
    }


    private void Start()
    {
        // IDLE goes to OPEN while isOpen is true and OPEN goes to CLOSE once it is false. CLOSE
        // always returns to IDLE.
        this.animator.SetTransition(new List<FSMTransitionMetadata>
        {
            new FSMTransitionMetadata("IDLE", "OPEN", new FSMTransitionCriteria(() => this.isOpen), false),
            new FSMTransitionMetadata("OPEN", "CLOSE", new FSMTransitionCriteria(() => !this.isOpen), false),
            new FSMTransitionMetadata("CLOSE", "IDLE", new FSMTransitionCriteria(() => true), true)
        });
    }


    private void Update()
    {

        if (used)
            return;
        if (!ownerVampireBat)
        {
            if (searchOwnerTimer.Update(Time.deltaTime))
            {
                foreach(var creature in CombatManager.Instance.AllCreatures)
                {
                    if(creature is Unit_VampireBat bat)
                    {
                        // The first bat found within 8 units becomes the owner, and return ends
                        // the frame's scan.
                        if(Vector3.Distance(transform.position, bat.transform.position) < 8f)
                        {
                            ownerVampireBat = bat;
                            return;
                        }
                    }
                }
            }
        }
        else
        {
            if (searchOwnerTimer.Update(Time.deltaTime))
            {
                if (ownerVampireBat.IsDead)
                {
                    used = true;
                }
            }
        }
    }

    private void OnDrawGizmos()
    {
        Gizmos.color = Color.red;
        Gizmos.DrawWireSphere(transform.position + rewardPosition, 0.5f);
    }

    private void OnDestroy()
    {
        this.interactable.OnInteraction -= this.OnInteract;
        this.interactable.InteractionString -= this.GetInteractionString;
        this.interactable.CheckInteractable -= this.OnCheckInteractable;
    }

    public void OnInteract(GameObject player)
    {
        if(used)
            return;
        if (!ownerVampireBat)
        {
            return;
        }
        if(ownerVampireBat.IsInBattle || ownerVampireBat.IsDead)
        {
            UIManager.Instance.GetElement<UI_SystemMessage>().Open(noOwnerMessageString.ToString(), 2.5f, false);
            return;
        }
        if (player.TryGetComponent<PlayerAvatar>(out var playerAvatar))
        {
            if (playerAvatar.IsInBattle)
            {
                return;
            }
            // HP must strictly exceed the cost. With MaxHp 100 and cost 33, hp 33 is refused and
            // hp 34 is accepted, leaving 1.
            if (playerAvatar.hp <= playerAvatar.MaxHp * (hpCost / 100f))
            {
                UIManager.Instance.GetElement<UI_SystemMessage>().Open(notEnoughHpMessageString.ToString(), 2.5f, false);
                return;
            }
            // Set before the fade starts, so repeated interactions during the fade are ignored.
            used = true;
            isOpen = true;
            ScreenFader.Instance.FadeOut(ScreenFader.ScreenType.None, delegate()
            {
                // The cost is recomputed from MaxHp when the fade callback runs, not taken from
                // the earlier check.
                float damage = playerAvatar.MaxHp * (hpCost / 100f);
                playerAvatar.SetHp(playerAvatar.hp - damage);
                StartCoroutine(IronMaidenCoroutine(playerAvatar, (int)damage));
                // Counts uses in the current save, starting from 0 when the key is absent.
                SaveManager.Current.SetInt("Used_IronMaiden", SaveManager.Current.GetInt("Used_IronMaiden", 0)+1);
                    isOpen = false;
            }, true, 0.5f, 1f, 0f);
        }
    }

    [Command(requiresAuthority = false)]
    public void CmdCreateReward(PlayerAvatar owner)
    {
        // HashSet.Add returns false for a net id already present, which rejects duplicates.
        if (owner == null || !rewardedOwners.Add(owner.netId))
        {
            return;
        }
        LocalCreateReward(owner);
    }


    public void LocalCreateReward(PlayerAvatar owner)
    {
        // The reward seed is the sum of the prop and owner ids. For example, 10 and 5 give 15.
        int rid = owner.RandomID;
        var prefab = Resources.Load<GameObject>("Sephirite/" + sephiritePrefabName);
        if (prefab)
        {
            var sephirite = GameObject.Instantiate(prefab, this.transform.position + rewardPosition, Quaternion.identity);
            sephirite.GetComponent<Sephirite>().Initialize(this.RandomID + rid);
            // Spawned with the owner's connection as its authority.
            NetworkServer.Spawn(sephirite, owner.gameObject);
        }
        if (createRewardSoundEvent != null)
        {
            createRewardSoundEvent.Play();
        }
    }


    IEnumerator IronMaidenCoroutine(PlayerAvatar targetAvatar, int value)
    {
        yield return new WaitForSeconds(0.25f);
        UIManager.Pool.Spawn<UI_DamageParticle>(targetAvatar.transform.position + new Vector3(1f, 0.5f)).SetDamage($"<sprite=\"Keyword\" name=HP>-{value}", Color.red);
        yield return new WaitForSeconds(1f);
        // The server creates the reward directly, while a client must ask the server through the
        // command.
        if (targetAvatar.isServer)
        {
            LocalCreateReward(targetAvatar);
        }
        else
        {
            CmdCreateReward(targetAvatar);
        }

    }

    private string GetInteractionString()
    {
        // Fills the HPCOST keyword of the interaction text with the percentage.
        return Loc.Convert(interactable.interactionDescription.ToString(),
            "HPCOST", hpCost.ToString(), true);
    }

    public void SetRandomID(int id)
    {
        RandomID = id;
    }
}
