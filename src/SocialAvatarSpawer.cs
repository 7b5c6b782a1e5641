/*
 * Spawns one networked NPC built from a social ID, either when the server starts or when a random
 * ID is assigned, depending on spawnTime. Automatic spawning can be gated by a switch or destiny
 * switch. A MiniScript can also cancel the spawn or change its direction, position and offset, and
 * switch-driven offsets then shift the spawn point. ManualSpawn instantiates and network-spawns
 * the avatar, then applies flat percent stats, optional stage and player-count bonuses, a full
 * heal, custom stats, social identity, AI flags and text spawn parameters. The spawned object is
 * kept so it can be destroyed when the server stops. Export and Import round-trip most settings as
 * XML.
 */
using Mirror;
using System.Collections.Generic;
using System.Xml.Linq;
using UnityEngine;
using System;
using Miniscript;


/// <summary>
/// Because this runs in edit mode, Awake also runs in the editor, which is why it checks
/// Application.isPlaying before hiding the placeholder sprite.
/// </summary>
[ExecuteInEditMode]
public class SocialAvatarSpawer : NetworkAreaProp, IXml,IRandomID
{
    /// <summary>
    /// Gates only the automatic paths (OnStartServer and SetRandomID); calling ManualSpawn directly
    /// ignores it.
    /// </summary>
    public bool enableSpawn = true;

    public SocialIDEntity socialID;
    public RoleGraph roleOverride;
    public SpriteRenderer spriteRenderer;
    public Sprite emptyAvatarSprite;
    public bool disableAIOnSpawned = false;
    public bool cantTalkOnSpawned = false;
    /// <summary>
    /// Chooses GetSwitch instead of GetDestinySwitch for the destinySwitchCriteria spawn gate only;
    /// the position offsets each use their own fixed switch kind.
    /// </summary>
    public bool isNormalSwitch = false;

    /// <summary>
    /// Each offset is added only when its switch currently equals its target value; if both
    /// criteria are set and both match, the two offsets add up.
    /// </summary>
    [Header("Position Offset By Switch")]
    public Vector2 positionOffsetSwitch = Vector2.zero;
    public string positionOffsetSwitchCriteria = ""; //비워두면 무시됨
    public bool positionOffsetSwitchTargetValue = true;

    [Header("Position Offset By Destiny Switch")]
    public Vector2 positionOffsetDestinySwitch = Vector2.zero;
    public string positionOffsetDestinySwitchCriteria = ""; //비워두면 무시됨
    public bool positionOffsetDestinySwitchTargetValue = true;

    [Header("Spawn Condition By Destiny Switch")]
    public string destinySwitchCriteria = ""; //비워두면 무시됨
    public bool destinySwitchTargetValue = true;

    [Header("Spawn Condition By MiniScript")]
    [Tooltip("Set 'mustSpawn' to the result of the script")]
    [Message("Set 'mustSpawn' to the result of the script")]
    [MiniscriptString]
    public string mustSpawnMiniScript="";

    [Header("Apply Stage Stat Bonus")]
    public bool applyStageStatBonus = false;
    /// <summary>
    /// Scales the stage bonuses from DungeonManager. For example, a stage HP bonus of 20 becomes 30
    /// percent added max HP.
    /// </summary>
    public const float StageStatBonusMultiplier = 1.5f;

    [Header("Additional Stats")]
    public int additionalHPPercent=0;
    public int additionalATKPercent=0;

    [Header("Custom Stats (unsafe)")]
    public CustomStatUnsafeMetadata[] customStatUnsafe = new CustomStatUnsafeMetadata[0];

    [Serializable]
    public class CustomStatUnsafeMetadata
    {
        public string id = "";
        public int value;
    }

    /// <summary>
    /// With Custom, neither automatic path spawns, so spawning then happens only through a direct
    /// ManualSpawn call.
    /// </summary>
    public enum ESpawnTime
    {
        OnStartServer,
        SetRandomID,
        Custom,
    }

    public ESpawnTime spawnTime = ESpawnTime.OnStartServer;

    /// <summary>
    /// The avatar is killed right after network spawn but still receives the remaining stat and AI
    /// setup.
    /// </summary>
    public bool startsDead = false;

