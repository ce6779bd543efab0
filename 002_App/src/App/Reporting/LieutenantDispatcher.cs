using System;
using System.Collections.Generic;
using System.Linq;
using GTA;
using GTA.Native;
using InteractV.Configuration;
using InteractV.Enums;
using InteractV.Models;
using InteractV.Runtime;
using InteractV.Runtime.Economy;
using Support;

namespace App.Reporting
{
    /// <summary>
    /// Resolves which gang answers an event: by a responder source (a gang's RefName or a group
    /// type), by the gang holding the player's zone, or by an explicit gang id. It is built with
    /// the registry's group spawn routine for the responders it resolves.
    /// </summary>
    internal sealed class LieutenantDispatcher : App.MilitaryPatrols.IResponderResolver
    {
        /// <summary>The registry's group spawn, called with the resolved responder.</summary>
        internal delegate bool SpawnGroupHandler(EventDefinition definition, GangProfile gang, Ped target, int now, List<SpawnVehicleSpec> spawnSpecs, StrategySpec strategy, int committed, Interaction interaction, LieutenantPayer payer);

        private readonly Config config;
        private readonly Random random;
        private readonly TerritoryEngine territory;
        private readonly FactionEconomyService economy;
        private readonly SpawnGroupHandler spawnGroup;

        public LieutenantDispatcher(Config config, Random random, TerritoryEngine territory, FactionEconomyService economy, SpawnGroupHandler spawnGroup)
        {
            this.config = config;
            this.random = random ?? new Random();
            this.territory = territory;
            this.economy = economy;
            this.spawnGroup = spawnGroup;
        }

        /// <summary>
        /// The responder named by a source: a gang whose RefName matches, else a gang of that
        /// group type (the one holding the player's zone first, then one whose faction still has
        /// money, else any). An empty source means the gang holding the player's zone. The
        /// player's own gang never answers. With autofillReference the event's responder ref and
        /// type are tried last.
        /// </summary>
        public GangProfile ResolveResponder(EventDefinition definition, Ped player, string source, bool autofillReference)
        {
            if (config?.GangLoadouts == null)
            {
                return null;
            }

            GangId playerGang = PedQuery.GetPlayerGang(config);
            List<GangProfile> candidates = config.GangLoadouts.Values.Where(p => p != null && p.GangId != playerGang).ToList();
            GangId zoneOwner = GetZoneOwner(player);
            GangProfile found = null;
            if (!string.IsNullOrWhiteSpace(source))
            {
                found = candidates.FirstOrDefault(p => string.Equals(p.RefName, source, StringComparison.OrdinalIgnoreCase));
                if (found == null)
                {
                    List<GangProfile> ofType = candidates.Where(p => string.Equals(p.GroupType, source, StringComparison.OrdinalIgnoreCase)).ToList();
                    found = PickFrom(ofType, zoneOwner);
                }
            }
            else if (zoneOwner != GangId.None && zoneOwner != playerGang)
            {
                config.GangLoadouts.TryGetValue(zoneOwner, out found);
            }

            if (found == null && autofillReference && definition != null)
            {
                if (!string.IsNullOrWhiteSpace(definition.ResponderGroupRef))
                {
                    found = candidates.FirstOrDefault(p => string.Equals(p.RefName, definition.ResponderGroupRef, StringComparison.OrdinalIgnoreCase));
                }
                else if (!string.IsNullOrWhiteSpace(definition.ResponderGroupType))
                {
                    found = PickFrom(candidates.Where(p => string.Equals(p.GroupType, definition.ResponderGroupType, StringComparison.OrdinalIgnoreCase)).ToList(), zoneOwner);
                }
            }

            return found;
        }

        /// <summary>
        /// The loadout profile of the given gang; with autofillReference the event's fallback ref
        /// is tried when the gang has none.
        /// </summary>
        public GangProfile ResolveResponder(EventDefinition definition, GangId responderGang, bool autofillReference)
        {
            if (config?.GangLoadouts == null)
            {
                return null;
            }

            if (responderGang != GangId.None && config.GangLoadouts.TryGetValue(responderGang, out GangProfile profile) && profile != null)
            {
                return profile;
            }

            if (autofillReference && !string.IsNullOrWhiteSpace(definition?.FallbackGroupRef))
            {
                return config.GangLoadouts.Values.FirstOrDefault(p => p != null && string.Equals(p.RefName, definition.FallbackGroupRef, StringComparison.OrdinalIgnoreCase));
            }

            return null;
        }

        private GangProfile PickFrom(List<GangProfile> profiles, GangId zoneOwner)
        {
            if (profiles.Count == 0)
            {
                return null;
            }

            GangProfile owner = profiles.FirstOrDefault(p => p.GangId == zoneOwner);
            if (owner != null)
            {
                return owner;
            }

            // With the economy on, a faction that has run out of money does not send anyone.
            if (economy != null && economy.IsEnabled)
            {
                List<GangProfile> funded = profiles.Where(p => economy.GetFactionMoney(p.GangId.Ref) > 0).ToList();
                if (funded.Count > 0)
                {
                    profiles = funded;
                }
            }

            return profiles[random.Next(profiles.Count)];
        }

        private GangId GetZoneOwner(Ped player)
        {
            if (territory == null || player == null || !player.Exists())
            {
                return GangId.None;
            }

            string zone = Function.Call<string>(Hash.GET_NAME_OF_ZONE, player.Position.X, player.Position.Y, player.Position.Z);
            return territory.GetOwner(zone);
        }
    }
}
