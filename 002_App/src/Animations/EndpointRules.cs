using System;
using System.Linq;
using System.Collections.Generic;
using InteractV.Configuration;
using InteractV.Helpers;
using Localization;

namespace Animations {
    /// <summary>
    /// Holds the fixed token catalogue and the pass that logs entries with a blank name, a
    /// duplicate category and name, no variants, or a variant lacking required text.
    /// </summary>
    internal static class EndpointRules
    {
        /// <summary>
        /// Shorthand so each entry below reads as category then name; the builder is created fresh
        /// for every definition.
        /// </summary>
        private static TokenDefinitionBuilder Define(string category, string name) => TokenDefinitionBuilder.A(category, name);

        /// <summary>
        /// Built once when the class is first used, in the order written; the order of entries here
        /// is the order Operations yields and the order Validate reports problems in. Each entry
        /// starts from Define, adds variants and their settings through chained calls, and ends
        /// with the final A() that produces the TokenDefinition.
        /// </summary>
        public static readonly TokenDefinition[] Definitions = new TokenDefinition[]
        {
            Define(StringTable.Zp(), StringTable.aDP()).A(StringTable.aDp(), new string[] { StringTable.Jz(), StringTable.ic(), StringTable.aDQ(), StringTable.aDq() }).A(),

            Define(StringTable.Zp(), StringTable.aDR()).A(StringTable.aDr(), new string[] { StringTable.Jz(), StringTable.ic() }).A(),

            Define(StringTable.Zp(), StringTable.aDS()).A(StringTable.aDs(), StringTable.KV(), new string[] { StringTable.Jz(), StringTable.ic(), StringTable.we(), StringTable.aDT() }).A(StringTable.aDt(), StringTable.KV(), new string[] { StringTable.Jz(), StringTable.ic(), StringTable.we(), StringTable.aDU() }).A(),

            Define(StringTable.Zp(), StringTable.aDu()).A(StringTable.Kv(), new string[] { }).A(),

            Define(StringTable.Zp(), StringTable.aDV()).A(StringTable.aDv(), new string[] { }).A(),

            Define(StringTable.Zp(), StringTable.aDW()).A(StringTable.aDw(), new string[] { StringTable.aDX(), StringTable.aDx() }).A(),

            Define(StringTable.Zp(), StringTable.aDY()).A(StringTable.aDy(), new string[] { StringTable.Jz(), StringTable.ic() }).A(),

            Define(StringTable.ZO(), StringTable.aDZ()).A(StringTable.Kw(), new string[] { StringTable.Jz(), StringTable.ic() }).A(),

            Define(StringTable.ZO(), StringTable.aDz()).A(StringTable.adA(), new string[] { StringTable.Jz(), StringTable.ic() }).A(),

            Define(StringTable.ZO(), StringTable.ada()).A(StringTable.adB(), new string[] { StringTable.Jz(), StringTable.ic() }).A(),

            Define(StringTable.ZO(), StringTable.adb()).A(StringTable.adC(), new string[] { StringTable.Jz(), StringTable.ic() }).A(),
            Define(StringTable.ZO(), StringTable.adc()).A(StringTable.adD(), new string[] { StringTable.Jz(), StringTable.ic() }).A(),
            Define(StringTable.ZO(), StringTable.@add()).A(StringTable.adE(), new string[] { StringTable.Jz(), StringTable.ic() }).A(),
            Define(StringTable.ZO(), StringTable.Xa()).A(StringTable.ade(), new string[] { StringTable.Jz(), StringTable.ic() }).A(),
            Define(StringTable.ZO(), StringTable.adF()).A(StringTable.adf(), new string[] { StringTable.Jz(), StringTable.ic() }).A(),

            Define(StringTable.ZO(), StringTable.adG()).a(StringTable.adg(), StringTable.adH()).A(StringTable.Jy(), new string[] { StringTable.Jz(), StringTable.ic() }).A(StringTable.Jy()).A(),

            Define(StringTable.ZO(), StringTable.adh()).A(StringTable.adI(), new string[] { StringTable.Jz(), StringTable.ic() }).A(),
            Define(StringTable.ZO(), StringTable.adi()).A(StringTable.adJ(), new string[] { }).A(),
            Define(StringTable.ZO(), StringTable.adj()).A(StringTable.adK(), new string[] { StringTable.Jz(), StringTable.ic() }).A(StringTable.adK()).A(),
            Define(StringTable.ZO(), StringTable.adk()).A(StringTable.adL(), new string[] { StringTable.Jz(), StringTable.ic() }).A(StringTable.adL()).A(),
            Define(StringTable.ZO(), StringTable.adl()).A(StringTable.adM(), new string[] { StringTable.Jz(), StringTable.ic() }).A(StringTable.adM()).A(),
            Define(StringTable.ZO(), StringTable.adm()).A(StringTable.adN(), new string[] { StringTable.Jz(), StringTable.ic() }).A(),
            Define(StringTable.ZO(), StringTable.adn()).A(StringTable.adO(), new string[] { StringTable.ado(), StringTable.adP(), StringTable.adp(), StringTable.adQ(), StringTable.so(), StringTable.adq() }).A(),
            Define(StringTable.ZO(), StringTable.adR()).A(StringTable.adr(), StringTable.adS(), new string[] { StringTable.Jz(), StringTable.ic() }).A(StringTable.Si(), StringTable.ads(), new string[] { StringTable.Jz(), StringTable.ic() }).A(),
            Define(StringTable.ZO(), StringTable.adT()).A(StringTable.adt(), new string[] { StringTable.adU(), StringTable.qF(), StringTable.adu(), StringTable.adV() }).A(),
            Define(StringTable.ZO(), StringTable.adv()).A(StringTable.adW(), new string[] { StringTable.Jz(), StringTable.ic() }).A(),
            Define(StringTable.ZN(), StringTable.adw()).A(StringTable.kh(), new string[] { StringTable.Jz(), StringTable.ic() }).A(),
            Define(StringTable.ZN(), StringTable.adX()).A(StringTable.adx(), new string[] { StringTable.Jz(), StringTable.ic(), StringTable.wy(), StringTable.adV() }).A(),
            Define(StringTable.ZN(), StringTable.adY()).A(StringTable.ady(), new string[] { StringTable.Jz(), StringTable.ic() }).A(),
            Define(StringTable.ZN(), StringTable.adZ()).A(StringTable.kg(), new string[] { StringTable.Jz(), StringTable.ic() }).A(),
            Define(StringTable.ZN(), StringTable.adz()).A(StringTable.aEA(), new string[] { }).A(),
            Define(StringTable.ZN(), StringTable.aEa()).A(StringTable.aEB(), new string[] { }).A(),
            Define(StringTable.ZN(), StringTable.aEb()).A(StringTable.aEC(), new string[] { StringTable.Jz(), StringTable.ic() }).A(StringTable.aEC()).A(),

            Define(StringTable.ZN(), StringTable.aEc()).a(StringTable.aED(), StringTable.aEd()).A(StringTable.JZ(), new string[] { StringTable.Jz(), StringTable.ic(), StringTable.wl(), StringTable.aDv() }).A(300000).A(StringTable.aEE())
            .A(StringTable.aEe(), StringTable.aEF(), StringTable.aEf(), SlotKind.C)
            .A(StringTable.aEG(), StringTable.aEg(), StringTable.aEH(), SlotKind.C)
            .A(StringTable.aEh(), StringTable.aEI(), StringTable.aEi(), SlotKind.C).A(),

            Define(StringTable.ZN(), StringTable.aEJ()).A(StringTable.kH(), new string[] { StringTable.Jz(), StringTable.ic(), StringTable.aEj(), StringTable.aEK() }).A(),
            Define(StringTable.ZN(), StringTable.aEk()).A(StringTable.aEL(), new string[] { StringTable.Jz(), StringTable.ic(), StringTable.wt(), StringTable.aEl() }).A(),
            Define(StringTable.ZN(), StringTable.aEM()).A(StringTable.aEm(), new string[] { StringTable.Jz(), StringTable.ic(), StringTable.aEN(), StringTable.aEn() }).A(),

            Define(StringTable.TextSlot330(), StringTable.aEO()).a(StringTable.aEo(), StringTable.aEP()).A(StringTable.aEp(), StringTable.aEQ(), new string[] { StringTable.Jz(), StringTable.ic() }).A(StringTable.aEq(), StringTable.aEQ(), new string[] { StringTable.Jz(), StringTable.ic(), StringTable.aER(), StringTable.aEr(), StringTable.aES(), StringTable.aEs() }).A(CooldownKind.b, 30000).A(StringTable.aET(), StringTable.aEQ(), new string[] { StringTable.Jz(), StringTable.ic(), StringTable.aER(), StringTable.aEr(), StringTable.aES(), StringTable.aEt() }).A(CooldownKind.b, 30000).A(StringTable.aEU(), StringTable.aEQ(), new string[] { StringTable.Jz(), StringTable.ic(), StringTable.aER(), StringTable.aEu(), StringTable.aES(), StringTable.aEV() }).A(CooldownKind.b, 30000).A(StringTable.aEv(), StringTable.aEQ(), new string[] { StringTable.Jz(), StringTable.ic(), StringTable.aER(), StringTable.aEu(), StringTable.aES(), StringTable.aEW() }).A(CooldownKind.b, 30000).A(StringTable.aEw(), StringTable.aEQ(), new string[] { StringTable.Jz(), StringTable.ic(), StringTable.aER(), StringTable.aEu(), StringTable.aES(), StringTable.aEX() }).A(CooldownKind.b, 30000).A(StringTable.aEx(), StringTable.aEQ(), new string[] { StringTable.Jz(), StringTable.ic(), StringTable.aER(), StringTable.aEu(), StringTable.aES(), StringTable.aEY() }).A(CooldownKind.b, 30000).A(),
            Define(StringTable.TextSlot330(), StringTable.aEy()).A(StringTable.aEZ(), new string[] { StringTable.Jz(), StringTable.ic() }).A(LayerKind.a).A(),
            Define(StringTable.TextSlot330(), StringTable.aEz()).A(StringTable.aeA(), new string[] { StringTable.Jz(), StringTable.ic() }).A(),
            Define(StringTable.TextSlot330(), StringTable.aea()).A(StringTable.Ir(), new string[] { StringTable.Jz(), StringTable.ic(), StringTable.ado(), StringTable.qD(), StringTable.adp(), StringTable.aeB(), StringTable.aeb(), StringTable.qd() }).A(CooldownKind.A, 15000).A(StringTable.Ir()).A(),
            Define(StringTable.TextSlot330(), StringTable.aeC()).A(StringTable.UE(), new string[] { }).A(StringTable.UE()).A(),
            Define(StringTable.TextSlot330(), StringTable.aec()).A(StringTable.aeD(), StringTable.aed(), new string[] { StringTable.Jz(), StringTable.ic() }).A(StringTable.aed()).A(new string[] { StringTable.aeE() }).A(StringTable.aee(), StringTable.aed(), new string[] { StringTable.Jz(), StringTable.ic(), StringTable.we(), StringTable.aeF() }).A(StringTable.aed()).A(new string[] { StringTable.aeE() }).A(),
            Define(StringTable.TextSlot330(), StringTable.aef()).A(StringTable.aeG(), new string[] { StringTable.Jz(), StringTable.ic() }).A(LayerKind.a).A(),
            Define(StringTable.TextSlot330(), StringTable.aeg()).A(StringTable.aeH(), StringTable.aeh(), new string[] { StringTable.Jz(), StringTable.ic() }).A(StringTable.aeh()).A(StringTable.aeI(), StringTable.aei(), new string[] { StringTable.Jz(), StringTable.ic() }).A(StringTable.aei()).A(StringTable.aeJ(), StringTable.aej(), new string[] { }).A(SlotKind.B).A(StringTable.UF()).A(),
            Define(StringTable.TextSlot330(), StringTable.aeK()).A(StringTable.aek(), new string[] { StringTable.Jz(), StringTable.ic() }).A(CooldownKind.A, 45000).A(),
            Define(StringTable.TextSlot330(), StringTable.aeL()).A(StringTable.ael(), new string[] { StringTable.Jz(), StringTable.ic() }).A(),
            Define(StringTable.TextSlot330(), StringTable.aeM()).A(StringTable.aem(), new string[] { StringTable.adU(), StringTable.aeN() }).A(),
            Define(StringTable.TextSlot330(), StringTable.aen()).A(StringTable.aeO(), new string[] { }).A(),
            Define(StringTable.TextSlot330(), StringTable.aeo()).A(StringTable.aeP(), new string[] { }).A(StringTable.aep()).A(),
            Define(StringTable.TextSlot330(), StringTable.aeQ()).A(StringTable.aeq(), new string[] { }).A(),
            Define(StringTable.TextSlot330(), StringTable.aeR()).A(StringTable.aer(), new string[] { StringTable.Jz(), StringTable.ic() }).A(),
            Define(StringTable.TextSlot330(), StringTable.aeS()).A(StringTable.aes(), new string[] { StringTable.Jz(), StringTable.ic() }).A(),
            Define(StringTable.TextSlot330(), StringTable.aeT()).A(StringTable.aet(), new string[] { StringTable.Jz(), StringTable.ic() }).A(StringTable.aet()).A(),
            Define(StringTable.TextSlot330(), StringTable.aeU()).A(StringTable.aeu(), new string[] { }).A(LayerKind.a).A(),
            Define(StringTable.TextSlot330(), StringTable.aeV()).A(StringTable.aev(), new string[] { StringTable.Jz(), StringTable.ic() }).A(),
            Define(StringTable.TextSlot330(), StringTable.aeW()).A(StringTable.aew(), new string[] { }).A(StringTable.aeX()).A(),
            Define(StringTable.TextSlot330(), StringTable.aex()).A(StringTable.aeY(), new string[] { }).A(),
            Define(StringTable.TextSlot330(), StringTable.aey()).A(StringTable.aeZ(), new string[] { }).A(),
            Define(StringTable.TextSlot330(), StringTable.aez()).A(StringTable.aFA(), new string[] { }).A(),
            Define(StringTable.TextSlot330(), StringTable.aFa()).A(StringTable.aFB(), new string[] { }).A(),
            Define(StringTable.TextSlot330(), StringTable.aFb()).A(StringTable.aFC(), new string[] { StringTable.Jz(), StringTable.ic() }).A(CooldownKind.D, 30000).A(StringTable.aFc()).A(),
            Define(StringTable.TextSlot330(), StringTable.aFD()).A(StringTable.aFd(), new string[] { }).A(LayerKind.a).A(),
            Define(StringTable.TextSlot330(), StringTable.aFE()).A(StringTable.aFe(), new string[] { }).A(LayerKind.a).A(),
            Define(StringTable.TextSlot330(), StringTable.aFF()).A(StringTable.aFf(), new string[] { StringTable.Jz(), StringTable.ic() }).A(),
            Define(StringTable.TextSlot330(), StringTable.aFG()).A(StringTable.aFg(), new string[] { }).A(),
            Define(StringTable.TextSlot330(), StringTable.aFH()).a(StringTable.aFh(), StringTable.aFI()).A(StringTable.aFi(), StringTable.aFJ(), new string[] { StringTable.Jz(), StringTable.ic() }).A(CooldownKind.C, 60000).A(StringTable.aFJ()).A(StringTable.aFj(), StringTable.ja(), new string[] { StringTable.Jz(), StringTable.ic() }).A(CooldownKind.c, 60000).A(StringTable.aFJ()).A(StringTable.aFK(), StringTable.iD(), new string[] { StringTable.Jz(), StringTable.ic() }).A(CooldownKind.C, 30000).A(StringTable.iD()).A(StringTable.aFk(), StringTable.aFL(), new string[] { StringTable.Jz(), StringTable.ic() }).A(CooldownKind.C, 30000).A(StringTable.iD()).A(StringTable.aFl(), StringTable.iD(), new string[] { }).A(SlotKind.c).A(StringTable.iD()).A(),
            Define(StringTable.Zq(), StringTable.aFM()).A(StringTable.aFm(), new string[] { }).A(),
            Define(StringTable.Zq(), StringTable.aFN()).A(StringTable.aFn(), new string[] { StringTable.Jz(), StringTable.ic() }).A(14000).A(),
            Define(StringTable.ZR(), StringTable.aFO()).A(StringTable.aFo(), new string[] { StringTable.Jz(), StringTable.ic() }).A(),
            Define(StringTable.ZR(), StringTable.aFP()).A(StringTable.aFp(), new string[] { StringTable.Jz(), StringTable.ic() }).A(),
            Define(StringTable.ZR(), StringTable.aFQ()).A(StringTable.aFq(), new string[] { StringTable.Jz(), StringTable.ic() }).A(),
            Define(StringTable.ZR(), StringTable.aFR()).A(StringTable.aFr(), new string[] { StringTable.Jz(), StringTable.ic() }).A(45000).A(StringTable.aFr()).A(),
            Define(StringTable.ZS(), StringTable.aFS()).A(StringTable.Ku(), new string[] { }).A(),
            Define(StringTable.ZS(), StringTable.aFs()).A(StringTable.aFT(), new string[] { StringTable.Jz(), StringTable.ic() }).A(),
            Define(StringTable.ZS(), StringTable.aFt()).a(StringTable.aFU(), StringTable.aFu()).A(StringTable.Ue(), new string[] { StringTable.Jz(), StringTable.ic() }).A(CooldownKind.B, 45000).A(LayerKind.b).A(StringTable.Ue()).A(),
            Define(StringTable.ZS(), StringTable.aFV()).a(StringTable.aFv(), StringTable.aFW()).A(StringTable.aFw(), StringTable.aFX(), new string[] { }).A(30000).A(StringTable.aFx()).A(LayerKind.a).A(StringTable.aFY(), StringTable.aFy(), new string[] { }).A(30000).A(StringTable.aFx()).A(LayerKind.a).A(),
            Define(StringTable.Zo(), StringTable.aFZ()).A(StringTable.aFz(), new string[] { StringTable.Jz(), StringTable.ic() }).A(LayerKind.a).A(),
            Define(StringTable.Zo(), StringTable.afA()).A(StringTable.afa(), StringTable.afB(), new string[] { }).A(LayerKind.a).A(StringTable.afb(), StringTable.afC(), new string[] { }).A(LayerKind.a).A(),
            Define(StringTable.Zo(), StringTable.afc()).A(StringTable.afD(), new string[] { StringTable.Jz(), StringTable.ic() }).A(LayerKind.a).A(),
            Define(StringTable.Zo(), StringTable.afd()).A(StringTable.afE(), new string[] { StringTable.Jz(), StringTable.ic() }).A(LayerKind.a).A(),
            Define(StringTable.Zo(), StringTable.afe()).A(StringTable.afF(), new string[] { StringTable.Jz(), StringTable.ic() }).A(LayerKind.a).A(),
            Define(StringTable.Zo(), StringTable.aff()).A(StringTable.afG(), new string[] { }).A(LayerKind.a).A(),
            Define(StringTable.Zo(), StringTable.afg()).A(StringTable.afH(), new string[] { StringTable.Jz(), StringTable.ic() }).A(LayerKind.a).A(),
            Define(StringTable.Zo(), StringTable.afh()).A(StringTable.afI(), new string[] { }).A(LayerKind.a).A(),
            Define(StringTable.Zo(), StringTable.rd()).A(StringTable.afi(), new string[] { StringTable.Jz(), StringTable.ic() }).A(),
            Define(StringTable.Zo(), StringTable.afJ()).A(StringTable.afj(), new string[] { StringTable.Jz(), StringTable.ic() }).A(),
            Define(StringTable.Zo(), StringTable.afK()).A(StringTable.afk(), new string[] { StringTable.Jz(), StringTable.ic() }).A(),
            Define(StringTable.Zo(), StringTable.TL()).A(StringTable.afL(), new string[] { StringTable.Jz(), StringTable.ic(), StringTable.wt(), StringTable.afl() }).A(),
            Define(StringTable.Zo(), StringTable.afM()).A(StringTable.afm(), new string[] { StringTable.Jz(), StringTable.ic() }).A(),
            Define(StringTable.Zo(), StringTable.afN()).A(StringTable.afn(), new string[] { StringTable.Jz(), StringTable.ic(), StringTable.afO(), StringTable.dg() }).A(),
            Define(StringTable.Zo(), StringTable.afo()).A(StringTable.afP(), new string[] { StringTable.Jz(), StringTable.ic() }).A(),
            Define(StringTable.Zo(), StringTable.afp()).A(StringTable.afQ(), new string[] { }).A()

        };

