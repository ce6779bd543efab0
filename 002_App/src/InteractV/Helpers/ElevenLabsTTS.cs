using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Localization;

namespace InteractV.Helpers
{
    /// <summary>
    /// ElevenLabs text-to-speech provider for NPC voices.
    ///
    /// Single API key, multiple voice IDs. Uses HttpWebRequest to post the text
    /// and writes the returned audio to a file.
    ///
    /// Key resolution:
    ///     1. The key from the config.
    ///     2. Else the ELEVENLABS_API_KEY environment variable.
    ///     Without a key, Generate returns null.
    /// </summary>
    public static class ElevenLabsTTS
    {
        /// <summary>Last error message from a failed Generate call. Cleared on each
        /// generation attempt.</summary>
        public static string LastError { get; private set; }

        // API key used for outbound calls.
        private static string _apiKey = string.Empty;

        // Explicit voice id. Used when no voice id is passed to Generate.
        public static string VoiceId = string.Empty;

        // Model id.
        public static string ModelId = "eleven_multilingual_v2";

        // Voice tuning. Stability 0.5 default, similarity_boost 0.75.
        public static float Stability = 0.5f;
        public static float SimilarityBoost = 0.75f;

        /// <summary>
        /// Added to the existing protocols with OR, so protocols that are already enabled stay on.
        /// </summary>
        static ElevenLabsTTS()
        {
            // Required for HttpWebRequest to accept TLS 1.2 to ElevenLabs.
            System.Net.ServicePointManager.SecurityProtocol |=
                SecurityProtocolType.Tls12;
        }

        /// <summary>Initialize from the shared Config. Injects key + defaults onto module statics.</summary>
        public static void ApplyFromConfig(InteractV.Configuration.Config config)
        {
            // A null config leaves the previous key, model and tuning as they were.
            if (config == null) return;
            // Prefer config key; treat empty/whitespace as unset and resolve env.
            _apiKey = (!string.IsNullOrWhiteSpace(config.ElevenLabsApiKey))
                ? config.ElevenLabsApiKey.Trim()
                : (Environment.GetEnvironmentVariable("ELEVENLABS_API_KEY") ?? string.Empty).Trim();
            // An empty model id falls back to eleven_multilingual_v2.
            ModelId = string.IsNullOrWhiteSpace(config.ElevenLabsModelId) ? "eleven_multilingual_v2" : config.ElevenLabsModelId.Trim();
            VoiceId = config.ElevenLabsDefaultVoiceId != null ? config.ElevenLabsDefaultVoiceId.Trim() : string.Empty;
            Stability = config.ElevenLabsStability;
            SimilarityBoost = config.ElevenLabsSimilarityBoost;
        }

        /// <summary>Generate speech via the ElevenLabs API and write the audio to outputPath.</summary>
        public static string Generate(string text, string outputPath, bool useCached = true, string voiceId = null)
        {
            // Blank text returns null without touching LastError, so an earlier error message
            // stays visible.
            if (string.IsNullOrWhiteSpace(text)) return null;
            LastError = null;

            if (string.IsNullOrWhiteSpace(_apiKey))
            {
                LastError = StringTable.TextSlot3943();
                return null;
            }

            // Any file already at the path counts as cached audio; its content is not checked.
            if (useCached && System.IO.File.Exists(outputPath))
                return outputPath;

            string dir = Path.GetDirectoryName(outputPath);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                Directory.CreateDirectory(dir);

            // A voice id passed in takes priority over the default VoiceId.
            string vId = !string.IsNullOrEmpty(voiceId) ? voiceId : VoiceId;

            try
            {
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(StringTable.TextSlot3944() + vId);
                req.Method = StringTable.TextSlot3945();
                req.ContentType = StringTable.TextSlot3946();
                req.Accept = StringTable.TextSlot3947();
                req.Headers.Add(StringTable.TextSlot3948(), _apiKey);
                // The timeout is 20 seconds; this call blocks, so use GenerateAsync off the game
                // thread.
                req.Timeout = 20000;

                string json = BuildRequestBody(text);

                byte[] bytes = Encoding.UTF8.GetBytes(json);
                req.ContentLength = bytes.Length;

                using (Stream s = req.GetRequestStream())
                    s.Write(bytes, 0, bytes.Length);

                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                using (Stream inStream = resp.GetResponseStream())
                {
                    try
                    {
                        using (FileStream fs = File.Create(outputPath))
                        {
                            inStream.CopyTo(fs);
                        }
                    }
                    catch
                    {
                        try { File.Delete(outputPath); } catch { }
                        throw;
                    }
                }

                return outputPath;
            }
            catch (WebException wex)
            {
                string body = string.Empty;
                if (wex.Response != null)
                {
                    using (StreamReader r = new StreamReader(wex.Response.GetResponseStream()))
                        body = r.ReadToEnd();
                }
                // The error body the service sent back is added to LastError to help diagnose the
                // failure.
                LastError = StringTable.TextSlot3949() + body;
                return null;
            }
            catch (Exception ex)
            {
                LastError = StringTable.TextSlot3950() + ex.Message;
                return null;
            }
        }

        public static System.Threading.Tasks.Task<string> GenerateAsync(string text, string outputPath, bool useCached = true, string voiceId = null)
        {
            return System.Threading.Tasks.Task.Run(() => Generate(text, outputPath, useCached, voiceId));
        }

        // The body carries the spoken text; control characters are escaped so the JSON stays valid.
        private static string BuildRequestBody(string text)
        {
            // Numbers use the invariant culture so the decimal separator is always '.', e.g. 0.75
            // and never 0,75.
            return StringTable.TextSlot3951()
                   + JsonEscape(text)
                   + StringTable.TextSlot3952()
                   + ModelId
                   + StringTable.TextSlot3953()
                   + Stability.ToString(CultureInfo.InvariantCulture)
                   + StringTable.TextSlot3954()
                   + SimilarityBoost.ToString(CultureInfo.InvariantCulture)
                   + StringTable.TextSlot3955();
        }

        private static string JsonEscape(string s)
        {
            // Backslash is escaped first so the backslashes added by later replacements are not
            // doubled.
            return s.Replace(@"\", @"\\").Replace("\"", "\\\"").Replace("\n", @"\n").Replace("\r", @"\r").Replace("\t", @"\t");
        }

        /// <summary>
        /// Returns the first 16 hex characters (8 bytes) of SHA-256 in lowercase, which suits a
        /// short cache file name.
        /// </summary>
        public static string ComputeHash(string input)
        {
            using (SHA256 sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(input));
                return BitConverter.ToString(hash).Replace(StringTable.TextSlot116(), string.Empty).Substring(0, 16).ToLower();
            }
        }
    }
}
