/*
 * Watches Unity's log stream for Mirror exception-disconnect messages and turns each accepted one
 * into an analytics event. Subscribe hooks OnLog onto Application.logMessageReceived and resets
 * the shared static state. OnLog filters by log type and text, and classifies the failure as read,
 * handle or unknown. It then drops repeats and anything past the session cap, attaches the stack
 * trace and mod list, and hands the event to PelvaRexManager without awaiting it.
 * AnalyticsEvent_ExceptionDisconnect_ForWebRequest copies that event into public fields and adds a
 * fixed log_type.
 */
using System;
using System.Text;
using Cysharp.Threading.Tasks;
using Mirror;
using UnityEngine;

namespace PelvaRex
{
    /// <summary>
    /// Field-for-field copy of AnalyticsEvent_ExceptionDisconnect into public fields; log_type is
    /// not taken from the event and stays "network_error".
    /// </summary>
    [Serializable]
    public class AnalyticsEvent_ExceptionDisconnect_ForWebRequest
    {
        public string message;
        public int game_version;
        public string log_source;
        public string error_kind;
        public string log_type = "network_error";

        public AnalyticsEvent_ExceptionDisconnect_ForWebRequest(AnalyticsEvent_ExceptionDisconnect ev)
        {
            message = ev.message;
            game_version = ev.game_version;
            log_source = ev.log_source;
            error_kind = ev.error_kind;
        }
    }

    // Disconnecting connection: ... caused an Exception 検出 → 送信
    public class AnalyticsEvent_ExceptionDisconnect
    {
        public string message { get; set; }
        public int game_version { get; set; }
        public string log_source { get; set; }
        public string error_kind { get; set; }
    }

    /// 「Disconnecting connection: Client: … caused an Exception…」ログを検出して送信
    /// - read / handle のサブ種別を error_kind に
    /// - 量が多いと詰まるので、同一メッセージの 1 秒内連続と、合計 50 件/セッションで打ち止め
    public static class ExceptionDisconnectReporter
    {
        private const string PREFIX = "Disconnecting connection:";
        // NetworkServer 側の "Caught an Exception when…\n<Exception>…" 系も拾う
        private const string PREFIX_KEPT_ALIVE = "Caught an Exception when";
        private const string EXCEPTION_MARKER = "caused an Exception";
        private const string READ_MARKER = "reading a message";
        private const string HANDLE_MARKER = "handling a message";
        private const float DEDUP_WINDOW_SEC = 1.0f;
        private const int MAX_REPORTS_PER_SESSION = 50;

        /// <summary>
        /// Static state shared by every OnLog call; the last three fields are reset only by
        /// Subscribe, so Unsubscribe followed by Subscribe starts a fresh 50-report budget and
        /// dedup history.
        /// </summary>
        private static bool _subscribed;
        private static string _lastSignature;
        private static float _lastSignatureTime;
        private static int _reportedCount;

        /// <summary>
        /// A second call while subscribed returns early, so the handler is never added twice and
        /// the counters are not reset mid-session.
        /// </summary>
        public static void Subscribe()
        {
            if (_subscribed) return;
            Application.logMessageReceived += OnLog;
            _subscribed = true;
            _lastSignature = null;
            _lastSignatureTime = 0f;
            _reportedCount = 0;
        }

        public static void Unsubscribe()
        {
            if (!_subscribed) return;
            Application.logMessageReceived -= OnLog;
            _subscribed = false;
        }

        private static void OnLog(string condition, string stackTrace, LogType type)
        {
            // Only Log and Exception entries are examined; Warning, Error and Assert entries are
            // ignored even if their text matches.
            switch (type)
            {
                case LogType.Log:
                case LogType.Exception:
                    break;
                default:
                    return;
            }

            if (string.IsNullOrEmpty(condition)) return;

            // The disconnect form needs both the prefix and the exception marker; the keep-alive
            // form needs only its prefix.
            bool isDisconnectPrefix = condition.StartsWith(PREFIX, StringComparison.Ordinal)
                                      && condition.IndexOf(EXCEPTION_MARKER, StringComparison.Ordinal) >= 0;
            bool isKeepAlivePrefix = condition.StartsWith(PREFIX_KEPT_ALIVE, StringComparison.Ordinal);

            if (!isDisconnectPrefix && !isKeepAlivePrefix) return;
            string errorKind;
            // read wins over handle when both markers appear; a message with neither marker is
            // still reported, as unknown.
            if (condition.IndexOf(READ_MARKER, StringComparison.Ordinal) >= 0) errorKind = "read";
            else if (condition.IndexOf(HANDLE_MARKER, StringComparison.Ordinal) >= 0) errorKind = "handle";
            else errorKind = "unknown";
            // Once 50 reports have gone out, nothing more is sent or recorded until Subscribe runs
            // again.
            if (_reportedCount >= MAX_REPORTS_PER_SESSION) return;

            // 同一メッセージ連続の抑止
            float now = Time.realtimeSinceStartup;
            // Only the most recent accepted message is remembered, so A, B, A is sent three times.
            // A dropped repeat does not refresh the time: A at 10.0 is sent, at 10.5 and 10.9
            // dropped, and at 11.0 sent again since 1.0 is not under the window.
            if (_lastSignature == condition && now - _lastSignatureTime < DEDUP_WINDOW_SEC)
                return;
            _lastSignature = condition;
            _lastSignatureTime = now;
            _reportedCount++;

            int gameVersion;
            // A version that fails to parse is reported as -1 instead of aborting the report.
            try { gameVersion = BratavexUtility.ParseVersionToInt(Application.version); }
            catch { gameVersion = -1; }

            string message = string.IsNullOrEmpty(stackTrace)
                ? condition
                : condition + "\n--- Unity StackTrace ---\n" + stackTrace;

            // MOD 一覧を付加
            try
            {
                // With two mods named A and B this appends "\n--- Mods(2): A, B"; a null mod or
                // missing metadata shows as "?". If anything throws here the list is left off and
                // the event is still sent.
                var mods = AddOnLoader.LoadedMods;
                if (mods != null && mods.Count > 0)
                {
                    var sb = new StringBuilder();
                    sb.Append("\n--- Mods(").Append(mods.Count).Append("): ");
                    for (int i = 0; i < mods.Count; i++)
                    {
                        if (i > 0) sb.Append(", ");
                        var mod = mods[i];
                        sb.Append(mod?.Metadata?.modName ?? "?");
                    }
                    message += sb.ToString();
                }
            }
            catch { /* ignore */ }

            var ev = new AnalyticsEvent_ExceptionDisconnect
            {
                message = message,
                game_version = gameVersion,
                log_source = NetworkServer.active ? "server" : "client",
                error_kind = errorKind,
            };
            // Fire-and-forget through UniTask's Forget, so OnLog returns without waiting for the
            // upload.
            PelvaRexManager.RecordAnalyticsEvent_ExceptionDisconnect(ev).Forget();
        }
    }
}
