/*
 * Implements a breakable prop that acts as one end of a hidden portal link. Connect stores the
 * other end's exit point and marks this prop connected, and the connection hook sets up effects
 * and interaction differently for the entrance and for the other side. Breaking a connected
 * entrance reveals its open effect and enables interaction, and interacting fades the screen and
 * moves the player to the stored target position. The passage side, target position and connected
 * flag are synchronised fields, and only the passage side is saved and loaded through the XML
 * methods.
 */
using UnityEngine;
using System;
using System.Xml.Linq;
using FMODUnity;
using Mirror;
using System.Runtime.InteropServices;

public class BreakableProp_HiddenPortal : BreakableProp, IHiddenPortal, IXml
{
    [Header("Hidden Portal")]

    [SyncVar]
    public HiddenPortalSide passageDir;

    /// <summary>
    /// Writes through these Network properties mark their dirty bit (16, 32 or 64) so the change is
    /// sent to clients; the connected setter also runs OnIsConnectedChanged.
    /// </summary>
    public HiddenPortalSide NetworkpassageDir
    {
        get => passageDir;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref passageDir, 16uL, null);
    }

    [SyncVar]
    public Vector2 targetPosition;

    public Vector2 NetworktargetPosition
    {
        get => targetPosition;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref targetPosition, 32uL, null);
    }

    public GameObject activePortalFxPrefab;

    [SyncVar(hook = nameof(OnIsConnectedChanged))]
    public bool isConnected = false;

    public bool NetworkisConnected
    {
        get => isConnected;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref isConnected, 64uL, OnIsConnectedChanged);
    }

    private Action onBreak;

    public Interactable interactable;
    public Vector2 portalOffset = Vector2.zero;

    public StudioEventEmitter enterSound;

    public GameObject portalConnectedFxObject;
    public GameObject openPortalFxObject;

    public HiddenPortalSide PassageDir => passageDir;

    protected override void OnDrawGizmos()
    {
        base.OnDrawGizmos();
        Gizmos.color = Color.red;
        // Marks the exit point, the position shifted by portalOffset, in the editor.
        Gizmos.DrawWireSphere(transform.position + (Vector3)portalOffset, 0.33f);
    }

    /// <summary>
    /// 포탈이 나올 위치를 반환한다(Server Only)
    /// </summary>
    public Vector2 GetExitPosition()
    {
        return transform.position + (Vector3)portalOffset;
    }

    public override float GetClampedDamage(float inputDamage)
    {
        return 1;
    }
    public override bool CheckCustomCondition(DamageInstance instance)
    {
        // 연결되지 않으면 무조건 깨짐
        if (!isConnected) return true;
        // 연결된 이후 직접 타격한 경우에만 깨짐
        if (instance.origin != null && instance.origin is PlayerAvatar) return true;
        return false;
    }

    public void Connect(IHiddenPortal other, Action onBreak = null)
    {
        // The target is the other portal's exit point, read once at connect time; setting the flag
        // afterwards runs the hook.
        NetworktargetPosition = other.GetExitPosition();
        NetworkisConnected = true;
        // The break callback is kept only on the server, where HandleBreakServerSide invokes it.
        if (isServer) this.onBreak += onBreak;
    }

    private void OnIsConnectedChanged(bool oldValue, bool newValue)
    {
        // Only the change to connected is handled; a change back to false does nothing here.
        if (newValue == true)
        {
            // The entrance shows its connected effect but hides its interactable until it is
            // broken, while the other side becomes unbreakable and usable at once.
            if (passageDir == HiddenPortalSide.Entrance)
            {
                if (portalConnectedFxObject)
                {
                    portalConnectedFxObject.SetActive(true);
                }
                interactable.gameObject.SetActive(false);
            }
            else
            {
                SetCanBeBroken(false);
                if (openPortalFxObject)
                {
                    openPortalFxObject.SetActive(true);
                }
                interactable.gameObject.SetActive(true);
            }
        }
    }

    protected override void Awake()
    {
        base.Awake();
        interactable.OnInteraction += HandleInteraction;
        // Client and server break handlers are registered separately; both return early while not
        // connected.
        OnBreak_ClientSide += HandleBreakClientSide;
        OnBreak += HandleBreakServerSide;
        // Both effects start hidden; the connection hook and the client break handler turn them
        // on.
        if (openPortalFxObject)
        {
            openPortalFxObject.SetActive(false);
        }
        if (portalConnectedFxObject)
        {
            portalConnectedFxObject.SetActive(false);
        }
    }

    private void HandleBreakServerSide(BreakableProp prop)
    {
        if (!isConnected)
        {
            return;
        }

        onBreak?.Invoke();
    }

    private void HandleBreakClientSide()
    {
        if (!isConnected)
        {
            return;
        }

        if (passageDir == HiddenPortalSide.Entrance)
        {
            if (portalConnectedFxObject)
            {
                portalConnectedFxObject.SetActive(false);
            }
            if (openPortalFxObject)
            {
                openPortalFxObject.SetActive(true);
            }
            interactable.gameObject.SetActive(true);
        }

        if (activePortalFxPrefab)
        {
            SpriteFx.Pool.Spawn(activePortalFxPrefab, transform.position + Vector3.down * 0.0001f);
        }
    }

    private void HandleInteraction(GameObject actor)
    {
        PlayerAvatar player = actor.GetComponent<PlayerAvatar>();
        // Dead or fighting players get no sound and no travel; players blocked from moving hear
        // the sound but do not travel.
        if (player.IsDead || player.IsInBattle)
        {
            return;
        }
        if (enterSound)
        {
            enterSound.Play();
        }
        if (!player.CanMove || player.blockMoveByInput > 0 || player.CanFastMove.IsFalse())
        {
            return;
        }
        ScreenFader.Instance.FadeOut(ScreenFader.ScreenType.None, delegate
        {
            // The same checks run again when the fade callback fires, since the player's state can
            // change during the fade.
            if (!player.IsDead && !player.IsInBattle)
            {
                if (!player.CanMove || player.blockMoveByInput > 0 || player.CanFastMove.IsFalse())
                {
                    return;
                }
                player.ReqSetPosition(targetPosition, true);
            }
        }, true, 0.2f, 4f, 0f);
        ScreenFader.Instance.SetFadeColor(new Color(0.1f, 0f, 0f, 1f), false);
    }

    public XElement Export()
    {
        XElement linkPortalElement = new XElement("hiddenPortal");

        // 패시지 방향
        linkPortalElement.Add(new XElement("passageDir", passageDir.ToString()));

        return linkPortalElement;
    }

    public void Import(XElement element)
    {
        // Only the passage side is read; Enum.Parse throws on an unknown name, and writing through
        // the Network property lets the value sync.
        XElement linkPortalElement = element.Element("hiddenPortal");
        if (linkPortalElement != null)
        {
            // 패시지 방향
            XElement passageDirElement = linkPortalElement.Element("passageDir");
            if (passageDirElement != null)
                NetworkpassageDir = (HiddenPortalSide)Enum.Parse(typeof(HiddenPortalSide), passageDirElement.Value);
        }
    }
}
