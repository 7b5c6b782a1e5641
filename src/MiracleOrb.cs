

/*
 * Interactable orb holding one Miracle instance for a player to claim. Highlighting plays a sound
 * and shows the miracle tooltip above the orb. Interacting first grants the miracle's items, then
 * the miracle itself, and clears Connected. This stops the orb being interactable and lets
 * MiracleSelector see that a choice was made.
 */
using System.Linq;

using FMODUnity;

using UnityEngine;

public class MiracleOrb : Interactable
{
    public Miracle Connected { get; protected set; }
    public GameObject selectFxPrefab;
    public StudioEventEmitter selectSoundEvent;
    public StudioEventEmitter inSoundEvent;

    public SpriteRenderer miracleSpriteRenderer;

    public override void InteractionHighlighted()
    {
        base.InteractionHighlighted();

        if(inSoundEvent)
        {
            inSoundEvent.Play();
        }

        UIManager.Instance.GetElement<UI_MiracleTooltip>().Open(null, null, Vector2.zero, Connected);

        UIManager.Instance.GetElement<UI_MiracleTooltip>().ActivateFGuide();
        // Anchors the tooltip just above the orb's top, at Height plus 0.25 units.
        UIManager.Instance.GetElement<UI_MiracleTooltip>().AttachToWorldTarget(transform,new Vector2(0.5f,0),new Vector3(0,Height+0.25f));
    }

    public override void InteractionDisabled()
    {
        base.InteractionDisabled();

        UIManager.Instance.GetElement<UI_MiracleTooltip>().Close();
    }

    public override bool IsInteractable(GameObject actor)
    {
        return base.IsInteractable(actor) && Connected != null;
    }

    public override void Interactive(GameObject actor)
    {
        base.Interactive(actor);

        var avatar = actor.GetComponent<UnitAvatar>();
        if (avatar && Connected.Items != null)
        {
            // All or nothing: with 2 items and only 1 free charm slot, nothing is granted and
            // Connected stays set.
            if (avatar.Inventory.GetEmptySlotCount(EItemType.Charm) < Connected.Items.Count)
            {
                Debug.LogWarning("인벤토리 꽉차서 실패");
                return;
            }

            var items = Connected.Items.ToArray();
            avatar.Inventory.AddItems(items);
        }

        var miracleController = actor.GetComponent<MiracleController>();

        if (miracleController)
        {
            miracleController.AddMiracle(Connected.id);
            Connected = null;
            // The effect appears at the orb, but its body height comes from the claiming actor's
            // centre.
            CreateSelectFx(transform.position, miracleController.TopdownActor.CenterYPos);

            if (selectSoundEvent)
            {
                selectSoundEvent.Play();
            }
        }
    }

    protected virtual void CreateSelectFx(Vector2 pos,float yPos)
    {
        SpriteFx x = SpriteFx.Pool.Spawn(selectFxPrefab,pos,null);
        x.SetBodyYPos(yPos);
    }

    public virtual void SetMiracle(Miracle prefab,int seed)
    {
        // The sprite comes from the prefab, while the live instance is parented under the orb.
        miracleSpriteRenderer.sprite = prefab.miracleImage;


        Connected = Instantiate(prefab, transform);
    }
}
