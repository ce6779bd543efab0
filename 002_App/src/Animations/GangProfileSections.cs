using System.Collections.Generic;
using System.Xml;
using InteractV.Configuration;
using InteractV.Models;

namespace Animations
{
    /// <summary>
    /// The parts of the gang loadout files GangProfileLoader hands on: a faction's messaging, its
    /// home-turf bonus and dialogue lines, and the greeting settings shared by every faction.
    /// </summary>
    internal static class GangProfileSections
    {
        /// <summary>
        /// Reads the faction's messaging: the notifyIcon and smsSender attributes of the GangLoadout
        /// element and the texts of its Messages element. Launch, Abort, Intel, IntelAbort,
        /// PhoneDispatch and PhoneNoTarget entries are filed under their key attribute;
        /// FriendlyLost, FriendlyWon and FriendlyHeld entries under their lang attribute, or in the
        /// plain list when they have none.
        /// </summary>
        public static void ReadMessaging(XmlNode loadoutNode, GangProfile profile)
        {
            string icon = XmlAttributeReader.ReadString(loadoutNode, "notifyIcon", string.Empty).Trim();
            if (icon.Length > 0)
            {
                profile.NotifyIcon = icon;
            }
            string sender = XmlAttributeReader.ReadString(loadoutNode, "smsSender", string.Empty).Trim();
            if (sender.Length > 0)
            {
                profile.SmsSenderName = sender;
            }
            XmlNode messagesNode = loadoutNode.SelectSingleNode("Messages");
            if (messagesNode == null)
            {
                return;
            }
            ReadKeyed(messagesNode, "Launch", "key", profile.NotifyLaunchMessages);
            ReadKeyed(messagesNode, "Abort", "key", profile.NotifyAbortMessages);
            ReadKeyed(messagesNode, "Intel", "key", profile.SmsIntelMessages);
            ReadKeyed(messagesNode, "IntelAbort", "key", profile.SmsIntelAbortMessages);
            ReadKeyed(messagesNode, "PhoneDispatch", "key", profile.SmsPhoneDispatchMessages);
            ReadKeyed(messagesNode, "PhoneNoTarget", "key", profile.SmsPhoneNoTargetMessages);
            ReadByLanguage(messagesNode, "FriendlyLost", profile.SmsFriendlyLostMessages, profile.SmsFriendlyLostMessagesByLanguage);
            ReadByLanguage(messagesNode, "FriendlyWon", profile.SmsFriendlyWonMessages, profile.SmsFriendlyWonMessagesByLanguage);
            ReadByLanguage(messagesNode, "FriendlyHeld", profile.SmsFriendlyHeldMessages, profile.SmsFriendlyHeldMessagesByLanguage);
        }

        /// <summary>
        /// Reads the HomeTurf element (minSpots, bonus; a missing attribute keeps the profile's
        /// value) and the Line entries of the Dialogue element, filed under their key attribute.
        /// </summary>
        public static void ReadHomeTurfAndDialogue(XmlNode loadoutNode, GangProfile profile)
        {
            XmlNode homeTurfNode = loadoutNode.SelectSingleNode("HomeTurf");
            if (homeTurfNode != null)
            {
                profile.HomeTurfMinSpots = XmlAttributeReader.ReadInt(homeTurfNode, "minSpots", profile.HomeTurfMinSpots);
                profile.HomeTurfSpotBonus = XmlAttributeReader.ReadFloat(homeTurfNode, "bonus", profile.HomeTurfSpotBonus);
            }
            XmlNode dialogueNode = loadoutNode.SelectSingleNode("Dialogue");
            if (dialogueNode != null)
            {
                ReadKeyed(dialogueNode, "Line", "key", profile.DialogueLines);
            }
        }

        /// <summary>
        /// Reads the greeting settings every faction shares from the first Greetings element found
        /// in the merged documents: chance and farewellChance (percent, clamped to 0..100) and the
        /// comma-separated generic greeting pool used for factions without their own lines.
        /// </summary>
        public static void ReadGreetings(Dictionary<string, XmlDocument> documents, Config config)
        {
            foreach (XmlDocument document in documents.Values)
            {
                XmlNode greetingsNode = document?.SelectSingleNode("//Greetings");
                if (greetingsNode == null)
                {
                    continue;
                }
                config.GreetChancePct = Clamp(XmlAttributeReader.ReadInt(greetingsNode, "chance", config.GreetChancePct));
                config.FarewellChancePct = Clamp(XmlAttributeReader.ReadInt(greetingsNode, "farewellChance", config.FarewellChancePct));
                List<string> pool = SplitList(greetingsNode.InnerText);
                if (pool.Count > 0)
                {
                    config.GreetGenericPool = pool.ToArray();
                }
                return;
            }
        }

        private static void ReadKeyed(XmlNode parent, string elementName, string keyAttribute, Dictionary<string, List<string>> table)
        {
            foreach (XmlNode entry in parent.SelectNodes(elementName))
            {
                string text = entry.InnerText?.Trim();
                if (string.IsNullOrEmpty(text))
                {
                    continue;
                }
                string key = XmlAttributeReader.ReadString(entry, keyAttribute, string.Empty).Trim();
                List<string> lines;
                if (!table.TryGetValue(key, out lines))
                {
                    lines = new List<string>();
                    table[key] = lines;
                }
                lines.Add(text);
            }
        }

        private static void ReadByLanguage(XmlNode parent, string elementName, List<string> plain, Dictionary<string, List<string>> byLanguage)
        {
            foreach (XmlNode entry in parent.SelectNodes(elementName))
            {
                string text = entry.InnerText?.Trim();
                if (string.IsNullOrEmpty(text))
                {
                    continue;
                }
                string language = XmlAttributeReader.ReadString(entry, "lang", string.Empty).Trim();
                if (language.Length == 0)
                {
                    plain.Add(text);
                    continue;
                }
                // Languages are filed in the same normalized form the readers look them up by.
                language = InteractV.Helpers.LocalizationUtils.Normalize(language);
                List<string> lines;
                if (!byLanguage.TryGetValue(language, out lines))
                {
                    lines = new List<string>();
                    byLanguage[language] = lines;
                }
                lines.Add(text);
            }
        }

        private static List<string> SplitList(string text)
        {
            var result = new List<string>();
            foreach (string part in (text ?? string.Empty).Split(','))
            {
                string item = part.Trim();
                if (item.Length > 0)
                {
                    result.Add(item);
                }
            }
            return result;
        }

        private static int Clamp(int percent)
        {
            return System.Math.Max(0, System.Math.Min(100, percent));
        }
    }
}
