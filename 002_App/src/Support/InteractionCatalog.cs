/*
 * Holds fixed per-kind data for interactions: display text with a repeatable flag and a profile
 * category, looked up by kind, plus a numeric settings table built on request. BuildDefinitions
 * returns one KindSettings for each index of MeleeApproachState.InteractionKinds from 0 through
 * 30. Fifteen rows are written out, eight are copied from those rows with selected overrides, and
 * eight more are written out again. Kinds 27 to 30 reuse the subtitle and message text of kinds 23
 * to 26 under a different title and category.
 */
using System.Collections.Generic;
using Interactions2;
using Localization;
using static Interactions2.MeleeApproachState;

namespace Support
{
    internal static class InteractionCatalog
    {
        /// <summary>
        /// Built once when the class is first used; each StringTable call runs at that moment, and
        /// the returned strings are what the entries keep. Categories group as follows: kinds 0–5
        /// and 15–22 use Category0, 6–10 Category1, 11–12 Category2, 13–14 Category3, 23–26
        /// Category4, and 27–30 Category5.
        /// </summary>
        private static readonly Dictionary<InteractionKind, CatalogEntry> _entries = new Dictionary<InteractionKind, CatalogEntry>
        {
            { InteractionKind.Kind00, CreateEntry(StringTable.CatalogTitle1(),  StringTable.Kind00Subtitle(), StringTable.Kind00Message(), false, ProfileKind.Category0) },
            { InteractionKind.Kind01, CreateEntry(StringTable.CatalogTitle1(),  StringTable.Kind01Subtitle(), StringTable.Kind01Message(), false, ProfileKind.Category0) },
            { InteractionKind.Kind02, CreateEntry(StringTable.CatalogTitle1(),  StringTable.Kind02Subtitle(), StringTable.Kind02Message(), false, ProfileKind.Category0) },
            { InteractionKind.Kind03, CreateEntry(StringTable.CatalogTitle1(),  StringTable.Kind03Subtitle(), StringTable.Kind03Message(), false, ProfileKind.Category0) },
            { InteractionKind.Kind04, CreateEntry(StringTable.CatalogTitle1(),  StringTable.Kind04Subtitle(), StringTable.Kind04Message(), true,  ProfileKind.Category0) },
            { InteractionKind.Kind05, CreateEntry(StringTable.CatalogTitle2(),  StringTable.Kind05Subtitle(), StringTable.Kind05Message(), true,  ProfileKind.Category0) },

            { InteractionKind.Kind06, CreateEntry(StringTable.CatalogTitle3(),  StringTable.Kind06Subtitle(), StringTable.Kind06Message(), false, ProfileKind.Category1) },
            { InteractionKind.Kind07, CreateEntry(StringTable.CatalogTitle3(),  StringTable.Kind07Subtitle(), StringTable.Kind07Message(), true,  ProfileKind.Category1) },
            { InteractionKind.Kind08, CreateEntry(StringTable.CatalogTitle4(),  StringTable.Kind08Subtitle(), StringTable.Kind08Message(), true,  ProfileKind.Category1) },
            { InteractionKind.Kind09, CreateEntry(StringTable.CatalogTitle4(),  StringTable.Kind09Subtitle(), StringTable.Kind09Message(), false, ProfileKind.Category1) },
            { InteractionKind.Kind10, CreateEntry(StringTable.CatalogTitle3(),  StringTable.Kind10Subtitle(), StringTable.Kind10Message(), true,  ProfileKind.Category1) },

            { InteractionKind.Kind11, CreateEntry(StringTable.CatalogTitle5(),  StringTable.Kind11Subtitle(), StringTable.Kind11Message(), false, ProfileKind.Category2) },
            { InteractionKind.Kind12, CreateEntry(StringTable.CatalogTitle5(),  StringTable.Kind12Subtitle(), StringTable.Kind12Message(), true,  ProfileKind.Category2) },

            { InteractionKind.Kind13, CreateEntry(StringTable.CatalogTitle6(),  StringTable.Kind13Subtitle(), StringTable.Kind13Message(), false, ProfileKind.Category3) },
            { InteractionKind.Kind14, CreateEntry(StringTable.CatalogTitle6(),  StringTable.Kind14Subtitle(), StringTable.Kind14Message(), true,  ProfileKind.Category3) },

            { InteractionKind.Kind15, CreateEntry(StringTable.CatalogTitle2(),  StringTable.Kind15Subtitle(), StringTable.Kind15Message(), false, ProfileKind.Category0) },
            { InteractionKind.Kind16, CreateEntry(StringTable.CatalogTitle2(),  StringTable.Kind16Subtitle(), StringTable.Kind16Message(), false, ProfileKind.Category0) },
            { InteractionKind.Kind17, CreateEntry(StringTable.CatalogTitle7(),  StringTable.Kind17Subtitle(), StringTable.Kind17Message(), false, ProfileKind.Category0) },
            { InteractionKind.Kind18, CreateEntry(StringTable.CatalogTitle7(),  StringTable.Kind18Subtitle(), StringTable.Kind18Message(), false, ProfileKind.Category0) },
            { InteractionKind.Kind19, CreateEntry(StringTable.CatalogTitle8(),  StringTable.Kind19Subtitle(), StringTable.Kind19Message(), true,  ProfileKind.Category0) },
            { InteractionKind.Kind20, CreateEntry(StringTable.CatalogTitle8(),  StringTable.Kind20Subtitle(), StringTable.Kind20Message(), true,  ProfileKind.Category0) },
            { InteractionKind.Kind21, CreateEntry(StringTable.CatalogTitle8(),  StringTable.Kind21Subtitle(), StringTable.Kind21Message(), true,  ProfileKind.Category0) },
            { InteractionKind.Kind22, CreateEntry(StringTable.CatalogTitle8(),  StringTable.Kind22Subtitle(), StringTable.Kind22Message(), true,  ProfileKind.Category0) },

            { InteractionKind.Kind23, CreateEntry(StringTable.CatalogTitle9(),  StringTable.Kind23Subtitle(), StringTable.Kind23Message(), false, ProfileKind.Category4) },
            { InteractionKind.Kind24, CreateEntry(StringTable.CatalogTitle9(),  StringTable.Kind24Subtitle(), StringTable.Kind24Message(), true,  ProfileKind.Category4) },
            { InteractionKind.Kind25, CreateEntry(StringTable.CatalogTitle9(),  StringTable.Kind25Subtitle(), StringTable.Kind25Message(), false, ProfileKind.Category4) },
            { InteractionKind.Kind26, CreateEntry(StringTable.CatalogTitle9(),  StringTable.Kind26Subtitle(), StringTable.Kind26Message(), true,  ProfileKind.Category4) },

            { InteractionKind.Kind27, CreateEntry(StringTable.CatalogTitle10(), StringTable.Kind23Subtitle(), StringTable.Kind23Message(), false, ProfileKind.Category5) },
            { InteractionKind.Kind28, CreateEntry(StringTable.CatalogTitle10(), StringTable.Kind24Subtitle(), StringTable.Kind24Message(), true,  ProfileKind.Category5) },
            { InteractionKind.Kind29, CreateEntry(StringTable.CatalogTitle10(), StringTable.Kind25Subtitle(), StringTable.Kind25Message(), false, ProfileKind.Category5) },
            { InteractionKind.Kind30, CreateEntry(StringTable.CatalogTitle10(), StringTable.Kind26Subtitle(), StringTable.Kind26Message(), true,  ProfileKind.Category5) }
        };

