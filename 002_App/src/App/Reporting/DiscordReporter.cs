/*
 * Problem reports arrive through Report or ReportSafe and are deduplicated by key. Each new key is
 * written to the session log. Only the first that arrives while reporting is enabled and idle
 * becomes a pending payload, announced through the overlay callback. The user sends it with Submit
 * or drops it with ClearPendingReport, and TryStartReport builds and sends a manual report under a
 * cooldown. Upload turns a payload into a JSON body plus a log-tail attachment for WebhookClient.
 * Its callback clears the uploading flag and queues a result ticker, which appears only when
 * FlushTickers runs. Shared state is guarded by Sync.
 */
using System;
using System.Collections.Generic;
using System.Text;
using GTA;
using Localization;

namespace App.Reporting
{
    /// <summary>
    /// Collects problem reports (message plus a tail of the session log) and uploads them to the configured webhook.
    /// </summary>
    internal static class DiscordReporter
    {
        /// <summary>
        /// Once 64 distinct keys are recorded, further reports are ignored completely, without even
        /// a log line.
        /// </summary>
        private const int MaxReportedKeys = 64;

        internal const int MaxLogLines = 200;
        /// <summary>
        /// Log tails sent with reports are capped at 200 lines and 262144 bytes, which is 256 KiB.
        /// </summary>
        internal const int MaxLogBytes = 262144;
        /// <summary>
        /// Manual reports must be at least 90 seconds of game time apart.
        /// </summary>
        private const int ReportCooldownMs = 90000;

        private static Func<string> _language;
        private static Action<string> _showOverlay;
        private static bool _enabled;
        private static string _webhookUrl;
        /// <summary>
        /// Set when the first automatic report becomes pending and never cleared here, so later
        /// reports are only logged.
        /// </summary>
        private static bool _autoReportShown;
        /// <summary>
        /// True from the start of Upload until OnUploaded runs. Blocks new pending reports and new
        /// uploads.
        /// </summary>
        private static bool _uploading;
        private static int _lastManualReportTime;
        /// <summary>
        /// OnUploaded reads this under Sync instead of querying game time from the background
        /// callback.
        /// </summary>
        private static int _uploadStartTime;
        private static ReportPayload _pending;

        private static readonly object Sync = new object();

        /// <summary>
        /// Ordinal comparison, so keys that differ only in case count as separate reports.
        /// </summary>
        private static readonly HashSet<string> ReportedKeys = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Filled by Configure and OnUploaded, the latter on the upload task, and emptied only by
        /// FlushTickers.
        /// </summary>
        private static readonly Queue<string> TickerQueue = new Queue<string>();

        public static bool IsEnabled
        {
            get { return _enabled && !string.IsNullOrWhiteSpace(_webhookUrl); }
        }

        public static bool HasPendingReport
        {
            get { return _pending != null; }
        }

        public static bool IsCoolingDown
        {
            get { return Game.GameTime - _lastManualReportTime < ReportCooldownMs; }
        }

        /// <summary>
        /// Configures webhook reporting. An address that is not an absolute http(s) URL disables reporting.
        /// </summary>
        public static void Configure(bool enabled, string webhookUrl, Func<string> language, Action<string> showOverlay)
        {
            lock (Sync)
            {
                _enabled = enabled;
                // Whitespace and surrounding single or double quotes are stripped, so a pasted
                // quoted value still parses.
                _webhookUrl = (webhookUrl ?? string.Empty).Trim().Trim('"', '\'').Trim();
                _language = language;
                _showOverlay = showOverlay;
                // Reconfiguring discards any pending report and clears the uploading flag.
                _pending = null;
                _uploading = false;
                if (!_enabled || string.IsNullOrWhiteSpace(_webhookUrl)) return;
                if (IsHttpUrl(_webhookUrl))
                {
                    FileLogger.Write(StringTable.BwT() + MaskUrl(_webhookUrl), Game.GameTime);
                    return;
                }

                // A value that is not an http(s) URL queues a localized ticker, logs a masked form
                // and turns reporting off.
                EnqueueTicker(InteractV.Helpers.LocalizationUtils.Pick(StringTable.Bwt(), StringTable.BwU(), _language?.Invoke() ?? StringTable.lH()));
                FileLogger.Write(StringTable.Bwu() + MaskUrl(_webhookUrl), Game.GameTime);
                _enabled = false;
            }
        }

        private static bool IsHttpUrl(string url)
        {
            Uri parsed;
            return Uri.TryCreate(url, UriKind.Absolute, out parsed)
                && (parsed.Scheme == Uri.UriSchemeHttps || parsed.Scheme == Uri.UriSchemeHttp);
        }

