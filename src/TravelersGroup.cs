/*
 * Serializable group of travelers with an id and an enabled flag.
 */
using FMODUnity;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

[System.Serializable]
public class TravelersGroup
{
    public int id;
    public bool enabled = true;
    public SocialIDEntity[] travelers = new SocialIDEntity[0];
}
