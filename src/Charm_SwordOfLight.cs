/*
 * Shows a set of wing objects that trail the owning avatar on clients while the effect is enabled,
 * with more wings visible at higher levels. The wings are spawned once, off-screen, at Start. They
 * are kept in three parallel lists indexed alike: the object, its first child and its target
 * position. Update_Client snaps them to the avatar when the attachment changes and eases them
 * toward it every frame. Teleports snap them again so they don't glide from the old spot.
 */
using System.Collections.Generic;
using UnityEngine;
using Mirror;

public class Charm_SwordOfLight : Charm_StatusInstance
{
    [Header("SwordOfLight")]
    public List<GameObject> wingsPrefabs = new List<GameObject>();
    public float localPosition = 0.375f;
    List<GameObject> wingsObjects = new List<GameObject>();
    List<Transform> wingsObjectBodys = new List<Transform>();
    List<Vector3> targetPoss = new List<Vector3>();

    UnitAvatar attached;

    void Start()
    {
        foreach (GameObject p in wingsPrefabs)
        {
            // Each wing is parked at (-999, 0) until an avatar is attached. Its first child is the
            // body that gets the height offset.
            GameObject spawn = Instantiate(p, new Vector3(-999, 0), Quaternion.identity);
            wingsObjects.Add(spawn);
            targetPoss.Add(Vector3.zero);
            wingsObjectBodys.Add(spawn.transform.GetChild(0));
        }
    }

    private void OnDestroy()
    {
        foreach (GameObject p in wingsObjects)
        {
            Destroy(p);
        }
        wingsObjects.Clear();
        wingsObjectBodys.Clear();
        targetPoss.Clear();
    }

    protected override void OnConnected(int instanceID)
    {
        base.OnConnected(instanceID);
        NetworkAvatar.OnSetPositionClientside += HandleTeleport;
    }

    protected override void OnDisconnected()
    {
        base.OnDisconnected();
        NetworkAvatar.OnSetPositionClientside -= HandleTeleport;
    }

    void HandleTeleport(Vector3 position, bool teleport)
    {
        if(teleport == true)
        {
            if (wingsObjects.Count > 0 && attached)
            {
                for (int i = 0; i < wingsObjects.Count; i++)
                {
                    wingsObjects[i].transform.position = targetPoss[i] = position + Vector3.up * localPosition + Vector3.up * 0.0625f * i;
                }
            }
        }
    }

    protected override void Update_Client()
    {
        base.Update_Client();
        UnitAvatar nowAttached = NetworkAvatar;
        // A disabled effect counts as no avatar, which hides and parks the wings.
        if (IsEffectEnabled == false)
        {
            nowAttached = null;
        }
        if (attached != nowAttached)
        {
            attached = nowAttached;
            for (int i = 0; i < wingsObjects.Count; i++)
            {
                if (attached)
                {
                    wingsObjects[i].transform.position = targetPoss[i] = attached.transform.position + Vector3.up * localPosition + Vector3.up * 0.0625f * i;
                    // Visible wings scale with level. With three wings, level index 1 and maxLevel
                    // 2, count = round(2 × 0.5) = 1, so wings 0 and 1 show.
                    int count = Mathf.RoundToInt((wingsObjects.Count - 1) * ((float)CurrentLevelToIdx() / maxLevel));
                    wingsObjects[i].SetActive(i <= count);
                }
                else
                {
                    wingsObjects[i].transform.position = new Vector3(-999, 0);
                    wingsObjects[i].SetActive(false);
                }
            }
        }
        for (int i = 0; i < wingsObjects.Count; i++)
        {
            if (wingsObjects[i] && attached)
            {
                targetPoss[i] = attached.transform.position + Vector3.up * localPosition;
                Vector3 offset = targetPoss[i] - wingsObjects[i].transform.position;
                // Each frame closes 18 × deltaTime of the remaining gap, which gives an
                // exponential ease. This target has no per-wing 0.0625 step, so wings stacked on a
                // snap drift to the same point.
                wingsObjects[i].transform.position += offset * 18f * Time.deltaTime;
                // The body's local height follows the avatar's YPos.
                wingsObjectBodys[i].localPosition = new Vector3(0, attached.TopdownActor.YPos);
            }
        }
    }

    protected override void OnUpdatedLevel(int oldLevel, int newLevel)
    {
        base.OnUpdatedLevel(oldLevel, newLevel);

        for (int i = 0; i < wingsObjects.Count; i++)
        {
            int count = Mathf.RoundToInt((wingsObjects.Count - 1) * ((float)LevelToIdx(newLevel) / maxLevel));
            wingsObjects[i].SetActive(i <= count);
        }
    }
}
