/*
 * Two-step interactable device: the first interaction plays the work sound and sets workingPhase
 * to 1, which the 2D animator's IDLE to WORKING transition detects; when WORKING exits, Work sets
 * phase 2. A later interaction in phase 2 fades the screen out and switches on target, whose only
 * branch does nothing. Target settings round-trip through XML.
 */
using System.Collections.Generic;
using System.Xml.Linq;
using UnityEngine;

public class AreaTeleporter : Interactable, IXml
{
    public Animator2D_SpriteRenderer animator;
    public FMODUnity.StudioEventEmitter workSoundEvent;

    /// <summary>
    /// Shows workDescription until the device is activated.
    /// </summary>
    public override LocalizedString InteractionDescription => workingPhase == 0 ? workDescription : interactionDescription;

    [Header("Animation")]
    public LocalizedString workDescription = new("Interaction_ActivateDevice");
    [Header("Targets")]
    public ETarget target;
    public string targetSpawnPoint;
    public Vector3 targetSpawnOffset;

    public enum ETarget
    {
        SpawnPoint,
    }

    /// <summary>
    /// 0 idle, 1 working, 2 ready.
    /// </summary>
    private int workingPhase = 0;

    public override string ToString()
    {
        return base.ToString();
    }

    protected virtual void Start()
    {
        if (animator)
        {
            var transitions = new List<FSMTransitionMetadata>();
            transitions.Add(new FSMTransitionMetadata("IDLE", "WORKING", new FSMTransitionCriteria(() => { return workingPhase == 1; }), false));
            // The criterion is always met, so WORKING moves to EXIT as soon as it is evaluated.
            transitions.Add(new FSMTransitionMetadata("WORKING", "EXIT", new FSMTransitionCriteria(() => { return true;  }), true));
            animator.SetTransition(transitions);
            // Work is reached only through onExit, so without an animator the phase never reaches
            // 2.
            animator.onExit += Work;
        }
    }

    public override bool IsInteractable(GameObject actor)
    {
        // Blocks interaction while the device is working.
        return base.IsInteractable(actor) && workingPhase != 1;
    }

    public override void Interactive(GameObject actor)
    {
        base.Interactive(actor);
        // Actors without CombatBehaviour get only the base interaction.
        var combatBehaviour = actor.GetComponent<CombatBehaviour>();
        if (!combatBehaviour)
            return;

        if (workingPhase == 0)
        {
            if (workSoundEvent) workSoundEvent.Play();
            workingPhase = 1;
        }
        else if (workingPhase == 2)
        {
            ScreenFader.Instance.FadeOut(ScreenFader.ScreenType.None, () =>
            {
                switch (target)
                {
                    default:
                        break;
                }

            });
        }
    }

    public XElement Export()
    {
        var element = new XElement("areaTeleporter");
        element.Add(new XElement("target", $"{((int)target)}"));
        element.Add(new XElement("targetSpawnPoint", $"{targetSpawnPoint}"));
        // The Vector3 offset passes through a Vector2 conversion, so z is not stored and comes
        // back as 0 on import.
        element.Add(new XElement("targetSpawnOffset", $"{BratavexUtility.Vector2ToString(targetSpawnOffset)}"));
        return element;
    }

    public void Import(XElement element)
    {
        // Reads an areaTeleporter child of the given element, whereas Export returns that element
        // itself; without the child nothing changes.
        var e_targetInfo = element.Element("areaTeleporter");
        if (e_targetInfo != null)
        {
            // target and targetSpawnPoint must be present once the child exists; only the offset
            // is optional.
            target = (ETarget)int.Parse(e_targetInfo.Element("target").Value);
            targetSpawnPoint = e_targetInfo.Element("targetSpawnPoint").Value;
            var e_spawnOffset = e_targetInfo.Element("targetSpawnOffset");
            if (e_spawnOffset != null)
            {
                targetSpawnOffset = BratavexUtility.ParseToVector2(e_spawnOffset.Value);
            }
        }
    }

    private void Work()
    {
        workingPhase = 2;
    }
}
