/*
 * Loads a voice table from XML and decides which voice a ped should use. Load fills four lookup
 * tables from the Voice elements. It reads a local file when ResourceLoader allows it and the file
 * exists, and otherwise takes the first embedded document it yields. Resolve and GetModelName only
 * read those tables, so Load must run first or every lookup misses. Resolve tries an explicit
 * voice name, then the ped's ambient voice hash, then its model hash, and returns null when none
 * of them match.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Xml.Linq;
using GTA.Native;
using InteractV.Diagnostics;
using InteractV.Helpers;

namespace InteractV.Data
{
    /// <summary>
    /// Result of Resolve; both values come from a table entry, or, for a raw id, from the voice
    /// name itself and GetModelName.
    /// </summary>
    public class VoiceResult
    {
        public string ElevenLabsId { get; set; }
        public string FolderName { get; set; }
    }

    /// <summary>
    /// Central source of truth for voice data and logic (XML-driven).
    /// </summary>
    public static class VoiceConfig
    {
        /// <summary>
        /// Keyed by the Name attribute, case-insensitively, so "Foo" and "foo" refer to the same
        /// voice.
        /// </summary>
        private static readonly Dictionary<string, VoiceEntry> _byId = new Dictionary<string, VoiceEntry>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<int, VoiceEntry> _byModel = new Dictionary<int, VoiceEntry>();
        /// <summary>
        /// Keyed by the hash of each name in Variations; Resolve matches it against the ped's
        /// ambient voice hash.
        /// </summary>
        private static readonly Dictionary<int, VoiceEntry> _byVariation = new Dictionary<int, VoiceEntry>();
        /// <summary>
        /// Holds the lowercased model name for every listed model, including models of voices that
        /// have variations.
        /// </summary>
        private static readonly Dictionary<int, string> _byModelHashToName = new Dictionary<int, string>();
        private static string _defaultElevenLabsId;

        public static int Count { get { return _byId.Count; } }

        /// <summary>
        /// Clearing first means a reload never mixes old and new data; if parsing throws partway,
        /// the exception is swallowed and the tables hold only the voices read before the failure,
        /// or nothing.
        /// </summary>
        public static void Load(string xmlPath)
        {
            _byId.Clear();
            _byModel.Clear();
            _byVariation.Clear();
            _byModelHashToName.Clear();
            _defaultElevenLabsId = null;

            try
            {
                XDocument doc = null;
                if (ResourceLoader.CanUseLocalFiles() && File.Exists(xmlPath))
                {
                    doc = XDocument.Load(xmlPath);
                }

                if (doc == null)
                {
                    // Only the first document the enumeration yields is used.
                    foreach (XDocument embedded in ResourceLoader.GetEmbeddedXDocuments("vocalerieconfig.xml", null).Values)
                    {
                        doc = embedded;
                        break;
                    }
                }
                if (doc == null)
                {
                    return;
                }

                XElement root = doc.Root;
                if (root == null)
                {
                    return;
                }
                _defaultElevenLabsId = root.Attribute("DefaultModelId") != null ? root.Attribute("DefaultModelId").Value : null;

                foreach (var voiceElem in root.Elements("Voice"))
                {
                    string name = voiceElem.Attribute("Name") != null ? voiceElem.Attribute("Name").Value : null;
                    string elId = voiceElem.Attribute("FolderName") != null ? voiceElem.Attribute("FolderName").Value : null;

                    // A Voice element missing either Name or FolderName is skipped entirely,
                    // including its Variations and Models.
                    if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(elId))
                    {
                        continue;
                    }

                    // The entry's ElevenLabsId takes the FolderName attribute and its FolderName
                    // takes the Name attribute; a later element with the same name or hash
                    // overwrites the earlier one.
                    VoiceEntry info = new VoiceEntry { ElevenLabsId = elId, FolderName = name };
                    _byId[name] = info;

                    string varElem = voiceElem.Attribute("Variations") != null ? voiceElem.Attribute("Variations").Value : null;
                    bool hasVariations = !string.IsNullOrEmpty(varElem);
                    if (hasVariations)
                    {
                        // For example, "A, B,,C" splits into four parts, and trimming plus the
                        // empty check keep A, B and C; variation names are not lowercased, unlike
                        // model names.
                        string[] vars = varElem.Split(',');
                        for (int j = 0; j < vars.Length; j++)
                        {
                            string varName = vars[j].Trim();
                            if (!string.IsNullOrEmpty(varName))
                            {
                                int variationHash = (int)GTA.AtHashValue.FromString(varName);
                                _byVariation[variationHash] = info;
                            }
                        }
                    }

                    string modElem = voiceElem.Attribute("Models") != null ? voiceElem.Attribute("Models").Value : null;
                    if (!string.IsNullOrEmpty(modElem))
                    {
                        string[] mods = modElem.Split(',');
                        for (int j = 0; j < mods.Length; j++)
                        {
                            string modName = mods[j].Trim().ToLower();
                            if (!string.IsNullOrEmpty(modName))
                            {
                                int modelHash = (int)GTA.AtHashValue.FromString(modName);
                                // A voice with variations is left out of the model table, so
                                // Resolve's model fallback never returns it and a ped can reach it
                                // only through its ambient voice hash.
                                if (!hasVariations)
                                {
                                    _byModel[modelHash] = info;
                                }
                                _byModelHashToName[modelHash] = modName;
                            }
                        }
                    }
                }
            }
            catch
            {
                // best-effort
            }
        }

        public static string GetModelName(GTA.Ped ped)
        {
            if (ped == null || !ped.Exists())
            {
                return null;
            }

            int modelHash = ped.Model.Hash;
            string res;
            if (_byModelHashToName.TryGetValue(modelHash, out res))
            {
                return res;
            }
            // An unlisted hash prints as hex, for example 255 gives "FF", and a negative hash
            // gives eight digits, so -1 gives "FFFFFFFF".
            return modelHash.ToString("X");
        }

        public static VoiceResult Resolve(GTA.Ped ped, string voiceName)
        {
            if (!string.IsNullOrEmpty(voiceName))
            {
                VoiceEntry res;
                if (_byId.TryGetValue(voiceName, out res))
                {
                    return new VoiceResult { ElevenLabsId = res.ElevenLabsId, FolderName = res.FolderName };
                }

                // An unknown name longer than 16 characters is passed through as the ElevenLabsId
                // itself; shorter unknown names fall through to the ped-based lookups.
                if (voiceName.Length > 16)
                {
                    return new VoiceResult { ElevenLabsId = voiceName, FolderName = GetModelName(ped) };
                }
            }

            if (ped != null && ped.Exists())
            {
                // A result of 0 is treated as no ambient voice and skipped.
                int variation = Function.Call<int>(GTA.Native.Hash.GET_AMBIENT_VOICE_NAME_HASH, ped.Handle);
                VoiceEntry res;
                if (variation != 0 && _byVariation.TryGetValue(variation, out res))
                {
                    return new VoiceResult { ElevenLabsId = res.ElevenLabsId, FolderName = res.FolderName };
                }
            }

            if (ped != null && ped.Exists())
            {
                int modelHash = ped.Model.Hash;
                VoiceEntry res;
                if (_byModel.TryGetValue(modelHash, out res))
                {
                    return new VoiceResult { ElevenLabsId = res.ElevenLabsId, FolderName = res.FolderName };
                }
            }


            // Reached when no table matches, or when the name did not resolve and the ped is null
            // or no longer exists.
            return null;
        }

        private class VoiceEntry
        {
            public string ElevenLabsId;
            public string FolderName;
        }
    }
}
