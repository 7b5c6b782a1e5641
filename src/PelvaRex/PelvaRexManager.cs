using System;
using System.IO;
using Cysharp.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace PelvaRex
{
    /// <summary>
    /// Records the analytics events of the game: each event becomes one JSON line, tagged with its
    /// log_type, appended to PelvaRex/analytics.jsonl in the persistent data folder, and only while
    /// the player agreed to data collection (the DataCollectionAgreement option). Callers fire and
    /// forget (UniTaskVoid); recording never throws into the game, a failure is logged as a warning.
    /// </summary>
    public static class PelvaRexManager
    {
        public const string FolderName = "PelvaRex";
        public const string FileName = "analytics.jsonl";

        private static readonly object fileLock = new object();

        public static string FilePath => Path.Combine(Application.persistentDataPath, FolderName, FileName);

        /// <summary>
        /// One run's end: gives the record an id and a creation time when it has none.
        /// </summary>
        public static UniTaskVoid RecordAnalyticsEvent_SessionData(AnalyticsEvent_SessionData data)
        {
            if (data == null)
            {
                return default;
            }

            if (data.id == Guid.Empty)
            {
                data.id = Guid.NewGuid();
            }

            if (data.created_at == default)
            {
                data.created_at = DateTime.UtcNow;
            }

            JObject json = JObject.FromObject(data);
            json["log_type"] = "session_data";
            return Record(json.ToString(Formatting.None));
        }

        /// <summary>
        /// A connection dropped by an exception; sent in its field-based form.
        /// </summary>
        public static UniTaskVoid RecordAnalyticsEvent_ExceptionDisconnect(AnalyticsEvent_ExceptionDisconnect ev)
        {
            if (ev == null)
            {
                return default;
            }

            return Record(JsonUtility.ToJson(new AnalyticsEvent_ExceptionDisconnect_ForWebRequest(ev)));
        }

        private static UniTaskVoid Record(string line)
        {
            if (!OptionsBinding.Instance || !OptionsBinding.Instance.Options.GetBool("DataCollectionAgreement", false))
            {
                return default;
            }

            try
            {
                lock (fileLock)
                {
                    string path = FilePath;
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    File.AppendAllText(path, line + "\n");
                }
            }
            catch (Exception e)
            {
                Debug.LogWarning("PelvaRexManager : " + e.Message);
            }

            return default;
        }
    }
}
