/*
 * Keeps a wings object floating above the avatar while the effect is on. The wings are made once
 * at (-999, 0), snapped to the avatar when the effect turns on and parked back there when it turns
 * off. Each client frame they ease toward a point above the avatar, set lower when the weapon
 * shoulder faces front. They are rebuilt from the flame prefab or the normal one whenever
 * FROSTRELICFLAME changes, and a teleport snaps them to the new spot instead of easing.
 */
using UnityEngine;

public class Charm_IceWings : Charm_StatusInstance
{
    [Header("Ice Wings")]
    public CharacterBuff frostbiteDebuffPrefab;
    public GameObject wingsPrefab;
    public GameObject wingsPrefab_Flame;
    GameObject wingsObject;
    Transform wingsBody;
    /// <summary>
    /// Records which prefab the current wings came from; it starts false to match the normal prefab
    /// made in Start.
    /// </summary>
    bool isFameRelic = false;

    /// <summary>
    /// Height of the wings above the avatar's position.
    /// </summary>
    public float localPosition = 0.375f;

    Vector3 targetPos = Vector2.zero;

    void Start()
    {
        wingsObject = Instantiate(wingsPrefab, new Vector3(-999, 0), Quaternion.identity);
        if (wingsObject)
        {
            wingsBody = wingsObject.transform.GetChild(0);
        }
    }

    void OnDestroy()
    {
        if (wingsObject)
        {
            Destroy(wingsObject);
            wingsObject = null;
        }
    }

    /// <summary>
    /// The avatar the wings follow, or null while the effect is off; it is compared each frame to
    /// catch a switch.
    /// </summary>
    private UnitAvatar attached;
    protected override void OnConnected(int instanceID)
    {
        base.OnConnected(instanceID);
        // Removed again in OnDisconnected.
        NetworkAvatar.OnSetPositionServerside += HandleTeleport;
    }

    protected override void OnDisconnected()
    {
        base.OnDisconnected();
        NetworkAvatar.OnSetPositionServerside -= HandleTeleport;
    }

    /// <summary>
    /// On a teleport the wings and the target move together, so the easing does not slide across to
    /// the new spot.
    /// </summary>
    void HandleTeleport(Vector3 position, bool teleport)
    {
        if (teleport)
        {
            if (wingsObject && attached)
            {
                wingsObject.transform.position = targetPos = (position + (Vector3.up * localPosition));
            }
        }
    }

    WeaponControllerSimple weapon;

    protected override void Update_Client()
    {
        base.Update_Client();
        var avatar = this.NetworkAvatar;
        // A disabled effect counts as having no avatar, which parks the wings.
        if (!this.IsEffectEnabled) {avatar = null;}

        if (attached != avatar && wingsObject)
        {
            attached = avatar;
            if (attached)
            {
                weapon = this.attached.GetComponent<WeaponControllerSimple>();
                wingsObject.transform.position = (targetPos = (this.attached.transform.position + (Vector3.up * localPosition)));
            }
            else
            {
                weapon = null;
                wingsObject.transform.position = (new Vector3(-999, 0));
            }
        }

        if (weapon)
        {
            if (!weapon.shoulder.IsFront)
            {
                targetPos = (this.attached.transform.position + (Vector3.up * localPosition));
            }
            else
            {
                // When the shoulder faces front, the wings sit 0.125 lower.
                targetPos = (this.attached.transform.position + (Vector3.up * (localPosition-0.125f)));
            }
        }

        if (wingsObject && attached)
        {
            var pos1 = targetPos - wingsObject.transform.position;

            // Closes 50 * dt of the remaining gap each frame, so at dt 0.01 half the gap closes.
            wingsObject.transform.position += pos1 * 50 * Time.deltaTime;
            // The inner body is offset by the actor's YPos.
            wingsBody.localPosition = new Vector3(0, attached.TopdownActor.YPos);
            {
                var frostRelicByRelic = this.NetworkAvatar.GetCustomStatUnsafe("FROSTRELICFLAME") > 0;
                // Switching variants destroys the wings and makes them again at targetPos, then
                // points wingsBody at the new child.
                if (isFameRelic != frostRelicByRelic)
                {
                    isFameRelic = frostRelicByRelic;
                    if (wingsObject)
                    {
                        Destroy(wingsObject);
                        wingsObject = null;
                    }

                    if (isFameRelic)
                    {
                        wingsObject = Instantiate(wingsPrefab_Flame, targetPos, Quaternion.identity);
                        if (wingsObject)
                        {
                            wingsBody = wingsObject.transform.GetChild(0);
                        }
                    }
                    else
                    {
                        wingsObject = Instantiate(wingsPrefab, targetPos, Quaternion.identity);
                        if (wingsObject)
                        {
                            wingsBody = wingsObject.transform.GetChild(0);
                        }
                    }
                }
            }
        }
    }
}
