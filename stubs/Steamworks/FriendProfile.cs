// Stand-in for Steam (Heathen's Steamworks integration, UI.FriendProfile): the component that shows a
// Steam user; a plain holder of the user it is given, with no drawing.
using UnityEngine;

namespace HeathenEngineering.SteamworksIntegration.UI
{
    public class FriendProfile : MonoBehaviour
    {
        public UserData UserData { get; set; }
    }
}
