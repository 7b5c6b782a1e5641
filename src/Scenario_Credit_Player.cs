/*
 * Gives a credits-scene actor a body sprite that matches the costume of the camera's observer.
 * Start resolves the observer's skin prefab, finds that prefab's 2D animator, looks up the
 * animation state for currentState (falling back to IDLE) and picks a random frame from that
 * state's timeline. A null at any step yields a null sprite, and a null result or a thrown
 * exception leaves the renderer's starting sprite in place.
 */
using System.Collections.Generic;
using System.Linq;
using Febucci.UI;
using UnityEngine;
using UnityEngine.Events;
using Random = UnityEngine.Random;

public class Scenario_Credit_Player : MonoBehaviour
{
    public enum EState
    {
        Idle = 0,
        Move = 1,
        Down = 2,
    }

    public EState currentState;

    /// <summary>
    /// Cached in Awake so that Start, which runs after every Awake, can use it.
    /// </summary>
    private TopdownActorRenderingMetadata actor;
    private void Awake()
    {
        actor = GetComponent<TopdownActorRenderingMetadata>();
    }

    private void Start()
    {
        if (actor && actor.bodyRenderer)
        {
            // Kept aside so that both a null lookup and an exception can restore the sprite the
            // renderer began with.
            var defaultSprite = actor.bodyRenderer.sprite;

            try
            {
                // A null GameCamera.Instance throws here and is handled by the catch below; a null
                // Observer is handled inside ResolveSkinPrefab.
                GameObject skinPrefab = ResolveSkinPrefab(GameCamera.Instance.Observer);
                Sprite newSprite = GetRandomStateSprite(skinPrefab, currentState);

                actor.bodyRenderer.sprite = newSprite ? newSprite : defaultSprite;
            }
            catch (System.Exception e)
            {
                Debug.LogError("Scenario_Credit_Player : " + e.Message);

                actor.bodyRenderer.sprite = defaultSprite;
            }
        }
    }

    /// <summary>
    /// Tries the observer's current skin ID first. If no skin is found, it uses the default skin of
    /// the observer's current costume, and if that costume is not found either, the default skin of
    /// the costume with ID PinkRabbit. Returns null for a null observer or when no skin is found.
    /// </summary>
    private static GameObject ResolveSkinPrefab(PlayerAvatar observer)
    {
        if (!observer) return null;

        CostumeSkinEntity currentSkin = CostumeDatabase.GetCostumeSkinByID(observer.currentCostumeSkin);
        if (!currentSkin)
        {
            CostumeEntity costume = CostumeDatabase.FindCostumeByID(observer.currentCostume);
            if (!costume)
            {
                costume = CostumeDatabase.FindCostumeByID("PinkRabbit");
            }

            if (costume)
            {
                currentSkin = CostumeDatabase.FindDefaultCostumeSkin(costume.id);
            }
        }

        return !currentSkin ? null : currentSkin.skinPrefab;
    }

    /// <summary>
    /// Maps each state to the uppercase name that FindState compares against; every value other
    /// than Move or Down, Idle included, maps to IDLE.
    /// </summary>
    private static string GetStateName(EState state)
    {
        switch (state)
        {
            case EState.Move:
                return "MOVE";
            case EState.Down:
                return "FALL";
            default:
                return "IDLE";
        }
    }

    private static Sprite GetRandomStateSprite(GameObject skinPrefab, EState state)
    {
        if (!skinPrefab) return null;

        // The animator may sit on the prefab root or on a child; the true argument also searches
        // inactive children.
        Animator2D_Basic animator = skinPrefab.GetComponent<Animator2D_Basic>();
        if (!animator)
        {
            animator = skinPrefab.GetComponentInChildren<Animator2D_Basic>(true);
        }

        if (!animator || !animator.currentSet) return null;

        string stateName = GetStateName(state);
        AnimationSet.StateInfo stateInfo = FindState(animator.currentSet, stateName);
        // A missing MOVE or FALL state falls back to IDLE; a missing IDLE state has nothing
        // further to fall back to.
        if (stateInfo == null && stateName != "IDLE")
        {
            stateInfo = FindState(animator.currentSet, "IDLE");
        }

        if (stateInfo == null) return null;

        // Null frames and frames without a sprite are dropped, so a non-empty list yields only
        // real sprites.
        List<Sprite> sprites = stateInfo.timeline
            .Where(f => f != null && f.sprite != null)
            .Select(f => f.sprite)
            .ToList();

        if (sprites.Count == 0) return null;

        // The int overload excludes the upper bound, so four sprites give an index from 0 to 3.
        return sprites[Random.Range(0, sprites.Count)];
    }

    private static AnimationSet.StateInfo FindState(AnimationSet set, string stateName)
    {
        // The stored name is upper-cased before comparing, so "Idle" or "idle" matches IDLE;
        // entries with a null or empty name are skipped, and the first match wins.
        return set.sprites.FirstOrDefault(s => s != null && !string.IsNullOrEmpty(s.state) && s.state.ToUpper() == stateName);
    }
}
