/*
 * Builds the animation transition table for the animator on the same GameObject, so the book's
 * animation follows two public fields. currentClass picks one of four element branches out of
 * IDLE. castingState moves each branch through casting, loop, fire and end states. Awake must run
 * before Start, because Start reads TopdownActor. ResetBook raises a trigger that the last rule,
 * from ANY to IDLE, polls.
 */
using System.Collections.Generic;
using UnityEngine;

public class MagicBook : MonoBehaviour
{
    /// <summary>
    /// Read only by the criteria lambdas: 1 takes an IDLE_ element state to its CASTING_ state, 2
    /// takes a CASTING_..._LOOP state to FIRE_, and 0 sends a loop state back to idle or a FIRE_
    /// state on to END_.
    /// </summary>
    public int castingState;
    public TopdownActorRenderingMetadata TopdownActor { get; private set; }
    /// <summary>
    /// While this stays Unknown, none of the four criteria out of IDLE hold.
    /// </summary>
    public EMagicClass currentClass = EMagicClass.Unknown;

    /// <summary>
    /// Its IsTriggered method is passed as the criterion of the ANY-to-IDLE rule, so the rule reads
    /// the trigger's state each time it is checked.
    /// </summary>
    private Trigger resetTrigger = new();

    private void Awake()
    {
        TopdownActor = GetComponent<TopdownActorRenderingMetadata>();
    }

    /// <summary>
    /// The lambdas capture this, so they read the fields' current values when they are evaluated.
    /// Example with currentClass Fire: IDLE goes to IDLE_FIRE; castingState 1 gives CASTING_FIRE,
    /// whose always-true criterion leads to CASTING_FIRE_LOOP; then 2 gives FIRE_FIRE, 0 gives
    /// END_FIRE, and an always-true criterion returns to IDLE_FIRE.
    /// </summary>
    private void Start()
    {
        var tm = new List<FSMTransitionMetadata>
        {
            new FSMTransitionMetadata("IDLE", "IDLE_EARTH", new FSMTransitionCriteria(() => currentClass == EMagicClass.Earth)),
            new FSMTransitionMetadata("IDLE", "IDLE_FIRE", new FSMTransitionCriteria(() => currentClass == EMagicClass.Fire)),
            new FSMTransitionMetadata("IDLE", "IDLE_WATER", new FSMTransitionCriteria(() => currentClass == EMagicClass.Water)),
            new FSMTransitionMetadata("IDLE", "IDLE_AIR", new FSMTransitionCriteria(() => currentClass == EMagicClass.Air)),

            new FSMTransitionMetadata("IDLE_EARTH", "CASTING_EARTH", new FSMTransitionCriteria(() => castingState == 1)),
            new FSMTransitionMetadata("IDLE_FIRE", "CASTING_FIRE", new FSMTransitionCriteria(() => castingState == 1)),
            new FSMTransitionMetadata("IDLE_WATER", "CASTING_WATER", new FSMTransitionCriteria(() => castingState == 1)),
            new FSMTransitionMetadata("IDLE_AIR", "CASTING_AIR", new FSMTransitionCriteria(() => castingState == 1)),

            new FSMTransitionMetadata("CASTING_EARTH", "CASTING_EARTH_LOOP", new FSMTransitionCriteria(() => true), true),
            new FSMTransitionMetadata("CASTING_FIRE", "CASTING_FIRE_LOOP", new FSMTransitionCriteria(() => true), true),
            new FSMTransitionMetadata("CASTING_WATER", "CASTING_WATER_LOOP", new FSMTransitionCriteria(() => true), true),
            new FSMTransitionMetadata("CASTING_AIR", "CASTING_AIR_LOOP", new FSMTransitionCriteria(() => true), true),

            new FSMTransitionMetadata("CASTING_EARTH_LOOP", "IDLE_EARTH", new FSMTransitionCriteria(() => castingState == 0)),
            new FSMTransitionMetadata("CASTING_FIRE_LOOP", "IDLE_FIRE", new FSMTransitionCriteria(() => castingState == 0)),
            new FSMTransitionMetadata("CASTING_WATER_LOOP", "IDLE_WATER", new FSMTransitionCriteria(() => castingState == 0)),
            new FSMTransitionMetadata("CASTING_AIR_LOOP", "IDLE_AIR", new FSMTransitionCriteria(() => castingState == 0)),

            new FSMTransitionMetadata("CASTING_EARTH_LOOP", "FIRE_EARTH", new FSMTransitionCriteria(() => castingState == 2)),
            new FSMTransitionMetadata("CASTING_FIRE_LOOP", "FIRE_FIRE", new FSMTransitionCriteria(() => castingState == 2)),
            new FSMTransitionMetadata("CASTING_WATER_LOOP", "FIRE_WATER", new FSMTransitionCriteria(() => castingState == 2)),
            new FSMTransitionMetadata("CASTING_AIR_LOOP", "FIRE_AIR", new FSMTransitionCriteria(() => castingState == 2)),

            new FSMTransitionMetadata("FIRE_EARTH", "END_EARTH", new FSMTransitionCriteria(() => castingState == 0)),
            new FSMTransitionMetadata("FIRE_FIRE", "END_FIRE", new FSMTransitionCriteria(() => castingState == 0)),
            new FSMTransitionMetadata("FIRE_WATER", "END_WATER", new FSMTransitionCriteria(() => castingState == 0)),
            new FSMTransitionMetadata("FIRE_AIR", "END_AIR", new FSMTransitionCriteria(() => castingState == 0)),

            new FSMTransitionMetadata("END_EARTH", "IDLE_EARTH", new FSMTransitionCriteria(() => true), true),
            new FSMTransitionMetadata("END_FIRE", "IDLE_FIRE", new FSMTransitionCriteria(() => true), true),
            new FSMTransitionMetadata("END_WATER", "IDLE_WATER", new FSMTransitionCriteria(() => true), true),
            new FSMTransitionMetadata("END_AIR", "IDLE_AIR", new FSMTransitionCriteria(() => true), true),

            new FSMTransitionMetadata("ANY", "IDLE", new FSMTransitionCriteria(resetTrigger.IsTriggered)),
        };

        // Needs the TopdownActorRenderingMetadata that Awake fetched from this GameObject.
        TopdownActor.animator.SetTransition(tm);
    }

    public void ResetBook() {
        // Only raises the trigger. currentClass and castingState keep their values, so the same
        // IDLE criteria still hold after the reset.
        resetTrigger.SetValue(true);        
    }
}
