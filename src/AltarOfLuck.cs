/*
 * Offers a one-time choice between two stat rewards: extra max HP, or defense. Either choice works
 * only for an actor with a PlayerAvatar. It adds a status named from a type and an amount, and
 * shows a green floating label at the chosen sprite. It then disables both options and marks the
 * altar as used on the map.
 */
using Mirror;
using UnityEngine;

public class AltarOfLuck : AreaProp
{
    public SpriteRenderer maxHpSprite;
    public SpriteRenderer defenseSprite;

    /// <summary>
    /// A plain field, not network-synced. Once set, both Select methods return at once.
    /// </summary>
    bool used = false;
    public Interactable maxHpInteractable;
    public Interactable defenseInteractable;
    public int maxHp = 10;
    public int defense = 5;

    public FMODUnity.StudioEventEmitter acquireSound;

    public void SelectMaxHp(GameObject actor)
    {
        if (used) return;

        // An actor without a PlayerAvatar changes nothing, so the altar stays available.
        if (actor.TryGetComponent(out PlayerAvatar player))
        {
            used = true;

            maxHpSprite.enabled = false;
            defenseSprite.enabled = false;

            // With the default 10, the status name is "MAX_HP_NORATIO/10".
            var statusName = "MAX_HP_NORATIO/" + maxHp;
            player.CmdAddOrphanedStatusInstance(statusName);
            // Heals by the same amount that was added to max HP.
            player.CmdHeal(maxHp);

            var dynamicStatus = StatusDatabase.CreateStatusEntity(statusName);
            // The label is placed at the sprite plus a random offset inside a unit circle, so
            // repeated labels do not stack exactly.
            UIManager.Pool.Spawn<UI_DamageParticle>((Vector2)maxHpSprite.transform.position + UnityEngine.Random.insideUnitCircle).SetDamage(
                dynamicStatus.ToSimpleString(includeValue: true),
                Color.green
            );
            if (acquireSound)
            {
                acquireSound.Play();
            }

            MapElementUse();

            maxHpInteractable.enabled = false;
            defenseInteractable.enabled = false;
        }
    }

    public void SelectDefense(GameObject actor)
    {
        if (used) return;

        if (actor.TryGetComponent(out PlayerAvatar player))
        {
            used = true;

            maxHpSprite.enabled = false;
            defenseSprite.enabled = false;

            // With the default 5, the status name is "DEFENSE/5". Unlike the HP choice, no heal
            // follows.
            var statusName = "DEFENSE/" + defense;
            player.CmdAddOrphanedStatusInstance(statusName);

            var dynamicStatus = StatusDatabase.CreateStatusEntity(statusName);
            UIManager.Pool.Spawn<UI_DamageParticle>((Vector2)defenseSprite.transform.position + UnityEngine.Random.insideUnitCircle).SetDamage(
                dynamicStatus.ToSimpleString(includeValue: true),
                Color.green
            );

            if (acquireSound)
            {
                acquireSound.Play();
            }

            MapElementUse();

            maxHpInteractable.enabled = false;
            defenseInteractable.enabled = false;
        }
    }
}
