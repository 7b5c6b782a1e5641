/*
 * On the server, instantiates the NPC prefab from the SocialIDEntity asset at this object's
 * position, spawns it over the network and sets up its ID, faction, role and social data. The
 * resulting AI is stored in a SyncVar so clients can see it. Each client then polls on a timer and
 * makes that NPC talk to the local observer once they come within 3.2 units, provided the NPC is
 * alive and not in battle.
 */
using UnityEngine;
using Mirror;

public class Desert_FirstEvent : NetworkBehaviour
{
    [Header("ArmadilloNPC")]
    public SocialIDEntity rabbitNPC;
    public RoleGraph roleOverride;

    [SyncVar]
    public UnitAI_NewBasic spawnedNPC;

    /// <summary>
    /// Limits the proximity check to the timer's 0.25 interval instead of running it every frame.
    /// </summary>
    private Timer checkTimer = new Timer(.25f);
    /// <summary>
    /// When set, names a destiny switch that is set on greeting; once that switch is on, no further
    /// greeting starts.
    /// </summary>
    public string destinySwitchCriteria = "";

    /// <summary>
    /// Local to each client and not synced, so each client triggers the talk at most once per
    /// instance.
    /// </summary>
    private bool talkToPlayerClientside = false;

    private void Update()
    {
        if (checkTimer.Update(Time.deltaTime))
        {
            if (spawnedNPC != null &&
                !spawnedNPC.Avatar.IsDead &&
                !spawnedNPC.Avatar.IsInBattle &&
                !talkToPlayerClientside)
            {
                if (string.IsNullOrWhiteSpace(destinySwitchCriteria) || !SwitchManager.GetDestinySwitch(destinySwitchCriteria, false))
                {
                    PlayerAvatar player = GameCamera.Instance.Observer;

                    if (player)
                    {
                        float distance = (spawnedNPC.transform.position - player.transform.position).magnitude;

                        if (distance <= 3.2f)
                        {
                            SwitchManager.SetDestinySwitch(destinySwitchCriteria, true, false);

                            spawnedNPC.Talk(player);

                            talkToPlayerClientside = true;
                        }
                    }
                }
            }
        }
    }

    public override void OnStartServer()
    {
        base.OnStartServer();

        if (rabbitNPC)
        {
            Vector3 position = transform.position;
            // Flattening z puts the NPC on the z = 0 plane whatever depth this object sits at.
            position.z = 0;

            GameObject prefab = Instantiate(rabbitNPC.avatarPrefab, position, Quaternion.identity);
            NetworkServer.Spawn(prefab);

            var avatar = prefab.GetComponent<UnitAvatar>();

            avatar.SetRandomID(UnityEngine.Random.Range(int.MinValue, int.MaxValue));

            avatar.ChangeFaction(rabbitNPC.startingFaction.name);

            var s = prefab.GetComponent<UnitAI_NewBasic>();

            string role = "";

            // The role override asset wins over the entity's own npcRole; with neither set, the
            // role stays empty.
            if (roleOverride)
            {
                role = roleOverride.name;
            }
            else if (rabbitNPC.npcRole)
            {
                role = rabbitNPC.npcRole.name;
            }

            s.SetSocialID(
                rabbitNPC.name,
                rabbitNPC.aName.key,
                rabbitNPC.personality,
                rabbitNPC.alignment,
                role,
                rabbitNPC.proceduralMerchantType,
                rabbitNPC.startingMoney,
                rabbitNPC.startingItems);

            if (rabbitNPC.overridePeacrfulAIType)
            {
                s.peacefulAIType = rabbitNPC.peacefulAIType;
            }

            // Assigned after NetworkServer.Spawn so the SyncVar refers to a networked object that
            // clients can resolve.
            spawnedNPC = s;
        }
    }
}