        /// <summary>
        /// Flattens every variant of every definition in catalogue order; it is recomputed on each
        /// enumeration, and a definition with no variants contributes nothing.
        /// </summary>
        public static IEnumerable<TokenConditional> Operations => Definitions.SelectMany(definition => definition.Variants);

        /// <summary>
        /// Checks the catalogue and only logs what it finds through DebugUtils with the given
        /// config; it never removes or alters a definition, so a faulty entry stays in Definitions
        /// and in Operations.
        /// </summary>
        public static void Validate(Config config)
        {
            // Keys are compared with the ordinal, case-insensitive comparer, so the check does not
            // depend on the current culture.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var definition in Definitions)
            {
                // A definition with a blank name is logged and skipped whole: no key can be built
                // for it, so neither the duplicate check nor its variants are examined.
                if (string.IsNullOrWhiteSpace(definition.Name))
                {
                    DebugUtils.Log(config, StringTable.aDL());
                    continue;
                }

                // The key joins category and name with a separator so the same name under two
                // categories is not counted as a duplicate; the set ignores case, so names
                // differing only in case are.
                var key = definition.Category + StringTable.gH() + definition.Name;
                // A duplicate is logged but still checked further, so its variant problems are
                // reported too; only the first occurrence stays in the set.
                if (!seen.Add(key))
                {
                    DebugUtils.Log(config, StringTable.aDl() + key + StringTable.hy());
                }

                // With no variants there is nothing to check below, so the loop moves on after
                // logging; the key is already recorded for the duplicate check.
                if (definition.Variants.Count == 0)
                {
                    DebugUtils.Log(config, StringTable.aDM() + key + StringTable.aDm());
                    continue;
                }

                foreach (var conditional in definition.Variants)
                {
                    // Variants whose slot kind is SlotKind.B may leave this text blank; every
                    // other slot kind must have non-whitespace text or a line is logged naming the
                    // token key and the variant.
                    if (conditional.Slot != SlotKind.B && string.IsNullOrWhiteSpace(conditional.Rule))
                    {
                        DebugUtils.Log(config, StringTable.aDN() + key + StringTable.aDn() + conditional.Name + StringTable.aDO());
                    }

                    // Only variants on LayerKind.B need this value, and here an all-whitespace
                    // value passes because the test is IsNullOrEmpty rather than
                    // IsNullOrWhiteSpace.
                    if (conditional.Layer == LayerKind.B && string.IsNullOrEmpty(conditional.SpawnCommand))
                    {
                        DebugUtils.Log(config, StringTable.aDN() + key + StringTable.aDn() + conditional.Name + StringTable.aDo());
                    }
                }
            }
        }
    }
}
