/*
 * Animates a cluster of mushrooms on a breakable prop: each mushroom bounces on its own random
 * interval, and all switch to a broken state once the prop breaks. Start builds a timer, a trigger
 * and a transition set for each mushroom, and Update fires the trigger when that timer runs out.
 * Shadows are hidden from the prop's client-side break event.
 */
using System.Collections.Generic;
using UnityEngine;

public class MushroomHive : MonoBehaviour {
    public List<Animator2D_SpriteRenderer> mushrooms = new List<Animator2D_SpriteRenderer>();
    public List<GameObject>                shadows   = new List<GameObject>();

    /// <summary>
    /// These lists are index-aligned with mushrooms and filled in Start, so mushrooms must not
    /// change afterwards.
    /// </summary>
    private List<Timer>   mushroomBounceTimer   = new List<Timer>();
    private List<Trigger> mushroomBounceTrigger = new List<Trigger>();
    private BreakableProp prop;

    void Start() {
        prop = GetComponent<BreakableProp>();
        prop.OnBreak_ClientSide += OnBreak_ClientSide;

        foreach (var mushroom in mushrooms) {
            // The first delay is random between 0.5 and 5 seconds, so the mushrooms do not bounce
            // in unison.
            mushroomBounceTimer.Add(new Timer(Random.Range(0.5f, 5f)));

            Trigger trigger = new Trigger();
            mushroomBounceTrigger.Add(trigger);

            List<FSMTransitionMetadata> transitions = new List<FSMTransitionMetadata>() {
                // Idle -> Bounce
                new FSMTransitionMetadata("IDLE", "BOUNCE", new FSMTransitionCriteria(() => {
                    return trigger.IsTriggered();
                }), true),
                // Bounce -> Idle
                new FSMTransitionMetadata("BOUNCE", "IDLE", new FSMTransitionCriteria(() => {
                    return true;
                }), true),
                // X -> Broken
                new FSMTransitionMetadata("ANY", "BROKEN", new FSMTransitionCriteria(() => {
                    return prop.IsBroken;
                }))
            };
            mushroom.SetTransition(transitions);
            // Passes GetSpeed as a callback rather than a fixed value, giving the bounce a random
            // speed between 0.5 and 2.
            mushroom.SetAnimationSpeed("BOUNCE", GetSpeed);
        }
    }

    private void OnBreak_ClientSide() {
        foreach (var shadow in shadows) shadow.SetActive(false);
    }

    void Update() {
        for (int i = 0; i < mushrooms.Count; i++) {
            if (mushroomBounceTimer[i].Update(Time.deltaTime)) {
                mushroomBounceTrigger[i].SetValue(true);
                // Each firing draws a fresh interval, so the bounce rhythm never settles into a
                // pattern.
                mushroomBounceTimer[i].time = Random.Range(0.5f, 5f);
            }
        }
    }

    private float GetSpeed() {
        return Random.Range(0.5f, 2f);
    }
}
