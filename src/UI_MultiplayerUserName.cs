/*
 * Declares an empty component with no fields or methods.
 */
using HeathenEngineering.SteamworksIntegration;
using TMPro;
using UnityEngine;

public class UI_MultiplayerUserName : MonoBehaviour
{
}