    public bool overrideMerchantType = false;
    public EProceduralMerchantType merchantType;

    [Header("Spawn Parameter")]
    [TextArea(3, 10)]
    public string spawnParameter="";

    /// <summary>
    /// Set only at the end of a spawn that passes the socialID check, so it stays null until then.
    /// </summary>
    public UnitAI_NewBasic SpawnedCharacter { get; private set; }

    /// <summary>
    /// Server-side reference used by DestroySpawned; it is replaced on each ManualSpawn call.
    /// </summary>
    GameObject spawned;
    Timer changeNpcIconTimer = new Timer(0.5f);

    /// <summary>
    /// Passed to the spawned avatar, so it must be set before ManualSpawn runs for the avatar to
    /// receive it. In SetRandomID mode it is stored before spawning; in OnStartServer mode it holds
    /// whatever was assigned by then.
    /// </summary>
    public int RandomID { get; private set; }

    private void OnDrawGizmos()
    {
        bool hasPositionOffsetSwitch = string.IsNullOrWhiteSpace(positionOffsetSwitchCriteria) == false;
        bool hasPositionOffsetDestinySwitch = string.IsNullOrWhiteSpace(positionOffsetDestinySwitchCriteria) == false;

        // Red flags the same both-offsets case that ManualSpawn warns about; the arrows preview
        // where each offset would move the spawn.
        if (hasPositionOffsetSwitch && hasPositionOffsetDestinySwitch)
        {
            Gizmos.color = Color.red;
        }
        else
        {
            Gizmos.color = Color.green;
        }

        Gizmos.DrawWireSphere(transform.position, 0.25f);

        if (hasPositionOffsetDestinySwitch)
        {
            GizmosExtensions.DrawArrowLine(transform.position, transform.position + (Vector3)positionOffsetDestinySwitch);
        }

        if(hasPositionOffsetSwitch)
        {
            GizmosExtensions.DrawArrowLine(transform.position, transform.position + (Vector3)positionOffsetSwitch);
        }
    }

    private void Awake()
    {
        if(Application.isPlaying)
        {
            // The sprite only marks the spawner's placement for editing, so it is hidden in play
            // mode.
            spriteRenderer.enabled = false;
        }
    }

    public override void OnStartServer()
    {
        base.OnStartServer();

        if(spawnTime == ESpawnTime.OnStartServer)
        {
            // Returns before the switch checks, so a disabled spawner never evaluates its gate.
            if (!enableSpawn)
                return;

            // An empty criteria string disables the gate; otherwise the chosen switch must equal
            // destinySwitchTargetValue, or nothing spawns.
            if (string.IsNullOrWhiteSpace(destinySwitchCriteria) == false)
            {
                if(isNormalSwitch)
                {
                    if (SwitchManager.GetSwitch(destinySwitchCriteria) != destinySwitchTargetValue)
                        return;
                }
                else
                {
                    if (SwitchManager.GetDestinySwitch(destinySwitchCriteria) != destinySwitchTargetValue)
                        return;
                }
            }
            ManualSpawn();
        }       
    }

    public override void OnStopServer()
    {
        base.OnStopServer();
        // Removes the NPC together with the server so it does not outlive it.
        DestroySpawned();
    }

    public void DestroySpawned()
    {
        if(spawned)
        {
            // Destroying through NetworkServer removes the object for every connected client as
            // well as the server.
            NetworkServer.Destroy(spawned);
            spawned = null;
        }
    }

    public void ManualSpawn()
    {
        // Defaults: the spawner's own position, no offset, and facing right (direction 1).
        Vector2 position = transform.position;
        Vector2 offset = Vector2.zero;
        float direction = 1;

        if (!string.IsNullOrWhiteSpace(mustSpawnMiniScript))
        {
            // The script runs again on every call, so its results may differ from one spawn to the
            // next.
            var interpreter = MiniscriptUtility.RunScript(mustSpawnMiniScript);

            var mustSpawn = interpreter.GetGlobalValue("mustSpawn");
            if (mustSpawn == null || mustSpawn.BoolValue() == false)
                return;

            var dir = interpreter.GetGlobalValue("direction");
            // A zero or missing direction keeps the default facing.
            if (dir != null && dir.FloatValue() != 0)
                direction = dir.FloatValue();

            var overridePosition = interpreter.GetGlobalValue("overridePosition");
            if (overridePosition != null && overridePosition.BoolValue())
            {
                // Position is replaced only when overridePosition is true and position converts to
                // a Vector2; otherwise the spawner position is kept.
                if(MiniscriptUtility.TryGetVector2(interpreter.GetGlobalValue("position"), out var cdValue))
                {
                    position = cdValue;
                }
            }

            if (MiniscriptUtility.TryGetVector2(interpreter.GetGlobalValue("spawnOffset"), out var offsetValue))
            {
                offset = offsetValue;
            }
        }

        if (direction == 0)
            direction = 1;

        ManualSpawn(position, offset, direction);
    }

