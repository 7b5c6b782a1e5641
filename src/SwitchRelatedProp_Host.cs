/*
 * Switch-driven prop that follows the switch only while the server also hosts a local player.
 * Without a host player the objects are forced into the false state and polling waits. Once
 * HasHostPlayer finds one, Update reads SwitchManager on each switchCheckDelayTimer tick and
 * pushes changes into the currentValue SyncVar. That SyncVar's hook applies the value through
 * SetActive.
 */
using UnityEngine;
using Mirror;
using System.Collections.Generic;
using System.Runtime.InteropServices;

public class SwitchRelatedProp_Host : NetworkBehaviour
{
    public string relatedSwitch = "";
    public GameObject targetObject;
    public GameObject oppositeObject;

    public List<GameObject> targetObjects = new List<GameObject>();
    public List<GameObject> oppositeObjects = new List<GameObject>();

    [SyncVar(hook = nameof(OnSwitchValueChanged))]
    public bool currentValue;

    public bool NetworkcurrentValue
    {
        get => currentValue;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref currentValue, 1uL, OnSwitchValueChanged);
    }

    public Timer switchCheckDelayTimer = new Timer(0.5f);
    public bool isDestinySwitch = true;

    // 是否为服务器主机
    private bool isHost;

    // 当开关值发生变化时调用
    private void OnSwitchValueChanged(bool oldValue, bool newValue)
    {
        SetActive(newValue);
    }

    public override void OnStartServer()
    {
        isHost = HasHostPlayer();

        // isHost is set only on the server (here or later in Update), so pure clients never poll
        // and rely on the SyncVar hook alone.
        if (!isHost)
        {
            // With no host player yet, everything starts in the false state: target objects off,
            // opposite objects on.
            SetActive(false);
            return;
        }

        bool switchValue;
        if (isDestinySwitch)
            switchValue = SwitchManager.GetDestinySwitch(relatedSwitch, false);
        else
            switchValue = SwitchManager.GetSwitch(relatedSwitch, false);

        NetworkcurrentValue = switchValue;
    }

    void Update()
    {
        // 如果不是主机，不执行任何操作
        if (!isHost)
        {
            // A server without a host player re-checks every frame, so it starts following the
            // switch from the first frame a host player is found.
            if (!isServer || !HasHostPlayer())
                return;
            isHost = true;
        }

        if (switchCheckDelayTimer.Update(Time.deltaTime))
        {
            bool switchValue;
            if (isDestinySwitch)
                switchValue = SwitchManager.GetDestinySwitch(relatedSwitch, false);
            else
                switchValue = SwitchManager.GetSwitch(relatedSwitch, false);

            // 只有当值真正变化时才更新
            if (currentValue != switchValue)
            {
                NetworkcurrentValue = switchValue;
            }
        }
    }

    private bool HasHostPlayer()
    {
        // 遍历服务器的所有连接，检查是否有客户端既是拥有者又是服务器
        foreach (var conn in NetworkServer.connections.Values)
        {
            // Connections without a spawned identity are skipped; a host player is one whose
            // PlayerAvatar is both locally owned and running on the server.
            if (conn.identity)
            {
                PlayerAvatar player = conn.identity.GetComponent<PlayerAvatar>();
                if (player.isOwned && player.isServer)
                    return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Used by both the start-up reset and the SyncVar hook, so the mapping from value to objects
    /// is the same in both places.
    /// </summary>
    void SetActive(bool newValue)
    {
        // 激活目标对象
        if (targetObject)
            targetObject.SetActive(newValue);
        if (oppositeObject)
            oppositeObject.SetActive(!newValue);

        // 激活目标对象列表
        if (targetObjects != null && targetObjects.Count > 0)
        {
            foreach (GameObject go in targetObjects)
            {
                go.SetActive(newValue);
            }
        }

        // 反向激活目标对象列表
        if (oppositeObjects != null && oppositeObjects.Count > 0)
        {
            foreach (GameObject go in oppositeObjects)
            {
                go.SetActive(!newValue);
            }
        }
    }
}