        /// <summary>
        /// For a parseable URL, GetLeftPart drops query and fragment, and the last segment is
        /// replaced by StringTable.BwV(). A path ending in /123/abc becomes /123/ plus that
        /// placeholder. Otherwise only the length and the first 12 characters are kept.
        /// </summary>
        private static string MaskUrl(string url)
        {
            Uri parsed;
            if (Uri.TryCreate(url, UriKind.Absolute, out parsed))
            {
                // Hide the last path segment, which carries the webhook token.
                string left = parsed.GetLeftPart(UriPartial.Path);
                int slash = left.LastIndexOf('/');
                return slash > 0 ? left.Substring(0, slash + 1) + StringTable.BwV() : left;
            }
            string safe = url ?? string.Empty;
            safe = safe.Substring(0, Math.Min(12, safe.Length));
            return string.Format(StringTable.Bwv(), (url ?? string.Empty).Length, safe);
        }

        public static void Report(string key, string title, string message)
        {
            EnqueueReport(key, title, message);
        }

        public static void ReportSafe(string key, string title, string message)
        {
            EnqueueReport(key, title, message);
        }

        private static void EnqueueReport(string key, string title, string message)
        {
            if (string.IsNullOrEmpty(key)) return;
            lock (Sync)
            {
                // Add returns false for a repeated key, so each key is handled once. Both the cap
                // and the duplicate check return before logging.
                if (ReportedKeys.Count >= MaxReportedKeys || !ReportedKeys.Add(key)) return;

                FileLogger.Write(StringTable.BwW() + title + StringTable.Bww() + key + StringTable.BwX() + message, Game.GameTime);

                // Every new key is logged. A payload is built only when reporting is enabled,
                // nothing is pending or uploading, and no automatic report has been offered yet.
                if (!IsEnabled || _pending != null || _uploading || _autoReportShown) return;

                // ReadTail takes FileLogger's own lock and drains its queue first, so the tail
                // includes the line written just above.
                _pending = new ReportPayload
                {
                    Username = title ?? StringTable.Bwx(),
                    Message = Sanitize(message),
                    Timestamp = DateTime.Now.ToString(StringTable.BwY()),
                    LogTail = FileLogger.ReadTail(MaxLogLines, MaxLogBytes)
                };
                _autoReportShown = true;
                ShowPendingOverlay();
            }
        }

        private static void ShowPendingOverlay()
        {
            if (_showOverlay == null || _pending == null) return;
            string lang = _language?.Invoke() ?? StringTable.lH();
            // LocalizationUtils.Pick chooses between two texts by language, each built from the
            // pending title and timestamp.
            _showOverlay(InteractV.Helpers.LocalizationUtils.Pick(StringTable.Bwy() + _pending.Username + StringTable.BwZ() + _pending.Timestamp + StringTable.Bwz(), StringTable.BXA() + _pending.Username + StringTable.BXa() + _pending.Timestamp + StringTable.BXB(), lang));
        }

        /// <summary>
        /// Posts queued status messages as tickers.
        /// </summary>
        public static void FlushTickers()
        {
            // Each ticker is dequeued under the lock but posted outside it, so Sync is never held
            // while posting.
            while (true)
            {
                string text;
                lock (Sync)
                {
                    if (TickerQueue.Count == 0) break;
                    text = TickerQueue.Dequeue();
                }
                if (!string.IsNullOrEmpty(text)) GTA.UI.Notification.PostTicker(text, true, true);
            }
        }

        /// <summary>
        /// One-line summary of the pending report, or null when there is none.
        /// </summary>
        public static string GetPendingSummary()
        {
            lock (Sync)
            {
                return _pending == null ? null : _pending.Username + StringTable.BXb() + _pending.Timestamp + StringTable.aJH() + _pending.Message;
            }
        }

        /// <summary>
        /// Uploads the pending report with an optional note; the pending report is cleared either way.
        /// </summary>
        public static void Submit(string note)
        {
            ReportPayload snap;
            lock (Sync)
            {
                // The report is taken and cleared together under the lock, so two Submit calls
                // cannot both send it.
                snap = _pending;
                _pending = null;
            }
            if (snap != null) Upload(snap, note);
        }

        /// <summary>Drops a pending report without sending it.</summary>
        public static void ClearPendingReport()
        {
            lock (Sync) { _pending = null; }
        }

        /// <summary>
        /// Sends a manual report. Refused while reporting is disabled, an upload is running,
        /// or the cooldown since the last manual report has not passed.
        /// </summary>
        public static bool TryStartReport(string note)
        {
            int now = Game.GameTime;
            lock (Sync)
            {
                if (!IsEnabled || _uploading) return false;
                // A zero last time means no manual report yet, so the first one skips the cooldown
                // check.
                if (_lastManualReportTime != 0 && now - _lastManualReportTime < ReportCooldownMs) return false;
                _lastManualReportTime = now;
            }

            Upload(new ReportPayload
            {
                Username = StringTable.BXC(),
                Message = InteractV.Helpers.LocalizationUtils.Pick(StringTable.BXc(), StringTable.BXD(), _language?.Invoke() ?? StringTable.lH()),
                Timestamp = DateTime.Now.ToString(StringTable.BwY()),
                LogTail = FileLogger.ReadTail(MaxLogLines, MaxLogBytes)
            }, note);
            return true;
        }