    public void ManualSpawn(Vector2 position, Vector2 offset, float direction)
    {
        // z is forced to 0 so the avatar lies on the 2D plane. Example: position (2,3), offset
        // (1,0) and a matching switch offset (0,2) give (3,5,0).
        Vector3 spawnPosition = position;
        spawnPosition.x += offset.x;
        spawnPosition.y += offset.y;
        spawnPosition.z = 0;

        if (string.IsNullOrWhiteSpace(positionOffsetDestinySwitchCriteria)==false
            && string.IsNullOrWhiteSpace(positionOffsetSwitchCriteria)==false)
        {
            // This only logs; both offsets are still applied below.
            Debug.LogWarning("Position Offset By Switch and Destiny Switch are both set for " + name, transform);
        }

        if(string.IsNullOrWhiteSpace(positionOffsetSwitchCriteria)==false)
        {
            if (SwitchManager.GetSwitch(positionOffsetSwitchCriteria) == positionOffsetSwitchTargetValue)
            {
                spawnPosition.x += positionOffsetSwitch.x;
                spawnPosition.y += positionOffsetSwitch.y;
            }
        }

        if (string.IsNullOrWhiteSpace(positionOffsetDestinySwitchCriteria)==false)
        {
            if (SwitchManager.GetDestinySwitch(positionOffsetDestinySwitchCriteria) == positionOffsetDestinySwitchTargetValue)
            {
                spawnPosition.x += positionOffsetDestinySwitch.x;
                spawnPosition.y += positionOffsetDestinySwitch.y;
            }
        }

        var spawned = Instantiate(socialID.avatarPrefab, spawnPosition, Quaternion.identity);

        var avatar = spawned.GetComponent<UnitAvatar>();

        // The avatar aims at a point horizontally to the right or left of the spawn point,
        // according to the sign of direction.
        avatar.ForceAimToPosition((Vector2)spawnPosition + new Vector2(Mathf.Sign(direction) * StageStatBonusMultiplier, 0));

        // The object is network-spawned before the rest of the setup, so the configuration below
        // is applied to an already spawned instance.
        NetworkServer.Spawn(spawned);
        if (socialID)
        {
            avatar.SetRandomID(RandomID);

            avatar.ChangeFaction(socialID.startingFaction.name);

            if (startsDead)
            {
                avatar.ForceDie();
            }

            // A negative direction mirrors the avatar by flipping its x scale to -1.
            avatar.transform.localScale = new Vector3(Mathf.Sign(direction), 1, 1);

            // The flat percents from the inspector or XML are applied first; stage and
            // player-count bonuses are added on top.
            avatar.AddMaxHpPercent(additionalHPPercent, true);
            avatar.AddCustomStat(ECustomStat.AllDamageBonus, additionalATKPercent);


            if (applyStageStatBonus)
            {
                if (DungeonManager.Instance)
                {
                    DungeonManager.Instance.GetStageStatBonusAtPosition(spawnPosition, out var extraHp, out var extraDamageBonus, 
                        out var extraDamageReduction);

                    // All three values are scaled by 1.5, and the integer casts truncate. For
                    // example, stage values 20, 10 and 5 give 30 percent HP, 15 damage bonus and 7
                    // damage reduction.
                    float realBonusHp = extraHp * StageStatBonusMultiplier;
                    float realBonusDamage = extraDamageBonus * StageStatBonusMultiplier;
                    float realExtraDamageReduction = extraDamageReduction * StageStatBonusMultiplier;

                    avatar.AddMaxHpPercent(realBonusHp, true);
                    avatar.AddCustomStat(ECustomStat.AllDamageBonus, (int)realBonusDamage);
                    avatar.AddCustomStat(ECustomStat.DamageReduction, (int)realExtraDamageReduction);

                    Debug.Log($"{avatar} Stage Stat Bonus: HP {realBonusHp}, ATK {realBonusDamage}, DEF {realExtraDamageReduction}", avatar.transform);
                }              

                // Player-count scaling sits inside applyStageStatBonus but does not need
                // DungeonManager. With 3 connections the multiplier is 2; any monster type other
                // than Enemy uses the miniboss constants.
                if (NetworkServer.connections.Count > 1)
                {
                    int playerNumberMin2Times = NetworkServer.connections.Count - 1;
                    if(avatar.monsterType == EMonsterType.Enemy)
                    {
                        avatar.AddMaxHpPercent(playerNumberMin2Times * KeywordDatabase.GetConstValue("enemyBonusHpByPlayerNumber"), true);
                        avatar.AddCustomStat(ECustomStat.AllDamageBonus,
                            KeywordDatabase.GetConstValue("enemyBonusDamageByPlayerNumber") * playerNumberMin2Times);
                    }
                    else
                    {
                        avatar.AddMaxHpPercent(playerNumberMin2Times * KeywordDatabase.GetConstValue("minibossBonusHpByPlayerNumber"), true);
                        avatar.AddCustomStat(ECustomStat.AllDamageBonus,
                            KeywordDatabase.GetConstValue("minibossBonusDamageByPlayerNumber") * playerNumberMin2Times);
                    }
                }
            }

            // Healing to 100 percent after every max-HP increase makes the NPC start at full
            // health.
            avatar.HealPercent(100.0f, true);

            foreach(var x in customStatUnsafe)
            {
                avatar.AddCustomStatUnsafe(x.id, x.value);
            }

            // The role falls back from roleOverride to the social ID's role, then to an empty
            // name.
            string roleName = "";
            if (roleOverride)
            {
                roleName = roleOverride.name;
            }
            else if (socialID.npcRole)
            {
                roleName = socialID.npcRole.name;
            }

            var merchantType = socialID.proceduralMerchantType;
            if (overrideMerchantType)
            {
                merchantType = this.merchantType;
            }

            // Passes the social ID's identity, economy and starting items to the AI, using the
            // role and merchant type chosen above.
            var ai = spawned.GetComponent<UnitAI_NewBasic>();
            ai.SetSocialID(socialID.name, socialID.aName.key, socialID.personality, socialID.alignment, roleName, merchantType,
                socialID.startingMoney, socialID.startingItems);

            if (socialID.overridePeacrfulAIType)
            {
                ai.peacefulAIType = socialID.peacefulAIType;
            }

            if (disableAIOnSpawned)
            {
                ai.enabled = false;
            }

            if(cantTalkOnSpawned)
            {
                ai.CanTalk = false;
            }

            if (!string.IsNullOrWhiteSpace(spawnParameter))
            {
                try
                {
                    // Example line: "StartingBuff" followed by a space and a buff name applies
                    // that buff; an unknown buff name is only logged.
                    var lines = spawnParameter.Split('\n');

                    foreach (var line in lines)
                    {
                        var split = line.Split(' ');
                        if (split.Length == 2)
                        {
                            var key = split[0];
                            var value = split[1];

                            switch (key)
                            {
                                case "StartingBuff":
                                    {
                                        var buff = UnitDatabase.GetBuff(value);                                       

                                        if (buff)
                                        {
                                            avatar.ApplyBuff(buff);
                                        }
                                        else
                                        {
                                            Debug.LogWarning("Debuff " + value + " not found");
                                        }
                                    }
                                    break;

                                default:
                                    Debug.LogWarning("Unknown spawn parameter: " + key);
                                    break;
                            }
                        }
                    }
                }
                catch(Exception e)
                {
                    Debug.LogError("SpawnParameter 오류: " + e.Message);
                }
            }

            SpawnedCharacter = ai;
        }

        // This is stored even when the socialID block is skipped, so DestroySpawned can still
        // remove the instance.
        this.spawned = spawned;
    }