        /// <summary>
        /// Immutable record of one catalog row; every field is readonly and set only by the
        /// constructor.
        /// </summary>
        internal sealed class CatalogEntry
        {
            public readonly string Title;
            public readonly string Subtitle;
            public readonly string Message;
            public readonly bool IsRepeatable;
            public readonly ProfileKind Category;

            public CatalogEntry(string title, string subtitle, string message, bool isRepeatable, ProfileKind category)
            {
                Title = title;
                Subtitle = subtitle;
                Message = message;
                IsRepeatable = isRepeatable;
                Category = category;
            }
        }

        internal static CatalogEntry GetEntry(InteractionKind kind)
        {
            // The Dictionary indexer throws KeyNotFoundException for a kind with no entry rather
            // than returning null.
            return _entries[kind];
        }

        /// <summary>
        /// The array and its KindSettings objects are created anew on every call, and position i of
        /// the result holds the settings for kinds[i].
        /// </summary>
        internal static KindSettings[] BuildDefinitions()
        {
            // Indexes 0 through 30 are read, so this array needs at least 31 elements or an
            // IndexOutOfRangeException is thrown.
            InteractionKind[] kinds = MeleeApproachState.InteractionKinds;
            // Arguments follow CreateSettings: kind, base offset, minimum progress, outcome,
            // action delay, force scale, body part, kill delay, weapon choice. For example, row 4
            // has base offset 1.0, minimum progress 0.25, Mode1, action delay 1.5, force scale
            // 1.0, Part1, kill delay 10 and Choice3.
            KindSettings[] baseSettings = new KindSettings[]
            {
                CreateSettings(kinds[0],  0.50f, 0.24f, CompletionMode.Mode1, 0.8f, 3.0f, BodyPartKind.Part0, 30f, WeaponSlot.Choice0),
                CreateSettings(kinds[1],  0.50f, 0.26f, CompletionMode.Mode1, 1.5f, 2.0f, BodyPartKind.Part0, 30f, WeaponSlot.Choice0),
                CreateSettings(kinds[2],  0.50f, 0.24f, CompletionMode.Mode1, 1.0f, 0.5f, BodyPartKind.Part0, 30f, WeaponSlot.Choice0),
                CreateSettings(kinds[3],  0.60f, 0.26f, CompletionMode.Mode1, 0.5f, 2.0f, BodyPartKind.Part1, 30f, WeaponSlot.Choice0),
                CreateSettings(kinds[4],  1.0f,  0.25f, CompletionMode.Mode1, 1.5f, 1.0f, BodyPartKind.Part1, 10f, WeaponSlot.Choice3),
                CreateSettings(kinds[5],  0.75f, 0.33f, CompletionMode.Mode1, 1.1f, 3.0f, BodyPartKind.Part1, 30f, WeaponSlot.Choice0),
                CreateSettings(kinds[6],  1.0f,  0.33f, CompletionMode.Mode3, 1.5f, 0.5f, BodyPartKind.Part1, 30f, WeaponSlot.Choice1),
                CreateSettings(kinds[7],  0.8f,  0.39f, CompletionMode.Mode3, 1.5f, 0.5f, BodyPartKind.Part1, 30f, WeaponSlot.Choice1),
                CreateSettings(kinds[8],  0.9f,  0.27f, CompletionMode.Mode3, 1.5f, 1.0f, BodyPartKind.Part1, 30f, WeaponSlot.Choice1),
                CreateSettings(kinds[9],  0.6f,  0.61f, CompletionMode.Mode4, 1.5f, 0.5f, BodyPartKind.Part0, 30f, WeaponSlot.Choice1),
                CreateSettings(kinds[10], 1.0f,  0.95f, CompletionMode.Mode4, 1.5f, 5.0f, BodyPartKind.Part1, 30f, WeaponSlot.Choice1),
                CreateSettings(kinds[11], 0.50f, 0.16f, CompletionMode.Mode2, 2.0f, 1.0f, BodyPartKind.Part0, 10f, WeaponSlot.Choice3),
                CreateSettings(kinds[12], 0.20f, 0.22f, CompletionMode.Mode2, 5.0f, 0.5f, BodyPartKind.Part0, 5f,  WeaponSlot.Choice3),
                CreateSettings(kinds[13], 0.7f,  0.31f, CompletionMode.Mode2, 2.0f, 1.5f, BodyPartKind.Part0, 5f,  WeaponSlot.Choice0),
                CreateSettings(kinds[14], 0.8f,  0.23f, CompletionMode.Mode1, 1.5f, 2.0f, BodyPartKind.Part0, 30f, WeaponSlot.Choice0),
            };

            // The list starts with the fifteen base rows, so positions 0–14 already line up with
            // kinds 0–14, and each Add below extends it in kind order.
            List<KindSettings> settings = new List<KindSettings>(baseSettings);
            // Kinds 15, 17 and 18 are exact copies of row 3 apart from the kind.
            settings.Add(CopySettings(kinds[15], baseSettings[3]));
            // Row 9 already uses Mode4, so only the weapon changes: the result is 0.6, 0.61,
            // Mode4, 1.5, 0.5, Part0, 30 with Choice0 in place of Choice1.
            settings.Add(CopySettings(kinds[16], baseSettings[9], CompletionMode.Mode4, WeaponSlot.Choice0));
            settings.Add(CopySettings(kinds[17], baseSettings[3]));
            settings.Add(CopySettings(kinds[18], baseSettings[3]));
            // Kinds 19–22 take row 5's values (0.75, 0.33, 1.1, 3.0, Part1, 30) and replace its
            // Mode1 outcome with Mode3 or Mode2; the Choice0 override matches row 5's existing
            // weapon.
            settings.Add(CopySettings(kinds[19], baseSettings[5], CompletionMode.Mode3, WeaponSlot.Choice0));
            settings.Add(CopySettings(kinds[20], baseSettings[5], CompletionMode.Mode3, WeaponSlot.Choice0));
            settings.Add(CopySettings(kinds[21], baseSettings[5], CompletionMode.Mode2, WeaponSlot.Choice0));
            settings.Add(CopySettings(kinds[22], baseSettings[5], CompletionMode.Mode2, WeaponSlot.Choice0));
            // These rows are written out in full rather than copied. They match rows 6 and 7 in
            // turn except for the weapon choice: kinds 23–26 use Choice4 and kinds 27–30 use
            // Choice5.
            settings.Add(CreateSettings(kinds[23], 1.0f,  0.33f, CompletionMode.Mode3, 1.5f, 0.5f, BodyPartKind.Part1, 30f, WeaponSlot.Choice4));
            settings.Add(CreateSettings(kinds[24], 0.8f,  0.39f, CompletionMode.Mode3, 1.5f, 0.5f, BodyPartKind.Part1, 30f, WeaponSlot.Choice4));
            settings.Add(CreateSettings(kinds[25], 1.0f,  0.33f, CompletionMode.Mode3, 1.5f, 0.5f, BodyPartKind.Part1, 30f, WeaponSlot.Choice4));
            settings.Add(CreateSettings(kinds[26], 0.8f,  0.39f, CompletionMode.Mode3, 1.5f, 0.5f, BodyPartKind.Part1, 30f, WeaponSlot.Choice4));
            settings.Add(CreateSettings(kinds[27], 1.0f,  0.33f, CompletionMode.Mode3, 1.5f, 0.5f, BodyPartKind.Part1, 30f, WeaponSlot.Choice5));
            settings.Add(CreateSettings(kinds[28], 0.8f,  0.39f, CompletionMode.Mode3, 1.5f, 0.5f, BodyPartKind.Part1, 30f, WeaponSlot.Choice5));
            settings.Add(CreateSettings(kinds[29], 1.0f,  0.33f, CompletionMode.Mode3, 1.5f, 0.5f, BodyPartKind.Part1, 30f, WeaponSlot.Choice5));
            settings.Add(CreateSettings(kinds[30], 0.8f,  0.39f, CompletionMode.Mode3, 1.5f, 0.5f, BodyPartKind.Part1, 30f, WeaponSlot.Choice5));
            return settings.ToArray();
        }

