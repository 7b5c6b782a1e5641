// Stand-in for Steam (Heathen's Steamworks integration, UserData): a Steam user. The only known user
// is the local one; others are known by id alone, as before Steam sends their persona.
using System;
using System.Collections.Generic;
using Steamworks;
using UnityEngine;

namespace HeathenEngineering.SteamworksIntegration
{
    [Serializable]
    public struct UserData : IEquatable<UserData>
    {
        [SerializeField]
        private ulong steamId;

        private static readonly Dictionary<ulong, Texture2D> avatars = new Dictionary<ulong, Texture2D>();

        public static UserData Me => Get(LocalSteam.Me.m_SteamID);

        public CSteamID id => new CSteamID(steamId);
        public ulong SteamId => steamId;
        public bool IsMe => steamId == LocalSteam.Me.m_SteamID;

        /// <summary>
        /// The persona name; "[unknown]" for a user Steam has sent nothing about.
        /// </summary>
        public string Name => IsMe ? LocalSteam.PersonaName : "[unknown]";

        /// <summary>
        /// The nickname the local user gave this friend, else the persona name (no nicknames are set).
        /// </summary>
        public string Nickname => Name;

        public static UserData Get(ulong id)
        {
            return new UserData { steamId = id };
        }

        /// <summary>
        /// Hands over the user's avatar: a blank placeholder texture, the same one on each call.
        /// </summary>
        public void LoadAvatar(Action<Texture2D> callback)
        {
            if (!avatars.TryGetValue(steamId, out Texture2D avatar))
            {
                avatar = new Texture2D(64, 64);
                avatars[steamId] = avatar;
            }
            callback?.Invoke(avatar);
        }

        public override string ToString()
        {
            return Name;
        }

        public bool Equals(UserData other)
        {
            return steamId == other.steamId;
        }

        public override bool Equals(object obj)
        {
            return obj is UserData other && Equals(other);
        }

        public override int GetHashCode()
        {
            return steamId.GetHashCode();
        }

        public static bool operator ==(UserData l, UserData r)
        {
            return l.steamId == r.steamId;
        }

        public static bool operator !=(UserData l, UserData r)
        {
            return l.steamId != r.steamId;
        }
    }
}