    public override bool Weaved()
    {
        return true;
    }

    /// <summary>
    /// socialID must be assigned, because its name is always written as an attribute. The
    /// switch-gate elements are written only when the criteria is non-empty, and booleans are
    /// written as text that Import reads back with bool.Parse. Fields not written here (such as
    /// spawnTime, enableSpawn and the position offsets) keep their current values on Import.
    /// </summary>
    public XElement Export()
    {
        XAttribute socialIDattr = new XAttribute("socialID", socialID.name);
        XElement result = new XElement("socialAvatarSpawner", socialIDattr);

        var startsDead = new XElement("startsDead", this.startsDead.ToString());
        result.Add(startsDead);

        if (roleOverride)
        {
            var roleOverride = new XElement("roleOverride", this.roleOverride.name);
            result.Add(roleOverride);
        }

        if (string.IsNullOrWhiteSpace(destinySwitchCriteria) == false)
        {
            var destinySwitchCriteria = new XElement("destinySwitchCriteria", this.destinySwitchCriteria);
            result.Add(destinySwitchCriteria);
            var destinySwitchTargetValue = new XElement("destinySwitchTargetValue", this.destinySwitchTargetValue);
            result.Add(destinySwitchTargetValue);
            var isNormalSwitch = new XElement("isNormalSwitch", this.isNormalSwitch);
            result.Add(isNormalSwitch);
        }

        var additionalHPPercent = new XElement("additionalHPPercent", this.additionalHPPercent);
        result.Add(additionalHPPercent);

        var additionalATKPercent = new XElement("additionalATKPercent", this.additionalATKPercent);
        result.Add(additionalATKPercent);

        var overrideMerchantType = new XElement("overrideMerchantType", this.overrideMerchantType);
        result.Add(overrideMerchantType);

        var merchantType = new XElement("merchantType", (int)this.merchantType);
        result.Add(merchantType);

        var applyStageStatBonus = new XElement("applyStageStatBonus", this.applyStageStatBonus);
        result.Add(applyStageStatBonus);

        if(customStatUnsafe != null && customStatUnsafe.Length>0)
        {
            var customStatUnsafe = new XElement("customStatUnsafe");

            foreach(var x in this.customStatUnsafe)
            {
                var item = new XElement("item");
                item.Add(new XElement("id",x.id));
                item.Add(new XElement("value", x.value));
                customStatUnsafe.Add(item);
            }

            result.Add(customStatUnsafe);
        }

        if (!string.IsNullOrWhiteSpace(spawnParameter))
        {
            var spawnParameter = new XElement("spawnParameter", this.spawnParameter);
            result.Add(spawnParameter);
        }

        if (!string.IsNullOrWhiteSpace(mustSpawnMiniScript))
        {
            var mustSpawnMiniScript = new XElement("mustSpawnMiniScript", this.mustSpawnMiniScript);
            result.Add(mustSpawnMiniScript);
        }

        var cantTalkOnSpawned = new XElement("cantTalkOnSpawned", this.cantTalkOnSpawned);
        result.Add(cantTalkOnSpawned);

        return result;
    }