        /// <summary>
        /// Only forwards its arguments to the CatalogEntry constructor.
        /// </summary>
        private static CatalogEntry CreateEntry(string title, string subtitle, string message, bool isRepeatable, ProfileKind category)
        {
            return new CatalogEntry(title, subtitle, message, isRepeatable, category);
        }

        private static KindSettings CreateSettings(InteractionKind kind, float baseOffset, float minProgress, CompletionMode outcome, float actionDelay, float forceScale, BodyPartKind bodyPart, float killDelay, WeaponSlot weaponChoice)
        {
            // The third and fourth constructor values, which CopySettings fills from LeftHeading
            // and RightHeading, are 0 here; every copy comes from a row made by this method, so
            // copies carry 0 as well.
            return new KindSettings(kind, baseOffset, 0f, 0f, minProgress, outcome, actionDelay, forceScale, bodyPart, killDelay, weaponChoice);
        }

        private static KindSettings CopySettings(InteractionKind kind, KindSettings source, CompletionMode? outcome = null, WeaponSlot? weaponChoice = null)
        {
            // A null override keeps the source's value; every other field comes from the source,
            // and only the kind is replaced outright.
            return new KindSettings(kind, source.BaseOffset, source.LeftHeading, source.RightHeading, source.MinProgress, outcome ?? source.Outcome, source.ActionDelay, source.ForceScale, source.BodyPart, source.KillDelay, weaponChoice ?? source.WeaponChoice);
        }
    }
}
