/*
 * Removes a dead unit's body. Each instance plays a fire effect when the unit's client-side death
 * fires, and on the server the unit's inventory is cleared and its network object destroyed 0.1 s
 * after death.
 */
using Mirror;
using UnityEngine;

public class UnitAddon_CorpseRemover : MonoBehaviour
{
    private UnitAvatar unit;
    string corpseRemoveFxPrefabID = "ElementalFireEndFx";

    void Awake()
    {
        if (!TryGetComponent(out unit))
            return;

        unit.OnDieClientside += CreateDestroyFx;
        // Only the server despawns the corpse, so OnDie is hooked only when a server is running.
        if (!NetworkServer.active)
            return;

        unit.OnDie += OnDie;
    }

    private void OnDestroy()
    {
        if (!unit)
            return;

        unit.OnDieClientside -= CreateDestroyFx;
        if (!unit.isServer)
            return;

        unit.OnDie -= OnDie;
    }

    void OnDie(DamageInstance diedFrom)
    {
        Invoke(nameof(OnDieServerSide), 0.1f);
    }

    void OnDieServerSide()
    {
        if (unit.Inventory != null)
        {
            unit.Inventory.ForceRemoveAll();
        }
        NetworkServer.Destroy(gameObject);
    }

    void CreateDestroyFx()
    {
        SpriteFx.Pool.Spawn(corpseRemoveFxPrefabID, unit.transform.position, null)
            .SetBodyYPos(unit.TopdownActor.CenterYPos);
    }
}
