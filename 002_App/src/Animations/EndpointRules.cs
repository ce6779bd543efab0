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
        private static TokenDefinitionBuilder Define(string category, string name) => TokenDefinitionBuilder.Start(category, name);

        /// <summary>
        /// Built once when the class is first used, in the order written; the order of entries here
        /// is the order Operations yields and the order Validate reports problems in. Each entry
        /// starts from Define, adds variants and their settings through chained calls, and ends
        /// with the final Build() that produces the TokenDefinition.
        /// </summary>
        public static readonly TokenDefinition[] Definitions = new TokenDefinition[]
        {
            Define(StringTable.Zp(), StringTable.aDP()).AddVariant(StringTable.aDp(), new string[] { StringTable.Jz(), StringTable.ic(), StringTable.aDQ(), StringTable.aDq() }).Build(),

            Define(StringTable.Zp(), StringTable.aDR()).AddVariant(StringTable.aDr(), new string[] { StringTable.Jz(), StringTable.ic() }).Build(),

            Define(StringTable.Zp(), StringTable.aDS()).AddVariant(StringTable.aDs(), StringTable.KV(), new string[] { StringTable.Jz(), StringTable.ic(), StringTable.we(), StringTable.aDT() }).AddVariant(StringTable.aDt(), StringTable.KV(), new string[] { StringTable.Jz(), StringTable.ic(), StringTable.we(), StringTable.aDU() }).Build(),

            Define(StringTable.Zp(), StringTable.aDu()).AddVariant(StringTable.Kv(), new string[] { }).Build(),

            Define(StringTable.Zp(), StringTable.aDV()).AddVariant(StringTable.aDv(), new string[] { }).Build(),

            Define(StringTable.Zp(), StringTable.aDW()).AddVariant(StringTable.aDw(), new string[] { StringTable.aDX(), StringTable.aDx() }).Build(),

            Define(StringTable.Zp(), StringTable.aDY()).AddVariant(StringTable.aDy(), new string[] { StringTable.Jz(), StringTable.ic() }).Build(),

            Define(StringTable.ZO(), StringTable.aDZ()).AddVariant(StringTable.Kw(), new string[] { StringTable.Jz(), StringTable.ic() }).Build(),

            Define(StringTable.ZO(), StringTable.aDz()).AddVariant(StringTable.adA(), new string[] { StringTable.Jz(), StringTable.ic() }).Build(),

            Define(StringTable.ZO(), StringTable.ada()).AddVariant(StringTable.adB(), new string[] { StringTable.Jz(), StringTable.ic() }).Build(),

            Define(StringTable.ZO(), StringTable.adb()).AddVariant(StringTable.adC(), new string[] { StringTable.Jz(), StringTable.ic() }).Build(),
            Define(StringTable.ZO(), StringTable.adc()).AddVariant(StringTable.adD(), new string[] { StringTable.Jz(), StringTable.ic() }).Build(),
            Define(StringTable.ZO(), StringTable.@add()).AddVariant(StringTable.adE(), new string[] { StringTable.Jz(), StringTable.ic() }).Build(),
            Define(StringTable.ZO(), StringTable.Xa()).AddVariant(StringTable.ade(), new string[] { StringTable.Jz(), StringTable.ic() }).Build(),
            Define(StringTable.ZO(), StringTable.adF()).AddVariant(StringTable.adf(), new string[] { StringTable.Jz(), StringTable.ic() }).Build(),

            Define(StringTable.ZO(), StringTable.adG()).WithDescription(StringTable.adg(), StringTable.adH()).AddVariant(StringTable.Jy(), new string[] { StringTable.Jz(), StringTable.ic() }).WithSpawnCommand(StringTable.Jy()).Build(),

            Define(StringTable.ZO(), StringTable.adh()).AddVariant(StringTable.adI(), new string[] { StringTable.Jz(), StringTable.ic() }).Build(),
            Define(StringTable.ZO(), StringTable.adi()).AddVariant(StringTable.adJ(), new string[] { }).Build(),
            Define(StringTable.ZO(), StringTable.adj()).AddVariant(StringTable.adK(), new string[] { StringTable.Jz(), StringTable.ic() }).WithSpawnCommand(StringTable.adK()).Build(),
            Define(StringTable.ZO(), StringTable.adk()).AddVariant(StringTable.adL(), new string[] { StringTable.Jz(), StringTable.ic() }).WithSpawnCommand(StringTable.adL()).Build(),
            Define(StringTable.ZO(), StringTable.adl()).AddVariant(StringTable.adM(), new string[] { StringTable.Jz(), StringTable.ic() }).WithSpawnCommand(StringTable.adM()).Build(),
            Define(StringTable.ZO(), StringTable.adm()).AddVariant(StringTable.adN(), new string[] { StringTable.Jz(), StringTable.ic() }).Build(),
            Define(StringTable.ZO(), StringTable.adn()).AddVariant(StringTable.adO(), new string[] { StringTable.ado(), StringTable.adP(), StringTable.adp(), StringTable.adQ(), StringTable.so(), StringTable.adq() }).Build(),
            Define(StringTable.ZO(), StringTable.adR()).AddVariant(StringTable.adr(), StringTable.adS(), new string[] { StringTable.Jz(), StringTable.ic() }).AddVariant(StringTable.Si(), StringTable.ads(), new string[] { StringTable.Jz(), StringTable.ic() }).Build(),
            Define(StringTable.ZO(), StringTable.adT()).AddVariant(StringTable.adt(), new string[] { StringTable.adU(), StringTable.qF(), StringTable.adu(), StringTable.adV() }).Build(),
            Define(StringTable.ZO(), StringTable.adv()).AddVariant(StringTable.adW(), new string[] { StringTable.Jz(), StringTable.ic() }).Build(),
            Define(StringTable.ZN(), StringTable.adw()).AddVariant(StringTable.kh(), new string[] { StringTable.Jz(), StringTable.ic() }).Build(),
            Define(StringTable.ZN(), StringTable.adX()).AddVariant(StringTable.adx(), new string[] { StringTable.Jz(), StringTable.ic(), StringTable.wy(), StringTable.adV() }).Build(),
            Define(StringTable.ZN(), StringTable.adY()).AddVariant(StringTable.ady(), new string[] { StringTable.Jz(), StringTable.ic() }).Build(),
            Define(StringTable.ZN(), StringTable.adZ()).AddVariant(StringTable.kg(), new string[] { StringTable.Jz(), StringTable.ic() }).Build(),
            Define(StringTable.ZN(), StringTable.adz()).AddVariant(StringTable.aEA(), new string[] { }).Build(),
            Define(StringTable.ZN(), StringTable.aEa()).AddVariant(StringTable.aEB(), new string[] { }).Build(),
            Define(StringTable.ZN(), StringTable.aEb()).AddVariant(StringTable.aEC(), new string[] { StringTable.Jz(), StringTable.ic() }).WithSpawnCommand(StringTable.aEC()).Build(),

            Define(StringTable.ZN(), StringTable.aEc()).WithDescription(StringTable.aED(), StringTable.aEd()).AddVariant(StringTable.JZ(), new string[] { StringTable.Jz(), StringTable.ic(), StringTable.wl(), StringTable.aDv() }).WithTimeout(300000).WithSpawnCommand(StringTable.aEE())
            .AddVariant(StringTable.aEe(), StringTable.aEF(), StringTable.aEf(), SlotKind.C)
            .AddVariant(StringTable.aEG(), StringTable.aEg(), StringTable.aEH(), SlotKind.C)
            .AddVariant(StringTable.aEh(), StringTable.aEI(), StringTable.aEi(), SlotKind.C).Build(),

            Define(StringTable.ZN(), StringTable.aEJ()).AddVariant(StringTable.kH(), new string[] { StringTable.Jz(), StringTable.ic(), StringTable.aEj(), StringTable.aEK() }).Build(),
            Define(StringTable.ZN(), StringTable.aEk()).AddVariant(StringTable.aEL(), new string[] { StringTable.Jz(), StringTable.ic(), StringTable.wt(), StringTable.aEl() }).Build(),
            Define(StringTable.ZN(), StringTable.aEM()).AddVariant(StringTable.aEm(), new string[] { StringTable.Jz(), StringTable.ic(), StringTable.aEN(), StringTable.aEn() }).Build(),

            Define(StringTable.TextSlot330(), StringTable.aEO()).WithDescription(StringTable.aEo(), StringTable.aEP()).AddVariant(StringTable.aEp(), StringTable.aEQ(), new string[] { StringTable.Jz(), StringTable.ic() }).AddVariant(StringTable.aEq(), StringTable.aEQ(), new string[] { StringTable.Jz(), StringTable.ic(), StringTable.aER(), StringTable.aEr(), StringTable.aES(), StringTable.aEs() }).WithCooldown(CooldownKind.b, 30000).AddVariant(StringTable.aET(), StringTable.aEQ(), new string[] { StringTable.Jz(), StringTable.ic(), StringTable.aER(), StringTable.aEr(), StringTable.aES(), StringTable.aEt() }).WithCooldown(CooldownKind.b, 30000).AddVariant(StringTable.aEU(), StringTable.aEQ(), new string[] { StringTable.Jz(), StringTable.ic(), StringTable.aER(), StringTable.aEu(), StringTable.aES(), StringTable.aEV() }).WithCooldown(CooldownKind.b, 30000).AddVariant(StringTable.aEv(), StringTable.aEQ(), new string[] { StringTable.Jz(), StringTable.ic(), StringTable.aER(), StringTable.aEu(), StringTable.aES(), StringTable.aEW() }).WithCooldown(CooldownKind.b, 30000).AddVariant(StringTable.aEw(), StringTable.aEQ(), new string[] { StringTable.Jz(), StringTable.ic(), StringTable.aER(), StringTable.aEu(), StringTable.aES(), StringTable.aEX() }).WithCooldown(CooldownKind.b, 30000).AddVariant(StringTable.aEx(), StringTable.aEQ(), new string[] { StringTable.Jz(), StringTable.ic(), StringTable.aER(), StringTable.aEu(), StringTable.aES(), StringTable.aEY() }).WithCooldown(CooldownKind.b, 30000).Build(),
            Define(StringTable.TextSlot330(), StringTable.aEy()).AddVariant(StringTable.aEZ(), new string[] { StringTable.Jz(), StringTable.ic() }).WithLayer(LayerKind.a).Build(),
            Define(StringTable.TextSlot330(), StringTable.aEz()).AddVariant(StringTable.aeA(), new string[] { StringTable.Jz(), StringTable.ic() }).Build(),
            Define(StringTable.TextSlot330(), StringTable.aea()).AddVariant(StringTable.Ir(), new string[] { StringTable.Jz(), StringTable.ic(), StringTable.ado(), StringTable.qD(), StringTable.adp(), StringTable.aeB(), StringTable.aeb(), StringTable.qd() }).WithCooldown(CooldownKind.A, 15000).WithSpawnCommand(StringTable.Ir()).Build(),
            Define(StringTable.TextSlot330(), StringTable.aeC()).AddVariant(StringTable.UE(), new string[] { }).WithSpawnCommand(StringTable.UE()).Build(),
            Define(StringTable.TextSlot330(), StringTable.aec()).AddVariant(StringTable.aeD(), StringTable.aed(), new string[] { StringTable.Jz(), StringTable.ic() }).WithSpawnCommand(StringTable.aed()).WithFlags(new string[] { StringTable.aeE() }).AddVariant(StringTable.aee(), StringTable.aed(), new string[] { StringTable.Jz(), StringTable.ic(), StringTable.we(), StringTable.aeF() }).WithSpawnCommand(StringTable.aed()).WithFlags(new string[] { StringTable.aeE() }).Build(),
            Define(StringTable.TextSlot330(), StringTable.aef()).AddVariant(StringTable.aeG(), new string[] { StringTable.Jz(), StringTable.ic() }).WithLayer(LayerKind.a).Build(),
            Define(StringTable.TextSlot330(), StringTable.aeg()).AddVariant(StringTable.aeH(), StringTable.aeh(), new string[] { StringTable.Jz(), StringTable.ic() }).WithSpawnCommand(StringTable.aeh()).AddVariant(StringTable.aeI(), StringTable.aei(), new string[] { StringTable.Jz(), StringTable.ic() }).WithSpawnCommand(StringTable.aei()).AddVariant(StringTable.aeJ(), StringTable.aej(), new string[] { }).WithSlot(SlotKind.B).WithSpawnCommand(StringTable.UF()).Build(),
            Define(StringTable.TextSlot330(), StringTable.aeK()).AddVariant(StringTable.aek(), new string[] { StringTable.Jz(), StringTable.ic() }).WithCooldown(CooldownKind.A, 45000).Build(),
            Define(StringTable.TextSlot330(), StringTable.aeL()).AddVariant(StringTable.ael(), new string[] { StringTable.Jz(), StringTable.ic() }).Build(),
            Define(StringTable.TextSlot330(), StringTable.aeM()).AddVariant(StringTable.aem(), new string[] { StringTable.adU(), StringTable.aeN() }).Build(),
            Define(StringTable.TextSlot330(), StringTable.aen()).AddVariant(StringTable.aeO(), new string[] { }).Build(),
            Define(StringTable.TextSlot330(), StringTable.aeo()).AddVariant(StringTable.aeP(), new string[] { }).WithSpawnCommand(StringTable.aep()).Build(),
            Define(StringTable.TextSlot330(), StringTable.aeQ()).AddVariant(StringTable.aeq(), new string[] { }).Build(),
            Define(StringTable.TextSlot330(), StringTable.aeR()).AddVariant(StringTable.aer(), new string[] { StringTable.Jz(), StringTable.ic() }).Build(),
            Define(StringTable.TextSlot330(), StringTable.aeS()).AddVariant(StringTable.aes(), new string[] { StringTable.Jz(), StringTable.ic() }).Build(),
            Define(StringTable.TextSlot330(), StringTable.aeT()).AddVariant(StringTable.aet(), new string[] { StringTable.Jz(), StringTable.ic() }).WithSpawnCommand(StringTable.aet()).Build(),
            Define(StringTable.TextSlot330(), StringTable.aeU()).AddVariant(StringTable.aeu(), new string[] { }).WithLayer(LayerKind.a).Build(),
            Define(StringTable.TextSlot330(), StringTable.aeV()).AddVariant(StringTable.aev(), new string[] { StringTable.Jz(), StringTable.ic() }).Build(),
            Define(StringTable.TextSlot330(), StringTable.aeW()).AddVariant(StringTable.aew(), new string[] { }).WithSpawnCommand(StringTable.aeX()).Build(),
            Define(StringTable.TextSlot330(), StringTable.aex()).AddVariant(StringTable.aeY(), new string[] { }).Build(),
            Define(StringTable.TextSlot330(), StringTable.aey()).AddVariant(StringTable.aeZ(), new string[] { }).Build(),
            Define(StringTable.TextSlot330(), StringTable.aez()).AddVariant(StringTable.aFA(), new string[] { }).Build(),
            Define(StringTable.TextSlot330(), StringTable.aFa()).AddVariant(StringTable.aFB(), new string[] { }).Build(),
            Define(StringTable.TextSlot330(), StringTable.aFb()).AddVariant(StringTable.aFC(), new string[] { StringTable.Jz(), StringTable.ic() }).WithCooldown(CooldownKind.D, 30000).WithSpawnCommand(StringTable.aFc()).Build(),
            Define(StringTable.TextSlot330(), StringTable.aFD()).AddVariant(StringTable.aFd(), new string[] { }).WithLayer(LayerKind.a).Build(),
            Define(StringTable.TextSlot330(), StringTable.aFE()).AddVariant(StringTable.aFe(), new string[] { }).WithLayer(LayerKind.a).Build(),
            Define(StringTable.TextSlot330(), StringTable.aFF()).AddVariant(StringTable.aFf(), new string[] { StringTable.Jz(), StringTable.ic() }).Build(),
            Define(StringTable.TextSlot330(), StringTable.aFG()).AddVariant(StringTable.aFg(), new string[] { }).Build(),
            Define(StringTable.TextSlot330(), StringTable.aFH()).WithDescription(StringTable.aFh(), StringTable.aFI()).AddVariant(StringTable.aFi(), StringTable.aFJ(), new string[] { StringTable.Jz(), StringTable.ic() }).WithCooldown(CooldownKind.C, 60000).WithSpawnCommand(StringTable.aFJ()).AddVariant(StringTable.aFj(), StringTable.ja(), new string[] { StringTable.Jz(), StringTable.ic() }).WithCooldown(CooldownKind.c, 60000).WithSpawnCommand(StringTable.aFJ()).AddVariant(StringTable.aFK(), StringTable.iD(), new string[] { StringTable.Jz(), StringTable.ic() }).WithCooldown(CooldownKind.C, 30000).WithSpawnCommand(StringTable.iD()).AddVariant(StringTable.aFk(), StringTable.aFL(), new string[] { StringTable.Jz(), StringTable.ic() }).WithCooldown(CooldownKind.C, 30000).WithSpawnCommand(StringTable.iD()).AddVariant(StringTable.aFl(), StringTable.iD(), new string[] { }).WithSlot(SlotKind.c).WithSpawnCommand(StringTable.iD()).Build(),
            Define(StringTable.Zq(), StringTable.aFM()).AddVariant(StringTable.aFm(), new string[] { }).Build(),
            Define(StringTable.Zq(), StringTable.aFN()).AddVariant(StringTable.aFn(), new string[] { StringTable.Jz(), StringTable.ic() }).WithTimeout(14000).Build(),
            Define(StringTable.ZR(), StringTable.aFO()).AddVariant(StringTable.aFo(), new string[] { StringTable.Jz(), StringTable.ic() }).Build(),
            Define(StringTable.ZR(), StringTable.aFP()).AddVariant(StringTable.aFp(), new string[] { StringTable.Jz(), StringTable.ic() }).Build(),
            Define(StringTable.ZR(), StringTable.aFQ()).AddVariant(StringTable.aFq(), new string[] { StringTable.Jz(), StringTable.ic() }).Build(),
            Define(StringTable.ZR(), StringTable.aFR()).AddVariant(StringTable.aFr(), new string[] { StringTable.Jz(), StringTable.ic() }).WithTimeout(45000).WithSpawnCommand(StringTable.aFr()).Build(),
            Define(StringTable.ZS(), StringTable.aFS()).AddVariant(StringTable.Ku(), new string[] { }).Build(),
            Define(StringTable.ZS(), StringTable.aFs()).AddVariant(StringTable.aFT(), new string[] { StringTable.Jz(), StringTable.ic() }).Build(),
            Define(StringTable.ZS(), StringTable.aFt()).WithDescription(StringTable.aFU(), StringTable.aFu()).AddVariant(StringTable.Ue(), new string[] { StringTable.Jz(), StringTable.ic() }).WithCooldown(CooldownKind.B, 45000).WithLayer(LayerKind.b).WithSpawnCommand(StringTable.Ue()).Build(),
            Define(StringTable.ZS(), StringTable.aFV()).WithDescription(StringTable.aFv(), StringTable.aFW()).AddVariant(StringTable.aFw(), StringTable.aFX(), new string[] { }).WithTimeout(30000).WithSpawnCommand(StringTable.aFx()).WithLayer(LayerKind.a).AddVariant(StringTable.aFY(), StringTable.aFy(), new string[] { }).WithTimeout(30000).WithSpawnCommand(StringTable.aFx()).WithLayer(LayerKind.a).Build(),
            Define(StringTable.Zo(), StringTable.aFZ()).AddVariant(StringTable.aFz(), new string[] { StringTable.Jz(), StringTable.ic() }).WithLayer(LayerKind.a).Build(),
            Define(StringTable.Zo(), StringTable.afA()).AddVariant(StringTable.afa(), StringTable.afB(), new string[] { }).WithLayer(LayerKind.a).AddVariant(StringTable.afb(), StringTable.afC(), new string[] { }).WithLayer(LayerKind.a).Build(),
            Define(StringTable.Zo(), StringTable.afc()).AddVariant(StringTable.afD(), new string[] { StringTable.Jz(), StringTable.ic() }).WithLayer(LayerKind.a).Build(),
            Define(StringTable.Zo(), StringTable.afd()).AddVariant(StringTable.afE(), new string[] { StringTable.Jz(), StringTable.ic() }).WithLayer(LayerKind.a).Build(),
            Define(StringTable.Zo(), StringTable.afe()).AddVariant(StringTable.afF(), new string[] { StringTable.Jz(), StringTable.ic() }).WithLayer(LayerKind.a).Build(),
            Define(StringTable.Zo(), StringTable.aff()).AddVariant(StringTable.afG(), new string[] { }).WithLayer(LayerKind.a).Build(),
            Define(StringTable.Zo(), StringTable.afg()).AddVariant(StringTable.afH(), new string[] { StringTable.Jz(), StringTable.ic() }).WithLayer(LayerKind.a).Build(),
            Define(StringTable.Zo(), StringTable.afh()).AddVariant(StringTable.afI(), new string[] { }).WithLayer(LayerKind.a).Build(),
            Define(StringTable.Zo(), StringTable.rd()).AddVariant(StringTable.afi(), new string[] { StringTable.Jz(), StringTable.ic() }).Build(),
            Define(StringTable.Zo(), StringTable.afJ()).AddVariant(StringTable.afj(), new string[] { StringTable.Jz(), StringTable.ic() }).Build(),
            Define(StringTable.Zo(), StringTable.afK()).AddVariant(StringTable.afk(), new string[] { StringTable.Jz(), StringTable.ic() }).Build(),
            Define(StringTable.Zo(), StringTable.TL()).AddVariant(StringTable.afL(), new string[] { StringTable.Jz(), StringTable.ic(), StringTable.wt(), StringTable.afl() }).Build(),
            Define(StringTable.Zo(), StringTable.afM()).AddVariant(StringTable.afm(), new string[] { StringTable.Jz(), StringTable.ic() }).Build(),
            Define(StringTable.Zo(), StringTable.afN()).AddVariant(StringTable.afn(), new string[] { StringTable.Jz(), StringTable.ic(), StringTable.afO(), StringTable.dg() }).Build(),
            Define(StringTable.Zo(), StringTable.afo()).AddVariant(StringTable.afP(), new string[] { StringTable.Jz(), StringTable.ic() }).Build(),
            Define(StringTable.Zo(), StringTable.afp()).AddVariant(StringTable.afQ(), new string[] { }).Build()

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
