/*
 * Reads phone-operation tuning from XML into Config. LoadPhoneTuning asks ResourceLoader for the
 * merged set of documents, adding the user tuning file as an override only when that file exists,
 * and runs ApplyPhoneTuning on each. ApplyPhoneTuning handles one section per known child node.
 * Most values fall back to what Config already holds, so a document changes only the settings it
 * contains and a later document overwrites an earlier one. Numbers are clamped as they are read,
 * and the small ReadAttribute, ReadText and localized-text helpers turn missing, blank or
 * unparseable input into those fallbacks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;

using InteractV.Configuration;
using InteractV.Helpers;
using Localization;

namespace App.PhoneSettings
{
    internal static class PhoneTuningLoader
    {
        public static void LoadPhoneTuning(Config config)
        {
            string path = PathConfig.GetPhoneOperationsTuningPath();
            // Passes null rather than an array when the user file is absent.
            string[] overrides = File.Exists(path) ? new string[] { path } : null;

            // Each pair supplies the source name as its key and the parsed document as its value.
            foreach (var xml in ResourceLoader.GetMergedXmls(StringTable.bPx(), overrides, config))
            {
                ApplyPhoneTuning(config, xml.Value, xml.Key);
            }
        }

        /// <summary>
        /// Returns without changes when config or document is null or neither root path matches. A
        /// missing section node is skipped, leaving its settings untouched.
        /// </summary>
        public static void ApplyPhoneTuning(Config config, XmlDocument document, string source)
        {
            if (config == null || document == null)
            {
                return;
            }

            // Two root paths are accepted; the first wins when both match.
            XmlNode root = document.SelectSingleNode(StringTable.ajS()) ?? document.SelectSingleNode(StringTable.bPY());
            if (root == null)
            {
                return;
            }

            XmlNode dialNode = root.SelectSingleNode(StringTable.bPy());
            if (dialNode != null)
            {
                // Unlike most settings, the start index does not fall back to its config value. A
                // missing attribute makes it parse the StringTable.avM() text instead, and text
                // that is not an integer sets -1. A negative number is raised to 0, so "-5"
                // becomes 0 while "x" becomes -1.
                string startIndexText = ReadAttribute(dialNode, StringTable.bPZ(), StringTable.avM()).Trim();
                config.PhoneReinforceIfruitStartIndex = int.TryParse(startIndexText, out int startIndex)
                    ? Math.Max(0, startIndex)
                    : -1;
                // The dial timeout is kept at 1000 ms or more; 250 is stored as 1000.
                config.PhoneReinforceDialTimeoutMs = Math.Max(1000, ReadAttribute(dialNode, StringTable.aIP(), config.PhoneReinforceDialTimeoutMs));
                config.PhoneReinforceSpeech = ReadAttribute(dialNode, StringTable.bLu(), config.PhoneReinforceSpeech).Trim();
            }

            XmlNode costNode = root.SelectSingleNode(StringTable.bPz());
            if (costNode != null)
            {
                config.PhoneOpManBaseCost = Math.Max(0, ReadAttribute(costNode, StringTable.bpA(), config.PhoneOpManBaseCost));
                config.PhoneOpVehicleFallbackCost = Math.Max(0, ReadAttribute(costNode, StringTable.bpa(), config.PhoneOpVehicleFallbackCost));
            }

            XmlNode reinforceNode = root.SelectSingleNode(StringTable.dZ());
            if (reinforceNode != null)
            {
                // The same cooldown attribute name is reused in several sections below, each
                // writing its own config field.
                config.PhoneReinforceCooldownMs = Math.Max(0, ReadAttribute(reinforceNode, StringTable.BvW(), config.PhoneReinforceCooldownMs));
                config.PhoneOpReinforceMinMan = Math.Max(1, ReadAttribute(reinforceNode, StringTable.bpB(), config.PhoneOpReinforceMinMan));
                // Min is read and clamped before max because max is raised to at least the new
                // min. With min 4 and max 2, both end up 4.
                config.PhoneOpReinforceMaxMan = Math.Max(config.PhoneOpReinforceMinMan, ReadAttribute(reinforceNode, StringTable.bpb(), config.PhoneOpReinforceMaxMan));
            }

            XmlNode driveByNode = root.SelectSingleNode(StringTable.bpC());
            if (driveByNode != null)
            {
                config.PhoneDriveByCooldownMs = Math.Max(0, ReadAttribute(driveByNode, StringTable.BvW(), config.PhoneDriveByCooldownMs));
                // The radius cannot go below 20; 12.5 is stored as 20.
                config.PhoneDriveByTargetRadius = Math.Max(20f, ReadAttribute(driveByNode, StringTable.bpc(), config.PhoneDriveByTargetRadius));
                config.PhoneDriveByEventName = ReadAttribute(driveByNode, StringTable.bpD(), config.PhoneDriveByEventName).Trim();
                config.PhoneDriveByFallbackEventName = ReadAttribute(driveByNode, StringTable.bpd(), config.PhoneDriveByFallbackEventName).Trim();
                // The no-target text comes from one child element and the dispatch messages from
                // all matching children. Either keeps its current value when nothing non-blank is
                // found.
                config.PhoneDriveByNoTargetSms = ReadText(driveByNode.SelectSingleNode(StringTable.bpE()), config.PhoneDriveByNoTargetSms);
                config.PhoneDriveByDispatchSms = ReadTextList(driveByNode.SelectNodes(StringTable.bpe()), config.PhoneDriveByDispatchSms);
            }

            XmlNode assaultNode = root.SelectSingleNode(StringTable.rE());
            if (assaultNode != null)
            {
                config.PhoneAssaultCooldownMs = Math.Max(0, ReadAttribute(assaultNode, StringTable.BvW(), config.PhoneAssaultCooldownMs));
                config.PhoneAssaultEventName = ReadAttribute(assaultNode, StringTable.bpD(), config.PhoneAssaultEventName).Trim();
                config.PhoneAssaultFallbackEventName = ReadAttribute(assaultNode, StringTable.bpd(), config.PhoneAssaultFallbackEventName).Trim();
                config.PhoneAssaultNoTargetSms = ReadText(assaultNode.SelectSingleNode(StringTable.bpE()), config.PhoneAssaultNoTargetSms);
                config.PhoneAssaultDispatchSms = ReadTextList(assaultNode.SelectNodes(StringTable.bpe()), config.PhoneAssaultDispatchSms);
            }

            XmlNode pickupNode = root.SelectSingleNode(StringTable.bpF());
            if (pickupNode != null)
            {
                config.PhoneDriveByPickupCooldownMs = Math.Max(0, ReadAttribute(pickupNode, StringTable.BvW(), config.PhoneDriveByPickupCooldownMs));
                // Distances are floored at 3 and the wait at 5000 ms.
                config.PhoneDriveByPickupDistance = Math.Max(3f, ReadAttribute(pickupNode, StringTable.bpf(), config.PhoneDriveByPickupDistance));
                config.PhoneDriveByPickupWaitMs = Math.Max(5000, ReadAttribute(pickupNode, StringTable.bpG(), config.PhoneDriveByPickupWaitMs));
                config.PhoneDriveByPickupStopDistance = Math.Max(3f, ReadAttribute(pickupNode, StringTable.aIn(), config.PhoneDriveByPickupStopDistance));
                config.PhoneDriveByPickupArrivalBlipDurationMs = Math.Max(1000, ReadAttribute(pickupNode, StringTable.bpg(), config.PhoneDriveByPickupArrivalBlipDurationMs));
                // The chance is clamped into 0 to 100, so 150 becomes 100 and -5 becomes 0.
                config.AutoRideAlongChancePct = Math.Max(0, Math.Min(100, ReadAttribute(pickupNode, StringTable.bpH(), config.AutoRideAlongChancePct)));
                config.AutoRideAlongCooldownMs = Math.Max(0, ReadAttribute(pickupNode, StringTable.bph(), config.AutoRideAlongCooldownMs));
                // Rolls are spaced at least 10000 ms apart.
                config.AutoRideAlongRollIntervalMs = Math.Max(10000, ReadAttribute(pickupNode, StringTable.bpI(), config.AutoRideAlongRollIntervalMs));
                // The hour bounds are taken as written, with no range check.
                config.AutoRideAlongHourStart = ReadAttribute(pickupNode, StringTable.bpi(), config.AutoRideAlongHourStart);
                config.AutoRideAlongHourEnd = ReadAttribute(pickupNode, StringTable.bpJ(), config.AutoRideAlongHourEnd);
                config.PhoneDriveByPickupDispatchSms = ReadTextList(pickupNode.SelectNodes(StringTable.bpe()), config.PhoneDriveByPickupDispatchSms);
                // Each message pair is passed its current values as defaults and written back
                // through out arguments, so a language the document omits keeps its old text.
                ReadLocalizedText(pickupNode.SelectNodes(StringTable.bpj()), config.PhoneDriveByPickupArrivedSmsEn, config.PhoneDriveByPickupArrivedSmsFr, out config.PhoneDriveByPickupArrivedSmsEn, out config.PhoneDriveByPickupArrivedSmsFr);
                ReadLocalizedText(pickupNode.SelectNodes(StringTable.bpK()), config.PhoneDriveByPickupFailedSmsEn, config.PhoneDriveByPickupFailedSmsFr, out config.PhoneDriveByPickupFailedSmsEn, out config.PhoneDriveByPickupFailedSmsFr);
                ReadLocalizedText(pickupNode.SelectNodes(StringTable.bpk()), config.AutoRideAlongInviteSmsEn, config.AutoRideAlongInviteSmsFr, out config.AutoRideAlongInviteSmsEn, out config.AutoRideAlongInviteSmsFr);
                ReadLocalizedText(pickupNode.SelectNodes(StringTable.bpL()), config.AutoRideAlongDeclinedSmsEn, config.AutoRideAlongDeclinedSmsFr, out config.AutoRideAlongDeclinedSmsEn, out config.AutoRideAlongDeclinedSmsFr);
            }

            XmlNode conquestNode = root.SelectSingleNode(StringTable.qv());
            if (conquestNode != null)
            {
                // The scan interval is floored at 1000 ms, the enemy radius at 20, the rival spot
                // radius at 50 and the answer timeout at 5000 ms.
                config.PhoneConquestProposalStartupDelayMs = Math.Max(0, ReadAttribute(conquestNode, StringTable.bpl(), config.PhoneConquestProposalStartupDelayMs));
                config.PhoneConquestProposalCooldownMs = Math.Max(0, ReadAttribute(conquestNode, StringTable.BvW(), config.PhoneConquestProposalCooldownMs));
                config.PhoneConquestProposalScanIntervalMs = Math.Max(1000, ReadAttribute(conquestNode, StringTable.bpM(), config.PhoneConquestProposalScanIntervalMs));
                config.PhoneConquestProposalEnemyRadius = Math.Max(20f, ReadAttribute(conquestNode, StringTable.bpm(), config.PhoneConquestProposalEnemyRadius));
                config.PhoneConquestProposalRivalSpotRadius = Math.Max(50f, ReadAttribute(conquestNode, StringTable.bpN(), config.PhoneConquestProposalRivalSpotRadius));
                config.PhoneConquestProposalAnswerTimeoutMs = Math.Max(5000, ReadAttribute(conquestNode, StringTable.bpn(), config.PhoneConquestProposalAnswerTimeoutMs));
                // The auto-dispatch flag changes only when the attribute matches one of the two
                // recognized words.
                config.PhoneConquestProposalAutoDispatch = ReadAttribute(conquestNode, StringTable.bpO(), config.PhoneConquestProposalAutoDispatch);
                // Min is clamped before max so that max ends at least equal to it. The vehicle
                // count may be 0.
                config.PhoneOpConquestMinMan = Math.Max(1, ReadAttribute(conquestNode, StringTable.bpB(), config.PhoneOpConquestMinMan));
                config.PhoneOpConquestMaxMan = Math.Max(config.PhoneOpConquestMinMan, ReadAttribute(conquestNode, StringTable.bpb(), config.PhoneOpConquestMaxMan));
                config.PhoneOpConquestMaxVehicles = Math.Max(0, ReadAttribute(conquestNode, StringTable.bGg(), config.PhoneOpConquestMaxVehicles));
                config.PhoneConquestEventName = ReadAttribute(conquestNode, StringTable.bpD(), config.PhoneConquestEventName).Trim();
                config.PhoneConquestFallbackEventName = ReadAttribute(conquestNode, StringTable.bpd(), config.PhoneConquestFallbackEventName).Trim();
                config.PhoneConquestNoTargetSms = ReadText(conquestNode.SelectSingleNode(StringTable.bpE()), config.PhoneConquestNoTargetSms);
                config.PhoneConquestDispatchSms = ReadTextList(conquestNode.SelectNodes(StringTable.bpe()), config.PhoneConquestDispatchSms);
            }

            XmlNode crewsNode = root.SelectSingleNode(StringTable.bpo());
            if (crewsNode != null)
            {
                // Crew nodes are applied in document order, and one with a blank name is skipped.
                foreach (XmlNode crewNode in crewsNode.SelectNodes(StringTable.aVx()))
                {
                    string crewName = ReadAttribute(crewNode, StringTable.bpP(), StringTable.IQ()).Trim();
                    if (string.IsNullOrWhiteSpace(crewName))
                    {
                        continue;
                    }

                    // Crew attributes fall back to fixed defaults, false for both flags and 2 for
                    // movement, not to any profile already set. Movement is clamped to 0 through
                    // 3, so 7 becomes 3.
                    var profile = new PhoneCrewProfile
                    {
                        Accuracy = ReadAttribute(crewNode, StringTable.aiC(), false),
                        Armor = ReadAttribute(crewNode, StringTable.bnV(), false),
                        Movement = Math.Max(0, Math.Min(3, ReadAttribute(crewNode, StringTable.bnv(), 2)))
                    };
                    config.SetPhoneCrewProfile(crewName, profile);
                }
            }

            // Logged after the whole document has been applied, naming its source.
            DebugUtils.Log(config, StringTable.bpp() + source);
        }

        /// <summary>
        /// Whitespace-only values count as missing. The returned value is not trimmed, so callers
        /// trim string results themselves.
        /// </summary>
        private static string ReadAttribute(XmlNode node, string name, string fallback)
        {
            XmlAttribute attr = node != null ? node.Attributes?[name] : null;
            return !string.IsNullOrWhiteSpace(attr?.Value) ? attr.Value : fallback;
        }

        /// <summary>
        /// Uses invariant culture with the integer style, so "1000" parses while "1,000" or "1.5"
        /// give fallback. A blank attribute has the StringTable.IQ() text parsed instead.
        /// </summary>
        private static int ReadAttribute(XmlNode node, string name, int fallback)
        {
            return int.TryParse(ReadAttribute(node, name, StringTable.IQ()), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int value) ? value : fallback;
        }

        /// <summary>
        /// The float style with invariant culture accepts "2.5" and "1e2", but "2,5" gives
        /// fallback.
        /// </summary>
        private static float ReadAttribute(XmlNode node, string name, float fallback)
        {
            return float.TryParse(ReadAttribute(node, name, StringTable.IQ()), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float value) ? value : fallback;
        }

        /// <summary>
        /// Compares case-insensitively against two fixed words, the first giving true and the
        /// second false; any other text gives fallback.
        /// </summary>
        private static bool ReadAttribute(XmlNode node, string name, bool fallback)
        {
            string text = ReadAttribute(node, name, StringTable.IQ());
            return string.Equals(text, StringTable.adV(), StringComparison.OrdinalIgnoreCase) ? true :
                string.Equals(text, StringTable.aGT(), StringComparison.OrdinalIgnoreCase) ? false : fallback;
        }

        /// <summary>
        /// A null node or blank inner text gives fallback; otherwise the trimmed text is returned.
        /// </summary>
        private static string ReadText(XmlNode node, string fallback)
        {
            string text = node != null ? node.InnerText?.Trim() : null;
            return !string.IsNullOrWhiteSpace(text) ? text : fallback;
        }

        /// <summary>
        /// Replaces the list as a whole. When at least one node has non-blank text, only those
        /// trimmed texts are returned; otherwise fallback is kept. Three nodes with one blank give
        /// a two-item array.
        /// </summary>
        private static string[] ReadTextList(XmlNodeList nodes, string[] fallback)
        {
            if (nodes == null || nodes.Count == 0)
            {
                return fallback;
            }

            List<string> texts = nodes.Cast<XmlNode>()
                .Select(node => node.InnerText?.Trim())
                .Where(text => !string.IsNullOrWhiteSpace(text))
                .ToList();

            return texts.Count > 0 ? texts.ToArray() : fallback;
        }

        /// <summary>
        /// Defaults are assigned first so both out values are set even when nodes is null.
        /// Non-element nodes and blank texts are skipped, and a later node of the same language
        /// overwrites an earlier one.
        /// </summary>
        private static void ReadLocalizedText(XmlNodeList nodes, string defaultEnglish, string defaultFrench, out string english, out string french)
        {
            english = defaultEnglish;
            french = defaultFrench;
            if (nodes == null)
            {
                return;
            }

            foreach (XmlNode node in nodes)
            {
                if (node?.NodeType != XmlNodeType.Element)
                {
                    continue;
                }

                // A missing language attribute reads as StringTable.lH(). Only a match with
                // StringTable.LH() sets the french value; any other language sets the english one.
                string language = ReadAttribute(node, StringTable.ahn(), StringTable.lH()).Trim().ToLowerInvariant();
                string text = node.InnerText?.Trim();
                if (string.IsNullOrWhiteSpace(text))
                {
                    continue;
                }

                if (language == StringTable.LH())
                {
                    french = text;
                }
                else
                {
                    english = text;
                }
            }
        }
    }
}
