/*
 * Lights controlled by a lever: each lever change plays the optional sound and sets every light
 * object to the lever's state.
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

public class SirenLight : MonoBehaviour, IPower
{
    public FMODUnity.StudioEventEmitter activeSoundEvent;
    public GameObject[] lights = new GameObject[0];

    public void SetPowerByLever(bool value)
    {
        // The sound is not gated by value, so it plays when the lights are switched off as well as
        // on.
        if (activeSoundEvent)
        {
            activeSoundEvent.Play();
        }
        foreach (GameObject lightObject in lights)
        {
            lightObject.SetActive(value);
        }
    }
}
