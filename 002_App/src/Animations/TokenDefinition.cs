using System;
using System.Collections.Generic;

namespace Animations
{
    /// <summary>Shared cooldown groups of the token catalogue's variants.</summary>
    internal enum CooldownKind
    {
        A,

        B,

        b,

        C,

        c,

        D
    }

    /// <summary>
    /// One entry of the token catalogue: a category, a name, an optional description in two
    /// languages and its variants.
    /// </summary>
    internal sealed class TokenDefinition
    {
        /// <summary>The category the entry is listed under.</summary>
        public string Category;

        /// <summary>The entry's name.</summary>
        public string Name;

        public string DescriptionEn = string.Empty;

        public string DescriptionFr = string.Empty;

        /// <summary>The variants, in the order they were defined.</summary>
        public readonly List<TokenConditional> Variants = new List<TokenConditional>();
    }

    /// <summary>
    /// One runnable variant of a catalogue entry: the rule it runs, how the script runs it (slot
    /// and layer) and its settings.
    /// </summary>
    internal sealed class TokenConditional
    {
        /// <summary>Used when the variant sets no timeout; the same length as the timed scene.</summary>
        public const int DefaultTimeoutMs = 60000;

        /// <summary>The variant's name.</summary>
        public string Name;

        /// <summary>The rule it runs; variants on SlotKind.B may leave it blank.</summary>
        public string Rule;

        /// <summary>The spawn command; variants on LayerKind.B need it.</summary>
        public string SpawnCommand;

        /// <summary>How the script runs the rule.</summary>
        public SlotKind Slot = SlotKind.Alpha;

        /// <summary>What the scene adds around the pair.</summary>
        public LayerKind Layer = LayerKind.Off;

        public string Description = string.Empty;

        public int TimeoutMs = DefaultTimeoutMs;

        /// <summary>Parameters as key, value, key, value...; a trailing key gets an empty value.</summary>
        public string[] Parameters = Array.Empty<string>();

        public string[] Flags = Array.Empty<string>();

        public CooldownKind? Cooldown;

        public int CooldownMs;

        /// <summary>A fresh dictionary of the parameters; a repeated key keeps its last value.</summary>
        public Dictionary<string, string> BuildParameters()
        {
            var result = new Dictionary<string, string>();
            for (int index = 0; index < Parameters.Length; index += 2)
            {
                string key = Parameters[index] ?? string.Empty;
                result[key] = index + 1 < Parameters.Length ? Parameters[index + 1] ?? string.Empty : string.Empty;
            }
            return result;
        }
    }

    /// <summary>
    /// Fluent builder of one catalogue entry: variants are added in order, and each setting call
    /// applies to the variant added last; the final Build() returns the entry.
    /// </summary>
    internal sealed class TokenDefinitionBuilder
    {
        private readonly TokenDefinition definition;

        private TokenDefinitionBuilder(string category, string name)
        {
            definition = new TokenDefinition { Category = category ?? string.Empty, Name = name ?? string.Empty };
        }

        /// <summary>Starts an entry.</summary>
        public static TokenDefinitionBuilder Start(string category, string name)
        {
            return new TokenDefinitionBuilder(category, name);
        }

        /// <summary>Sets the entry's description in English and French.</summary>
        public TokenDefinitionBuilder WithDescription(string english, string french)
        {
            definition.DescriptionEn = english ?? string.Empty;
            definition.DescriptionFr = french ?? string.Empty;
            return this;
        }

        /// <summary>Adds a variant whose name is also the rule it runs.</summary>
        public TokenDefinitionBuilder AddVariant(string rule, string[] parameters)
        {
            return AddVariant(rule, rule, parameters);
        }

        /// <summary>Adds a variant with its own name.</summary>
        public TokenDefinitionBuilder AddVariant(string name, string rule, string[] parameters)
        {
            definition.Variants.Add(new TokenConditional { Name = name ?? string.Empty, Rule = rule ?? string.Empty, Parameters = parameters ?? Array.Empty<string>() });
            return this;
        }

        /// <summary>Adds a variant with a description, run through the given slot.</summary>
        public TokenDefinitionBuilder AddVariant(string name, string rule, string description, SlotKind slot)
        {
            definition.Variants.Add(new TokenConditional { Name = name ?? string.Empty, Rule = rule ?? string.Empty, Description = description ?? string.Empty, Slot = slot });
            return this;
        }

        /// <summary>Sets the last variant's timeout.</summary>
        public TokenDefinitionBuilder WithTimeout(int timeoutMs)
        {
            Last().TimeoutMs = timeoutMs;
            return this;
        }

        /// <summary>Sets the last variant's spawn command.</summary>
        public TokenDefinitionBuilder WithSpawnCommand(string spawnCommand)
        {
            Last().SpawnCommand = spawnCommand;
            return this;
        }

        /// <summary>Sets the last variant's cooldown group and length.</summary>
        public TokenDefinitionBuilder WithCooldown(CooldownKind kind, int cooldownMs)
        {
            TokenConditional variant = Last();
            variant.Cooldown = kind;
            variant.CooldownMs = cooldownMs;
            return this;
        }

        /// <summary>Sets the last variant's layer.</summary>
        public TokenDefinitionBuilder WithLayer(LayerKind layer)
        {
            Last().Layer = layer;
            return this;
        }

        /// <summary>Sets the last variant's slot.</summary>
        public TokenDefinitionBuilder WithSlot(SlotKind slot)
        {
            Last().Slot = slot;
            return this;
        }

        /// <summary>Sets the last variant's flags.</summary>
        public TokenDefinitionBuilder WithFlags(string[] flags)
        {
            Last().Flags = flags ?? Array.Empty<string>();
            return this;
        }

        /// <summary>Returns the finished entry.</summary>
        public TokenDefinition Build()
        {
            return definition;
        }

        private TokenConditional Last()
        {
            if (definition.Variants.Count == 0)
            {
                throw new InvalidOperationException("A variant setting came before the first variant of " + definition.Name + ".");
            }
            return definition.Variants[definition.Variants.Count - 1];
        }
    }
}
