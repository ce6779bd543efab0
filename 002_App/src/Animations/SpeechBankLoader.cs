/*
 * Loads speech bank definitions from XML into config.SpeechBanks, keyed by element name. A local
 * file at path is tried first when ResourceLoader allows local files; if that file is missing or
 * fails to parse, the first embedded speechbanks.xml document is used instead. If neither is
 * available, a ticker message is shown and nothing is loaded. Each element under the SpeechBanks
 * root becomes one SpeechBankEntry holding its comma-separated text and any bystander attributes.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.XPath;
using GTA;
using GTA.UI;
using InteractV.Configuration;
using InteractV.Helpers;

namespace Animations
{
    internal static class SpeechBankLoader
    {
        public static void LoadSpeechBanks(string path, Config config)
        {
            XmlDocument document = null;
            if (ResourceLoader.CanUseLocalFiles() && File.Exists(path))
            {
                try
                {
                    document = new XmlDocument();
                    document.Load(path);
                }
                catch (Exception e)
                {
                    // Reset so that the embedded copy below is tried.
                    document = null;
                    Notification.PostTicker("Interact-V: speechbanks.xml invalid — trying embedded copy. Details: " + e.Message, true, true);
                }
            }

            if (document == null)
            {
                var bundled = ResourceLoader.GetEmbeddedXmls("speechbanks.xml", config);
                if (bundled != null && bundled.Count > 0)
                    document = bundled.Values.FirstOrDefault();
            }

            if (document == null)
            {
                Notification.PostTicker("Interact-V: speechbanks.xml missing — place file in Scripts/Constants/ or rebuild the MOD.", true, true);
                return;
            }

            try
            {
                XmlNode speechList = document.SelectSingleNode("SpeechBanks");
                // A document without a SpeechBanks root loads nothing and shows no message.
                if (speechList == null)
                return;

            foreach (XmlNode speechNode in speechList.ChildNodes)
            {
                if (speechNode.NodeType != XmlNodeType.Element)
                    continue;

                SpeechBankEntry speechBank = new SpeechBankEntry();
                // Elements with empty text still get an entry with default values, and attributes
                // are read only when text exists.
                if (!string.IsNullOrEmpty(speechNode.InnerText))
                {
                    // The split pieces are not trimmed or filtered.
                    speechBank.Speeches = speechNode.InnerText.Split(',');

                    if (speechNode.Attributes?["BystanderChance"] != null &&
                        int.TryParse(speechNode.Attributes["BystanderChance"].Value, out int chance))
                    {
                        // Clamped to 0..100, e.g. 250 becomes 100.
                        speechBank.BystanderChance = Math.Max(0, Math.Min(100, chance));
                    }

                    if (speechNode.Attributes?["BystanderEventType"] != null &&
                        int.TryParse(speechNode.Attributes["BystanderEventType"].Value, out int eventType))
                    {
                        speechBank.BystanderEventType = eventType;
                    }

                    // Uses the invariant culture, so '2.5' parses the same way under any system
                    // locale.
                    if (speechNode.Attributes?["BystanderRadius"] != null &&
                        float.TryParse(speechNode.Attributes["BystanderRadius"].Value,
                            System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture,
                            out float radius))
                    {
                        speechBank.BystanderRadius = radius;
                    }
                }

                    // Entries are stored by element name, so a repeated name replaces the earlier
                    // entry.
                    config.SpeechBanks[speechNode.Name] = speechBank;
                }
            }
            catch (Exception e)
            {
                Notification.PostTicker("Interact-V: speechbanks.xml — " + e.Message, true, true);
            }
        }
    }
}
