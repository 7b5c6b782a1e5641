// Stand-in for Steam (Heathen's Steamworks integration, Workshop / UGC): the user subscribes to no
// Workshop item, so nothing is installed and no item is listed.
using System.IO;
using Steamworks;

namespace HeathenEngineering.SteamworksIntegration
{
    public class WorkshopItem
    {
        public PublishedFileId_t FileId { get; }

        public WorkshopItem(PublishedFileId_t fileId)
        {
            FileId = fileId;
        }

        public bool IsInstalled => API.UserGeneratedContent.Client.GetItemInstallInfo(FileId, out _);

        /// <summary>
        /// Where Steam installed the item; null while it is not installed.
        /// </summary>
        public DirectoryInfo FolderPath => API.UserGeneratedContent.Client.GetItemInstallInfo(FileId, out string folder) ? new DirectoryInfo(folder) : null;
    }
}

namespace HeathenEngineering.SteamworksIntegration.API
{
    public static class UserGeneratedContent
    {
        public static class Client
        {
            public static PublishedFileId_t[] GetSubscribedItems()
            {
                return new PublishedFileId_t[0];
            }

            public static bool GetItemInstallInfo(PublishedFileId_t fileId, out string folderPath)
            {
                folderPath = null;
                return false;
            }
        }
    }
}