        private static void Upload(ReportPayload payload, string note)
        {
            lock (Sync)
            {
                // Only one upload runs at a time. A second call returns without sending.
                if (_uploading) return;
                _uploading = true;
                _uploadStartTime = Game.GameTime;
            }

            string json = BuildPayload(payload, note);
            // An empty or null tail is replaced by StringTable.BXd() text, so the attachment has
            // fixed fallback content.
            byte[] fileBytes = Encoding.UTF8.GetBytes(string.IsNullOrEmpty(payload.LogTail) ? StringTable.BXd() : payload.LogTail);
            string fileName = StringTable.BXE() + DateTime.Now.ToString(StringTable.BXe()) + StringTable.BXF();
            string url = _webhookUrl;
            FileLogger.Write(string.Format(StringTable.BXf(), payload.Username, fileBytes.Length) + StringTable.BXG() + MaskUrl(url), Game.GameTime);
            // The URL is captured at call time, so a Configure during the upload changes neither
            // the destination nor what OnUploaded logs.
            WebhookClient.Send(url, json, fileName, fileBytes, (ok, status) => OnUploaded(ok, status, url));
        }

        private static void OnUploaded(bool ok, string status, string url)
        {
            int gameTime;
            lock (Sync)
            {
                // Runs on the upload task, after which new uploads and pending reports are allowed
                // again.
                _uploading = false;
                gameTime = _uploadStartTime;
            }
            FileLogger.Write(string.Format(StringTable.CXD(), ok, status, MaskUrl(url)), gameTime);
            string lang = _language?.Invoke() ?? StringTable.lH();
            // Success queues a localized ticker, while failure also appends the status code or
            // exception message.
            EnqueueTicker(ok
                ? StringTable.CXF() + InteractV.Helpers.LocalizationUtils.Pick(StringTable.CXf(), StringTable.CXG(), lang)
                : StringTable.CXd() + InteractV.Helpers.LocalizationUtils.Pick(StringTable.CXE(), StringTable.CXe(), lang) + StringTable.TextSlot6() + status + StringTable.TextSlot7());
        }

        private static void EnqueueTicker(string text)
        {
            lock (Sync)
            {
                TickerQueue.Enqueue(text);
            }
        }

        private static string BuildPayload(ReportPayload payload, string note)
        {
            var sb = new StringBuilder();
            // Title, time, an optional trimmed note and the message are each passed through
            // Sanitize and joined. The whole string is then JSON-escaped once and wrapped by
            // StringTable.BXj() and StringTable.BXK().
            sb.Append(StringTable.BXg()).Append(Clean(StringTable.BXH())).Append(StringTable.aJH()).Append(Clean(payload.Username)).Append(StringTable.BXh());
            sb.Append(StringTable.BXI()).Append(Clean(DateTime.Now.ToString(StringTable.BXi()))).Append(StringTable.TextSlot63());
            if (!string.IsNullOrWhiteSpace(note))
            {
                sb.Append(StringTable.BXJ()).Append(Clean(note.Trim())).Append(StringTable.TextSlot63());
            }
            sb.Append(Clean(payload.Message ?? string.Empty));
            return StringTable.BXj() + JsonEscape(sb.ToString()) + StringTable.BXK();
        }

        private static string Sanitize(string text)
        {
            // Null or empty input yields an empty string. Otherwise three StringTable replacements
            // run in order and the result is trimmed.
            if (string.IsNullOrEmpty(text)) return string.Empty;
            return text.Replace(StringTable.agY(), StringTable.TextSlot51())
                .Replace(StringTable.TextSlot63(), StringTable.TextSlot51())
                .Replace(StringTable.ET(), StringTable.HK())
                .Trim();
        }

        private static string Clean(string text)
        {
            return Sanitize(text);
        }

        private static string JsonEscape(string text)
        {
            // Carriage returns are dropped, and quote, newline, tab and backslash get StringTable
            // escapes. Other characters below space become the StringTable.BXk() prefix plus their
            // code formatted with StringTable.BXL().
            var sb = new StringBuilder(text.Length + 16);
            foreach (char ch in text)
            {
                switch (ch)
                {
                    case '\r':
                        continue;
                    case '"':
                        sb.Append(StringTable.agX());
                        continue;
                    case '\n':
                        sb.Append(StringTable.agx());
                        continue;
                    case '\t':
                        sb.Append(StringTable.aMc());
                        continue;
                    case '\\':
                        sb.Append(StringTable.agW());
                        continue;
                }
                if (ch < ' ')
                    sb.Append(StringTable.BXk()).Append(((int)ch).ToString(StringTable.BXL()));
                else
                    sb.Append(ch);
            }
            return sb.ToString();
        }

        /// <summary>
        /// LogTail may be null when ReadTail failed or logging never started.
        /// </summary>
        private sealed class ReportPayload
        {
            public string Username;
            public string Message;
            public string Timestamp;
            public string LogTail;
        }
    }
}
