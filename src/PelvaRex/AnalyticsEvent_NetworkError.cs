/*
 * Carries a Mirror transport error as an analytics record;
 * AnalyticsEvent_NetworkError_ForWebRequest copies it into public fields for upload and fixes
 * log_type to "network_error".
 */
using System;
using Mirror;

namespace PelvaRex
{
    [Serializable]
    public class AnalyticsEvent_NetworkError_ForWebRequest
    {
        public int id;
        /// <summary>
        /// ISO 8601 text, since JsonUtility writes no DateTime.
        /// </summary>
        public string created_at;
        public string from;
        public TransportError error_type;
        public string message;
        public string log_type = "network_error";
        
        public AnalyticsEvent_NetworkError_ForWebRequest(AnalyticsEvent_NetworkError networkError)
        {
            id = networkError.id;
            // The "o" format keeps full precision and writes Z for UTC, an offset for local time
            // and no zone for an unspecified kind.
            created_at = networkError.created_at.ToString("o");
            message = networkError.message;
            from = networkError.from;
            error_type = networkError.error_type;
        }
    }
    
    public class AnalyticsEvent_NetworkError
    {
        public int id { get; set; }
        public DateTime created_at { get; set; }
        public string from { get; set; }
        public TransportError error_type { get; set; }
        public string message { get; set; }
    }
}
