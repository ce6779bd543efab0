/*
 * Keeps a per-gang vehicle list and color scheme in a player XML file and pushes them onto the
 * gang profiles held in config. SetFactionVehicles checks the requested models, writes the merged
 * entry set back through SaveEntries, then calls ApplyGangLoadout. ApplyGangLoadout rebuilds the
 * profile from a snapshot of its first-seen values plus the stored entry. Every read goes back to
 * disk through LoadEntries, so no copy of the file is held between calls. The only shared state is
 * the static snapshot dictionary, which is filled once per profile and kept for the life of the
 * process.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using Animations;
using GTA;
using InteractV.Configuration;
using InteractV.Enums;
using InteractV.Helpers;
using InteractV.Models;
using Localization;

namespace App.PhoneSettings
{
    internal static class FactionVehicleStore
    {
        /// <summary>
        /// Holds the values each GangProfile had before this class first changed it, keyed by the
        /// profile as the dictionary compares it; entries are added but never removed.
        /// </summary>
        private static readonly Dictionary<GangProfile, GangSnapshot> OriginalProfiles = new Dictionary<GangProfile, GangSnapshot>();

        /// <summary>
        /// Stores copies of the lists rather than the profile's own lists, so later edits to the
        /// profile cannot alter the values restored from here.
        /// </summary>
        private sealed class GangSnapshot
        {
            public List<string> Vehicles;
            public List<string> DriveByVehicles;
            public int BlipColor;
            public int VehicleColor;
        }

        /// <summary>
        /// Reads the file afresh on each call. An unknown or null gang yields a new empty list,
        /// while a known gang returns the entry's own list object.
        /// </summary>
        public static List<string> GetVehicleNames(Config config, string gang)
        {
            return LoadEntries(config).TryGetValue(NormalizeKey(gang), out FactionVehicleEntry entry) ? entry.Vehicles : new List<string>();
        }

        /// <summary>
        /// Falls back to FrameKind.A when the gang has no stored entry. An entry whose scheme
        /// attribute was missing or undefined returns FrameKind's default value instead.
        /// </summary>
        public static FrameKind GetColorScheme(Config config, string gang)
        {
            return LoadEntries(config).TryGetValue(NormalizeKey(gang), out FactionVehicleEntry entry) ? entry.Scheme : FrameKind.A;
        }

        /// <summary>
        /// Returns the names that are not vehicle models. Nothing is saved when any name is
        /// rejected or the gang is none. An empty vehicle list passes and is stored, which makes
        /// ApplyGangLoadout fall back to the gang's original vehicles.
        /// </summary>
        public static List<string> SetFactionVehicles(
            Config config,
            GangId gang,
            IEnumerable<string> vehicles,
            FrameKind scheme)
        {
            List<string> names = CopyList(vehicles);
            // Each cleaned name is checked through a game Model; a name that is not a known model,
            // or is a model but not a vehicle, is reported.
            List<string> invalid = names.Where(name =>
            {
                var model = new Model(name);
                return !model.IsValid || !model.IsVehicle;
            }).ToList();

            if (invalid.Count > 0)
            {
                return invalid;
            }

            // Validation runs before this check, so rejected names are still reported for a gang
            // that is none.
            if (gang.IsNone)
            {
                return invalid;
            }

            // The whole file is loaded and rewritten so that entries for other gangs survive. The
            // key is normalized so it matches the lookups in GetVehicleNames and ApplyGangLoadout.
            Dictionary<string, FactionVehicleEntry> entries = LoadEntries(config);
            entries[NormalizeKey(gang.Ref)] = new FactionVehicleEntry { Vehicles = names, Scheme = scheme };
            SaveEntries(config, entries);
            // Applies at once so the live profile matches what was just stored.
            ApplyGangLoadout(config, gang);
            return invalid;
        }

        /// <summary>
        /// Rebuilds the profile from its snapshot plus the stored entry, so repeated calls give the
        /// same result instead of stacking changes. Returns without effect when config, its
        /// loadouts, the gang or its profile is missing.
        /// </summary>
        public static void ApplyGangLoadout(Config config, GangId gang)
        {
            if (config?.GangLoadouts == null || gang.IsNone)
            {
                return;
            }

            if (!config.GangLoadouts.TryGetValue(gang, out GangProfile profile) || profile == null)
            {
                return;
            }

            // The snapshot is taken only the first time a profile is seen, before anything here
            // has changed it; null lists are captured as empty.
            if (!OriginalProfiles.ContainsKey(profile))
            {
                OriginalProfiles[profile] = new GangSnapshot
                {
                    Vehicles = new List<string>(profile.Vehicles ?? new List<string>()),
                    DriveByVehicles = new List<string>(profile.DriveByPickupVehicles ?? new List<string>()),
                    BlipColor = profile.BlipColorIndex,
                    VehicleColor = profile.VehicleColorIndex
                };
            }

            GangSnapshot original = OriginalProfiles[profile];
            // A gang with no stored entry gets a fresh entry with an empty list and the default
            // scheme, which takes the original-values path below.
            FactionVehicleEntry entry = LoadEntries(config).TryGetValue(NormalizeKey(gang.Ref), out FactionVehicleEntry stored) ? stored : new FactionVehicleEntry();

            // A non-empty custom list replaces both the normal and the drive-by pickup vehicles.
            // An empty one restores each from its own original. For example, a stored list [X, Y]
            // sets both profile lists to [X, Y], while clearing it brings back the two separate
            // originals.
            List<string> vehicles = entry.Vehicles.Count > 0 ? entry.Vehicles : original.Vehicles;
            profile.Vehicles = new List<string>(vehicles);
            profile.DriveByPickupVehicles = entry.Vehicles.Count > 0 ? new List<string>(vehicles) : new List<string>(original.DriveByVehicles);
            // Colors are reset to the originals first, so a scheme not named in the switch, such
            // as FrameKind.A, undoes colors a previous scheme set.
            profile.BlipColorIndex = original.BlipColor;
            profile.VehicleColorIndex = original.VehicleColor;

            // Each listed scheme writes a fixed pair of blip and vehicle color indices over the
            // originals.
            switch (entry.Scheme)
            {
                case FrameKind.a:
                    profile.BlipColorIndex = 2;
                    profile.VehicleColorIndex = 53;
                    break;
                case FrameKind.B:
                    profile.BlipColorIndex = 7;
                    profile.VehicleColorIndex = 145;
                    break;
                case FrameKind.b:
                    profile.BlipColorIndex = 66;
                    profile.VehicleColorIndex = 88;
                    break;
                case FrameKind.C:
                    profile.BlipColorIndex = 3;
                    profile.VehicleColorIndex = 64;
                    break;
                case FrameKind.c:
                    profile.BlipColorIndex = 1;
                    profile.VehicleColorIndex = 27;
                    break;
                case FrameKind.D:
                    profile.BlipColorIndex = 17;
                    profile.VehicleColorIndex = 38;
                    break;
            }

            DebugUtils.Log(config, string.Format(StringTable.bpV(), gang, string.Join(StringTable.TextSlot153(), vehicles), entry.Scheme));
        }

        /// <summary>
        /// Null becomes the StringTable.IQ() value before trimming. Trimming and invariant
        /// lower-casing make " GangA " and "ganga" the same key.
        /// </summary>
        private static string NormalizeKey(string key)
        {
            return (key ?? StringTable.IQ()).Trim().ToLowerInvariant();
        }

        private static List<string> CopyList(IEnumerable<string> values)
        {
            return NameListUtils.CopyTrimmedNonBlank(values);
        }

        /// <summary>
        /// Returns an empty dictionary when the file is absent. A load or parse failure is logged
        /// and the entries read before it are returned, so no exception reaches callers. The
        /// comparer also ignores case, on top of the normalized keys.
        /// </summary>
        private static Dictionary<string, FactionVehicleEntry> LoadEntries(Config config)
        {
            var entries = new Dictionary<string, FactionVehicleEntry>(StringComparer.OrdinalIgnoreCase);
            string path = PathConfig.GetPlayerFactionVehiclesPath();
            if (!File.Exists(path))
            {
                return entries;
            }

            try
            {
                var document = new XmlDocument();
                document.Load(path);

                foreach (XmlNode node in document.SelectNodes(StringTable.bpv()))
                {
                    // Nodes without a non-blank gang attribute are skipped.
                    string gang = node.Attributes?[StringTable.bpW()]?.Value;
                    if (string.IsNullOrWhiteSpace(gang))
                    {
                        continue;
                    }

                    // The vehicles attribute is split on commas and passed through CopyList. A
                    // missing attribute is replaced by the StringTable.IQ() value before
                    // splitting.
                    var entry = new FactionVehicleEntry
                    {
                        Vehicles = CopyList((node.Attributes?[StringTable.aIl()]?.Value ?? StringTable.IQ()).Split(new[] { ',' }))
                    };

                    // The scheme is taken only when it parses as an invariant-culture integer that
                    // is a defined FrameKind value; otherwise the entry keeps FrameKind's default.
                    // For example, 99 is ignored if no member has that value.
                    if (int.TryParse(node.Attributes?[StringTable.bpw()]?.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int scheme) &&
                        Enum.IsDefined(typeof(FrameKind), scheme))
                    {
                        entry.Scheme = (FrameKind)scheme;
                    }

                    // A later node for the same normalized gang replaces an earlier one.
                    entries[NormalizeKey(gang)] = entry;
                }
            }
            catch (Exception ex)
            {
                DebugUtils.Log(config, StringTable.bpX() + ex.Message);
            }

            return entries;
        }

        /// <summary>
        /// Writes every entry to a temporary file first and only then swaps it in, so a failed
        /// write leaves the existing file as it was. On any exception the failure is logged, the
        /// temporary file is removed and nothing is thrown to the caller.
        /// </summary>
        private static void SaveEntries(Config config, Dictionary<string, FactionVehicleEntry> entries)
        {
            string path = PathConfig.GetPlayerFactionVehiclesPath();
            string tempPath = path + StringTable.ahe();
            try
            {
                // Indented UTF-8 without a byte order mark.
                var settings = new XmlWriterSettings { Indent = true, Encoding = new System.Text.UTF8Encoding(false) };
                using (XmlWriter writer = XmlWriter.Create(tempPath, settings))
                {
                    writer.WriteStartDocument();
                    writer.WriteStartElement(StringTable.bpx());
                    foreach (KeyValuePair<string, FactionVehicleEntry> pair in entries)
                    {
                        writer.WriteStartElement(StringTable.zA());
                        writer.WriteAttributeString(StringTable.bpW(), pair.Key);
                        writer.WriteAttributeString(StringTable.aIl(), string.Join(StringTable.TextSlot153(), pair.Value.Vehicles));
                        // The scheme is written as its integer value in invariant culture, the
                        // form LoadEntries parses back.
                        writer.WriteAttributeString(StringTable.bpw(), ((int)pair.Value.Scheme).ToString(CultureInfo.InvariantCulture));
                        writer.WriteEndElement();
                    }

                    writer.WriteEndElement();
                    writer.WriteEndDocument();
                }

                // File.Replace needs an existing target and keeps the previous file under the
                // backup name. When no file exists yet, a plain move is used instead.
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
                DebugUtils.Log(config, StringTable.bpY() + ex.Message);
                if (File.Exists(tempPath))
                {
                    File.Delete(tempPath);
                }
            }
        }

        /// <summary>
        /// Vehicles starts as an empty list and Scheme as FrameKind's default, so Vehicles is never
        /// null for entries built here.
        /// </summary>
        private sealed class FactionVehicleEntry
        {
            public FrameKind Scheme;
            public List<string> Vehicles = new List<string>();
        }
    }
}
