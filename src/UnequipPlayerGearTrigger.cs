/*
 * A trigger area that, once the observed player's position enters its collider, unequips that
 * player's weapon, resets their costume to a default skin, and turns their aim. Update polls each
 * frame until the overlap happens, then disables itself, so the reset runs once.
 */
using UnityEngine;
using System;
using Mirror;
using WaitUntil = UnityEngine.WaitUntil;
using Color = UnityEngine.Color;
using UnityEngine.Tilemaps;
using UnityEngine.Events;
using UnityEngine.Rendering.Universal;
using FMODUnity;
using FMOD.Studio;
using Task = System.Threading.Tasks.Task;
using Debug = UnityEngine.Debug;
using UnityStatus = UnityEngine.Networking.UnityWebRequest.Result;
using TextMeshProUGUI = TMPro.TextMeshProUGUI;
using Random = UnityEngine.Random;

public class UnequipPlayerGearTrigger : MonoBehaviour
{
    private Collider2D currentCollider2D;

    private void Awake()
    {
        currentCollider2D = GetComponent<Collider2D>();
    }

    private void Update()
    {
        if (GameCamera.Instance == null ||
            GameCamera.Instance.Observer == null)
        {
            return;
        }

        PlayerAvatar observer = GameCamera.Instance.Observer;

        // Only the position point is tested, not the player's own collider, so the player's center
        // must be inside the area.
        if (currentCollider2D.OverlapPoint(observer.transform.position))
        {
            ResetGear(observer);
            this.enabled = false;
        }
    }

    private void ResetGear(PlayerAvatar observer)
    {
        if (observer.TryGetComponent(out WeaponControllerSimple wc))
        {
            wc.UnequipWeapon();
        }

        var defaultCostumeSkin = CostumeDatabase.FindDefaultCostumeSkin("PinkRabbit");

        // If no default skin is found, an empty skin ID is passed.
        observer.EquipCostume("PinkRabbit", defaultCostumeSkin != null ? defaultCostumeSkin.skinID : "");

        // The aim target is 10 times the offset (1, -0.2) from the player, that is (10, -2),
        // pointing right and slightly down.
        PlayerInputController.Instance.ForceAimToPosition
        (
            observer.transform.position + new Vector3(1, -0.2f) * 10
        );
    }
}
