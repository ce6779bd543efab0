/*
 * Remembers, per player ped model hash, which group type and gang were chosen, in an XML file, and
 * copies that choice into Config. ApplyFactionForCurrentPlayer reads the file and sets the player
 * affiliation fields. RecordCurrentPlayerFaction writes the current fields out. Both then save the
 * choice under the resolved protagonist in CharacterAffiliations through
 * StoreCharacterAffiliation, and an affiliation already held there for the protagonist takes
 * precedence over the file. The file is reread on each call and rewritten whole on save.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using GTA;
using InteractV.Configuration;
using InteractV.Enums;
using InteractV.Helpers;
using Localization;

namespace App.PhoneSettings
{
    internal sealed class PlayerAffiliationManager
    {
        private readonly Config config;

        public PlayerAffiliationManager(Config config)
        {
            this.config = config;
        }

        /// <summary>
        /// Does nothing unless config is set and the player ped exists. Stops early, after logging,
        /// when the protagonist already has a stored affiliation.
        /// </summary>
        public void ApplyFactionForCurrentPlayer()
        {
            Ped player = Game.Player?.Character;
            if (config == null || player == null || !player.Exists())
            {
                return;
            }

            Protagonist protagonist = ProtagonistUtils.Resolve(player.Model.Hash);
            if (protagonist != Protagonist.None && config.CharacterAffiliations.ContainsKey(protagonist))
            {
                DebugUtils.Log(config, string.Format(StringTable.bpQ(), protagonist, protagonist));
                return;
            }

            // Matching uses the raw model hash, and the first matching entry is taken.
            FactionEntry entry = LoadEntries().FirstOrDefault(e => e.ModelHash == player.Model.Hash);
            if (entry == null)
            {
                return;
            }

            var gangs = new List<GangId>();
            // When GroupType equals StringTable.gr() case-insensitively, the gang id must be a key
            // of GangLoadouts, or the call stops after logging. Any other group type leaves the
            // affiliation list empty.
            if (string.Equals(entry.GroupType, StringTable.gr(), StringComparison.OrdinalIgnoreCase))
            {
                var gang = new GangId(entry.GangId);
                if (!config.GangLoadouts.ContainsKey(gang))
                {
                    DebugUtils.Log(config, StringTable.bpq() + entry.GangId + StringTable.bpR());
                    return;
                }

                gangs.Add(gang);
            }

            // Reached only after the gang check passes, so an unknown gang leaves all four fields
            // unchanged.
            config.PlayerGroupType = entry.GroupType;
            config.PlayerGangAffiliations = gangs;
            config.PlayerAffiliationExplicit = true;
            config.PlayerAffiliationChosenInGame = true;
            StoreCharacterAffiliation(player.Model.Hash);
        }

        /// <summary>
        /// Replaces any stored entries for the current model with one built from config. The group
        /// type is written as StringTable.Hi() only when it already matches that value, and as
        /// StringTable.gr() for anything else, null included. Only the first gang affiliation is
        /// kept.
        /// </summary>
        public void RecordCurrentPlayerFaction()
        {
            Ped player = Game.Player?.Character;
            if (config == null || player == null || !player.Exists())
            {
                return;
            }

            var entries = LoadEntries();
            entries.RemoveAll(e => e.ModelHash == player.Model.Hash);
            entries.Add(new FactionEntry
            {
                ModelHash = player.Model.Hash,
                GroupType = string.Equals(config.PlayerGroupType, StringTable.Hi(), StringComparison.OrdinalIgnoreCase) ? StringTable.Hi() : StringTable.gr(),
                GangId = (config.PlayerGangAffiliations ?? new List<GangId>()).FirstOrDefault().Ref ?? StringTable.IQ()
            });

            SaveEntries(entries);
            StoreCharacterAffiliation(player.Model.Hash);
        }

        /// <summary>
        /// Models that resolve to no protagonist are not stored. The list is copied so later
        /// changes to PlayerGangAffiliations do not reach the stored affiliation.
        /// </summary>
        private void StoreCharacterAffiliation(int modelHash)
        {
            Protagonist protagonist = ProtagonistUtils.Resolve(modelHash);
            if (protagonist == Protagonist.None)
            {
                return;
            }

            config.CharacterAffiliations[protagonist] = new CharacterAffiliation
            {
                GroupType = config.PlayerGroupType,
                Affiliations = new List<GangId>(config.PlayerGangAffiliations ?? new List<GangId>())
            };
        }

        /// <summary>
        /// A missing file gives an empty list. Nodes without an integer model hash are skipped, and
        /// a missing group type reads as StringTable.Hi(). Load failures are logged and the entries
        /// read so far are returned.
        /// </summary>
        private List<FactionEntry> LoadEntries()
        {
            var entries = new List<FactionEntry>();
            string path = PathConfig.GetPlayerFactionSelectionPath();
            if (!File.Exists(path))
            {
                return entries;
            }

            try
            {
                var document = new XmlDocument();
                document.Load(path);

                foreach (XmlNode node in document.SelectNodes(StringTable.bpr()))
                {
                    if (!int.TryParse(node.Attributes?[StringTable.bpS()]?.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int modelHash))
                    {
                        continue;
                    }

                    entries.Add(new FactionEntry
                    {
                        ModelHash = modelHash,
                        GroupType = node.Attributes?[StringTable.jX()]?.Value ?? StringTable.Hi(),
                        GangId = node.Attributes?[StringTable.TextSlot356()]?.Value ?? StringTable.IQ()
                    });
                }
            }
            catch (Exception ex)
            {
                DebugUtils.Log(config, StringTable.bps() + ex.Message);
            }

            return entries;
        }

        private sealed class FactionEntry
        {
            public int ModelHash;
            public string GroupType;
            public string GangId;
        }

        /// <summary>
        /// Uses the same temp-file-then-swap pattern as FactionVehicleStore.SaveEntries. On failure
        /// the existing file stays, the error is logged and the temporary file is deleted.
        /// </summary>
        private void SaveEntries(IEnumerable<FactionEntry> entries)
        {
            string path = PathConfig.GetPlayerFactionSelectionPath();
            string tempPath = path + StringTable.ahe();
            try
            {
                var settings = new XmlWriterSettings { Indent = true, Encoding = new System.Text.UTF8Encoding(false) };
                using (XmlWriter writer = XmlWriter.Create(tempPath, settings))
                {
                    writer.WriteStartDocument();
                    writer.WriteStartElement(StringTable.bpT());
                    foreach (FactionEntry entry in entries)
                    {
                        writer.WriteStartElement(StringTable.bpt());
                        writer.WriteAttributeString(StringTable.bpS(), entry.ModelHash.ToString(CultureInfo.InvariantCulture));
                        writer.WriteAttributeString(StringTable.jX(), entry.GroupType);
                        writer.WriteAttributeString(StringTable.TextSlot356(), entry.GangId ?? StringTable.IQ());
                        writer.WriteEndElement();
                    }

                    writer.WriteEndElement();
                    writer.WriteEndDocument();
                }

                if (File.Exists(path))
                {
                    File.Replace(tempPath, path, path + StringTable.bpU());
                }
                else
                {
                    File.Move(tempPath, path);
                }
            }
            catch (Exception ex)
            {
                DebugUtils.Log(config, StringTable.bpu() + ex.Message);
                if (File.Exists(tempPath))
                {
                    File.Delete(tempPath);
                }
            }
        }
    }
}
