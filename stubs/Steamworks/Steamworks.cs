// Stand-in for Steam (Steamworks.NET): the ids, enums and static calls the game makes, answered by
// the local sign-in stand-in (LocalSteam): one local user, the overlay only on a Deck or in Big Picture,
// unpaid purchase state.
using System;

namespace Steamworks
{
    public enum EResult
    {
        k_EResultNone = 0,
        k_EResultOK = 1,
        k_EResultFail = 2,
        k_EResultNoConnection = 3,
        k_EResultInvalidParam = 8,
        k_EResultAccessDenied = 15,
        k_EResultLimitExceeded = 25,
    }

    public enum ELobbyType
    {
        k_ELobbyTypePrivate = 0,
        k_ELobbyTypeFriendsOnly = 1,
        k_ELobbyTypePublic = 2,
        k_ELobbyTypeInvisible = 3,
        k_ELobbyTypePrivateUnique = 4,
    }

    public enum EChatRoomEnterResponse
    {
        k_EChatRoomEnterResponseSuccess = 1,
        k_EChatRoomEnterResponseDoesntExist = 2,
        k_EChatRoomEnterResponseNotAllowed = 3,
        k_EChatRoomEnterResponseFull = 4,
        k_EChatRoomEnterResponseError = 5,
        k_EChatRoomEnterResponseBanned = 6,
        k_EChatRoomEnterResponseLimited = 7,
        k_EChatRoomEnterResponseClanDisabled = 8,
        k_EChatRoomEnterResponseCommunityBan = 9,
        k_EChatRoomEnterResponseMemberBlockedYou = 10,
        k_EChatRoomEnterResponseYouBlockedMember = 11,
        k_EChatRoomEnterResponseRatelimitExceeded = 15,
    }

    public enum ELobbyComparison
    {
        k_ELobbyComparisonEqualToOrLessThan = -2,
        k_ELobbyComparisonLessThan = -1,
        k_ELobbyComparisonEqual = 0,
        k_ELobbyComparisonGreaterThan = 1,
        k_ELobbyComparisonEqualToOrGreaterThan = 2,
        k_ELobbyComparisonNotEqual = 3,
    }

    public enum ELobbyDistanceFilter
    {
        k_ELobbyDistanceFilterClose = 0,
        k_ELobbyDistanceFilterDefault = 1,
        k_ELobbyDistanceFilterFar = 2,
        k_ELobbyDistanceFilterWorldwide = 3,
    }

    public enum EFloatingGamepadTextInputMode
    {
        k_EFloatingGamepadTextInputModeModeSingleLine = 0,
        k_EFloatingGamepadTextInputModeModeMultipleLines = 1,
        k_EFloatingGamepadTextInputModeModeEmail = 2,
        k_EFloatingGamepadTextInputModeModeNumeric = 3,
    }

    /// <summary>
    /// A 64-bit Steam id: account id (32 bits), instance (20), account type (4), universe (8).
    /// </summary>
    [Serializable]
    public struct CSteamID : IEquatable<CSteamID>
    {
        public ulong m_SteamID;

        public CSteamID(ulong ulSteamID)
        {
            m_SteamID = ulSteamID;
        }

        internal CSteamID(uint accountId, uint instance, uint accountType, uint universe)
        {
            m_SteamID = accountId | ((ulong)(instance & 0xFFFFF) << 32) | ((ulong)(accountType & 0xF) << 52) | ((ulong)(universe & 0xFF) << 56);
        }

        internal uint AccountId => (uint)(m_SteamID & 0xFFFFFFFF);
        internal uint AccountType => (uint)((m_SteamID >> 52) & 0xF);
        internal uint Universe => (uint)((m_SteamID >> 56) & 0xFF);

        /// <summary>
        /// As in Steamworks: a known universe and account type, and a non-zero account id for
        /// individual and chat accounts.
        /// </summary>
        public bool IsValid()
        {
            uint type = AccountType;
            if (type == 0 || type > 10)
            {
                return false;
            }
            if (Universe == 0 || Universe > 4)
            {
                return false;
            }
            if ((type == 1 || type == 8) && AccountId == 0)
            {
                return false;
            }
            return true;
        }

        public override string ToString()
        {
            return m_SteamID.ToString();
        }

        public override bool Equals(object other)
        {
            return other is CSteamID id && this == id;
        }

        public override int GetHashCode()
        {
            return m_SteamID.GetHashCode();
        }

        public bool Equals(CSteamID other)
        {
            return m_SteamID == other.m_SteamID;
        }

        public static bool operator ==(CSteamID x, CSteamID y)
        {
            return x.m_SteamID == y.m_SteamID;
        }

        public static bool operator !=(CSteamID x, CSteamID y)
        {
            return !(x == y);
        }
    }

    [Serializable]
    public struct AppId_t
    {
        public uint m_AppId;

        public AppId_t(uint value)
        {
            m_AppId = value;
        }

        public override string ToString()
        {
            return m_AppId.ToString();
        }
    }

    [Serializable]
    public struct PublishedFileId_t
    {
        public ulong m_PublishedFileId;

        public PublishedFileId_t(ulong value)
        {
            m_PublishedFileId = value;
        }

        public override string ToString()
        {
            return m_PublishedFileId.ToString();
        }
    }

    public static class SteamAPI
    {
        /// <summary>
        /// Delivers the results queued since the last call (lobby created/entered, data updates,
        /// search results), as Steam does once a frame.
        /// </summary>
        public static void RunCallbacks()
        {
            LocalSteam.RunCallbacks();
        }
    }

    /// <summary>
    /// Ownership and purchase state. The stand-in owns no purchase: it answers as an unpaid,
    /// unshared, non-free-weekend account, and nothing changes that.
    /// </summary>
    public static class SteamApps
    {
        public static bool BIsSubscribedFromFamilySharing()
        {
            return false;
        }

        public static bool BIsSubscribedFromFreeWeekend()
        {
            return false;
        }

        public static uint GetEarliestPurchaseUnixTime(AppId_t nAppID)
        {
            return 0;
        }

        /// <summary>
        /// No DLC is owned: the stand-in answers unpaid.
        /// </summary>
        public static bool BIsDlcInstalled(AppId_t appID)
        {
            return false;
        }
    }

    public static class SteamUtils
    {
        public static AppId_t GetAppID()
        {
            return LocalSteam.AppId;
        }

        /// <summary>
        /// Steam injects its overlay into games it starts on a Steam Deck or from Big Picture (the
        /// stand-in's settings: SteamDeck=1, SteamTenfoot=1); a desktop start has none.
        /// </summary>
        public static bool IsOverlayEnabled()
        {
            return IsSteamRunningOnSteamDeck() || IsSteamInBigPictureMode();
        }

        /// <summary>
        /// Steam sets SteamTenfoot=1 for games it starts from Big Picture.
        /// </summary>
        public static bool IsSteamInBigPictureMode()
        {
            return Environment.GetEnvironmentVariable("SteamTenfoot") == "1";
        }

        /// <summary>
        /// Steam sets SteamDeck=1 in the environment of games it starts on a Steam Deck.
        /// </summary>
        public static bool IsSteamRunningOnSteamDeck()
        {
            return Environment.GetEnvironmentVariable("SteamDeck") == "1";
        }
    }
}