    /// <summary>
    /// Expects a parent element holding a socialAvatarSpawner child; without that child, reading it
    /// fails. Absent elements leave fields unchanged, except customStatUnsafe, which is reset to
    /// empty. Malformed booleans or numbers make bool.Parse and int.Parse throw.
    /// </summary>
    public void Import(XElement element)
    {
        var socialAvatarSpawner = element.Element("socialAvatarSpawner");
        var socialId = socialAvatarSpawner.Attribute("socialID");
        if (socialId != null)
        {
            this.socialID = SocialIDDatabase.FindByName(socialId.Value);
        }

        var startsDead = socialAvatarSpawner.Element("startsDead");
        if (startsDead != null)
        {
            this.startsDead = bool.Parse(startsDead.Value);
        }

        var roleOverride = socialAvatarSpawner.Element("roleOverride");
        if (roleOverride != null)
        {
            this.roleOverride = SocialIDDatabase.FindRoleByName(roleOverride.Value);
        }

        var destinySwitchCriteria = socialAvatarSpawner.Element("destinySwitchCriteria");
        if (destinySwitchCriteria != null)
        {
            this.destinySwitchCriteria = destinySwitchCriteria.Value;
            var destinySwitchTargetValue = socialAvatarSpawner.Element("destinySwitchTargetValue");
            if (destinySwitchTargetValue != null)
            {
                this.destinySwitchTargetValue = bool.Parse(destinySwitchTargetValue.Value);
            }
            else
            {
                // When the criteria is present but the target is absent, the gate defaults to
                // expecting true.
                this.destinySwitchTargetValue = true;
            }

            var isNormalSwitch = socialAvatarSpawner.Element("isNormalSwitch");
            if (isNormalSwitch != null)
            {
                this.isNormalSwitch = bool.Parse(isNormalSwitch.Value);
            }
            else
            {
                // An absent isNormalSwitch imports as true, which differs from the field's default
                // of false.
                this.isNormalSwitch = true;
            }
        }

        var additionalHPPercent = socialAvatarSpawner.Element("additionalHPPercent");
        if (additionalHPPercent != null)
        {
            this.additionalHPPercent = int.Parse(additionalHPPercent.Value);
        }

        var additionalATKPercent = socialAvatarSpawner.Element("additionalATKPercent");
        if (additionalATKPercent != null)
        {
            this.additionalATKPercent = int.Parse(additionalATKPercent.Value);
        }

        var overrideMerchantType = socialAvatarSpawner.Element("overrideMerchantType");
        if (overrideMerchantType != null)
        {
            this.overrideMerchantType = bool.Parse(overrideMerchantType.Value);
        }

        var merchantType = socialAvatarSpawner.Element("merchantType");
        if (merchantType != null)
        {
            this.merchantType = (EProceduralMerchantType)int.Parse(merchantType.Value);
        }

        var applyStageStatBonus = socialAvatarSpawner.Element("applyStageStatBonus");
        if (applyStageStatBonus != null)
        {
            this.applyStageStatBonus = bool.Parse(applyStageStatBonus.Value);
        }

        var customStatUnsafe = socialAvatarSpawner.Element("customStatUnsafe");
        if (customStatUnsafe != null)
        {
            var custom = new List<CustomStatUnsafeMetadata>();
            foreach(var x in customStatUnsafe.Elements("item"))
            {
                var id = x.Element("id");
                var value = x.Element("value");
                if (id != null && value != null)
                {
                    custom.Add(new CustomStatUnsafeMetadata()
                    {
                        id = id.Value,
                        value = int.Parse(value.Value)
                    });
                }
            }
            // Items missing either id or value are skipped rather than failing the import.
            this.customStatUnsafe = custom.ToArray();
        }
        else
        {
            this.customStatUnsafe = new CustomStatUnsafeMetadata[0];
        }

        var spawnParameter = socialAvatarSpawner.Element("spawnParameter");
        if (spawnParameter != null)
        {
            this.spawnParameter = spawnParameter.Value;
        }

        var mustSpawnMiniScript = socialAvatarSpawner.Element("mustSpawnMiniScript");
        if (mustSpawnMiniScript != null)
        {
            this.mustSpawnMiniScript = mustSpawnMiniScript.Value;
        }

        var cantTalkOnSpawned = socialAvatarSpawner.Element("cantTalkOnSpawned");
        if (cantTalkOnSpawned != null)
        {
            this.cantTalkOnSpawned = bool.Parse(cantTalkOnSpawned.Value);
        }
    }

    /// <summary>
    /// The ID is always stored. Spawning happens only on the server in SetRandomID mode, behind the
    /// same enableSpawn and switch gate used by OnStartServer.
    /// </summary>
    public void SetRandomID(int id)
    {
        RandomID = id;        

        if(isServer && spawnTime == ESpawnTime.SetRandomID)
        {
            if (!enableSpawn)
                return;

            if (string.IsNullOrWhiteSpace(destinySwitchCriteria) == false)
            {
                if(isNormalSwitch)
                {
                    if (SwitchManager.GetSwitch(destinySwitchCriteria) != destinySwitchTargetValue)
                        return;
                }
                else
                {
                    if (SwitchManager.GetDestinySwitch(destinySwitchCriteria) != destinySwitchTargetValue)
                        return;
                }
            }
            ManualSpawn();
        }
    }
}
