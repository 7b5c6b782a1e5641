/*
 * On the active server, watches two switches each frame and reacts to each one a single time. When
 * switchName turns on, it hides the cocoon with a pooled break effect, sets the dungeon victory
 * type, stops snares and plays hit feedback on every player avatar, then sets the destiny switch
 * and saves. When switchNameDebuff turns on, it applies deathDebuffPrefab to every player avatar,
 * passing the avatar spawned by deathDebuffOwnwerSpawner as the second argument.
 */
using FMODUnity;
using Steamworks;
using UnityEngine;
using UnityEngine.Rendering.Universal;

public class C5_Escape : MonoBehaviour
{
    /// <summary>
    /// Each flag latches, so its block runs once per component lifetime even though the switch
    /// stays on.
    /// </summary>
    bool isStarted = false;
    bool isStartedDebuff = false;

    public string switchName = "Chapter5_Escape_Started";
    public string switchNameDebuff = "Chapter5_Escape_Started_Debuff";
    public string changeDestinySwitch = "Chapter5_Escaped";

    public CharacterDebuff deathDebuffPrefab;
    public SocialAvatarSpawer deathDebuffOwnwerSpawner;
    public TopdownActorRenderingMetadata cocoonObject;
    public GameObject cocoonDestroyFxPrefab;

    private void Update()
    {
        if (!Mirror.NetworkServer.active)
        {
            return;
        }

        if(!isStarted)
        {
            if(SwitchManager.GetSwitch(switchName))
            {
                isStarted = true;


                if(cocoonObject)
                {
                    cocoonObject.gameObject.SetActive(false);
                    // 애니메이션 FX를 FX풀에서 가져와 재생
                    if (cocoonDestroyFxPrefab)
                    {
                        // The effect is spawned above the cocoon by Global.EndPositionYOffset, and
                        // its body height is taken from the cocoon's CenterYPos.
                        var fx = SpriteFx.Pool.Spawn(cocoonDestroyFxPrefab, cocoonObject.transform.position + Vector3.up * Global.EndPositionYOffset, null);
                        fx.SetBodyYPos(cocoonObject.CenterYPos);
                    }
                }

                if (DungeonManager.Instance)
                {
                    DungeonManager.Instance.NetworkvictoryType = UI_GameOverLabel.C5_ESCAPE;
                }

                foreach(var player in PlayerSpawner.MultiplayerList)
                {
                    if (player.PlayerAvatar)
                    {
                        // 필요 시 데미지/VFX 처리
                        player.PlayerAvatar.StopSnare(snareFx: true);
                        player.PlayerAvatar.StartHitFeedback(999, 0, Trigger.DefaultKnockbackTime);
                    }
                }
                SwitchManager.SetDestinySwitch(changeDestinySwitch , true);
                // With these arguments Save writes only the profile (Current), not the run data,
                // and uses its default asynchronous path.
                SaveManager.Save(true, false);
            }
        }

        if(!isStartedDebuff)
        {
            if (SwitchManager.GetSwitch(switchNameDebuff))
            {
                isStartedDebuff = true;
                foreach (var player in PlayerSpawner.MultiplayerList)
                {

                    if (player.PlayerAvatar != null)
                    {
                        player.PlayerAvatar.ApplyDebuff(deathDebuffPrefab, deathDebuffOwnwerSpawner.SpawnedCharacter.Avatar);
                    }
                }
            }
        }
    }
}
