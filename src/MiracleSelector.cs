
/*
 * Lays out a row of orbs offering distinct miracles of one tier, chosen by a generator seeded with
 * RandomID, so SetRandomID must run before Start for the choice to follow it. Once any orb's
 * miracle is claimed, it raises OnSelectMiracle and hides every orb.
 */
using System.Collections.Generic;
using System.Linq;

using UnityEngine;

public class MiracleSelector : MonoBehaviour, IRandomID
{
    public int RandomID { get; private set; }

    public Miracle.ETier targetTier = Miracle.ETier.Tier1;
    public GameObject miracleOrbPrefab;
    public int miracleCount = 3;
    public float miraclePointYOffset = -2;

    List<MiracleOrb> orbs = new List<MiracleOrb>();

    public event System.Action OnSelectMiracle;

    private void OnDrawGizmos()
    {
        for (int i = 0; i < miracleCount; i++)
        {
            // Offsets centre the row on this object: with 3 orbs they are -2.5, 0 and 2.5.
            Gizmos.DrawWireSphere(transform.position + new Vector3((i * 2.5f) - (float)((miracleCount - 1) * 1.25f), miraclePointYOffset), 1f);
        }
    }
    private void Start()
    {
        orbs.Clear();
        System.Random random = new System.Random(RandomID);
        var miracles = MiracleDatabase.FindMireclesByTier(targetTier);

        for (int i = 0; i < miracleCount; i++)
        {
            int select = random.Next(0, miracles.Count);

            // Orbs are parented to this object's parent, as its siblings.
            GameObject orbObject = Instantiate(miracleOrbPrefab,transform.position + new Vector3((i * 2.5f) - (float)((miracleCount - 1) * 1.25f), miraclePointYOffset), Quaternion.identity, transform.parent);
            var orb = orbObject.GetComponent<MiracleOrb>();
            orb.SetMiracle(miracles[select], random.Next());
            orbs.Add(orb);
            // Removing the pick keeps later orbs from repeating a miracle.
            miracles.RemoveAt(select);
        }
    }

    private void Update()
    {
        bool select = false;

        foreach (var orb in orbs)
        {
            if(orb.Connected == null)
            {
                select = true;
                break;
            }
        }

        if(select)
        {
            OnSelectMiracle?.Invoke();
            foreach (var orb in orbs)
            {
                orb.gameObject.SetActive(false);
            }
            // Clearing the list makes the event fire only once.
            orbs.Clear();
        }
    }
    public void SetRandomID(int id)
    {
        RandomID = id;
    }
}
