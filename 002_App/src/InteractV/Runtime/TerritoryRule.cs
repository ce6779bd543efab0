/*
 * Adds a home-turf bonus to each side of a gang interaction. When side A's leader exists, the rule
 * reads the zone name at that leader's position at most once every 3 seconds and gets each gang's
 * bonus for that zone from GetTerritoryScore. It then flags which sides hold the zone and adds
 * each bonus to that side's territory score, capped at 100.
 */
using System;
using System.Collections.Generic;
using GTA;
using GTA.Native;
using InteractAI.Runtime;
using InteractV.Configuration;
using InteractV.Enums;
using InteractV.Helpers;
using InteractV.Models;

namespace InteractV.Runtime
{
    public class TerritoryRule : IContextRule
    {
        private readonly Config _config;
        private readonly TerritoryEngine _territoryEngine;
        /// <summary>
        /// Gate deadlines are keyed by interaction start time. A call made before the stored
        /// deadline returns without touching any scores.
        /// </summary>
        private readonly Dictionary<int, int> _lastTerritoryEvalTime = new Dictionary<int, int>();
        private const int TerritoryEvalInterval = 3000;
        public string Name => "Territory";

        public TerritoryRule(Config config, TerritoryEngine engine)
        {
            _config = config;
            _territoryEngine = engine;
        }

        public void Evaluate(Ped actor, Ped target, Interaction interaction)
        {
            if (interaction == null || _config == null) return;
            if (interaction.LeaderA == null || !interaction.LeaderA.Exists()) return;

            // Gate territory evaluation per individual interaction to avoid double-counting the bonus
            int iKey = interaction.InteractionStartTime;
            int lastEval;
            if (_lastTerritoryEvalTime.TryGetValue(iKey, out lastEval) && Game.GameTime < lastEval)
                return;

            // Update the gate timestamp
            _lastTerritoryEvalTime[iKey] = Game.GameTime + TerritoryEvalInterval;

            // Leader A's position alone decides the zone for both sides.
            var pos = interaction.LeaderA.Position;
            var zoneName = Function.Call<string>(Hash.GET_NAME_OF_ZONE, pos.X, pos.Y, pos.Z);
            if (string.IsNullOrEmpty(zoneName)) return;

            var zone = zoneName.ToUpper();

            float territoryA = GetTerritoryScore(interaction.GangA, zone);
            float territoryB = GetTerritoryScore(interaction.GangB, zone);

            // Flag which sides control the zone
            interaction.SetScore(ScoreKey.EventTerritoryControlledA, territoryA > 0 ? 1f : 0f);
            interaction.SetScore(ScoreKey.EventTerritoryControlledB, territoryB > 0 ? 1f : 0f);

            // The bonus adds up on every gated pass: with a bonus of 10 and a current score of 95,
            // the score becomes 100 and stays there on later passes.
            if (territoryA > 0)
            {
                float currentA = interaction.GetScore(ScoreKey.ScoreATerritory);
                interaction.SetScore(ScoreKey.ScoreATerritory, Math.Min(currentA + territoryA, 100f));
            }
            if (territoryB > 0)
            {
                float currentB = interaction.GetScore(ScoreKey.ScoreBTerritory);
                interaction.SetScore(ScoreKey.ScoreBTerritory, Math.Min(currentB + territoryB, 100f));
            }
        }

        /// <summary>
        /// The territory engine is checked first: the gang counts as at home when its owned spot
        /// count reaches HomeTurfMinSpots. Otherwise the zone is matched against the profile's
        /// Territories list, trimmed and case-insensitive. Both paths return the same
        /// HomeTurfSpotBonus, and None, Civil and unconfigured gangs get 0.
        /// </summary>
        private float GetTerritoryScore(GangId gang, string zone)
        {
            if (gang == GangId.None || gang == GangId.Civil) return 0;
            
            if (!_config.GangLoadouts.ContainsKey(gang)) return 0;
            
            var profile = _config.GangLoadouts[gang];
            if (profile == null) return 0;

            // 1. Check dynamic home turf from TerritoryEngine (PRIMARY)
            if (_territoryEngine != null && _territoryEngine.GetOwnedSpotCount(zone, gang) >= profile.HomeTurfMinSpots)
            {
                return profile.HomeTurfSpotBonus;
            }

            // 2. Fall back to explicit profile territory list
            if (profile.Territories != null && profile.Territories.Count > 0)
            {
                string zoneTrim = (zone ?? string.Empty).Trim();
                foreach (var t in profile.Territories)
                {
                    if (string.Equals((t ?? string.Empty).Trim(), zoneTrim, StringComparison.OrdinalIgnoreCase))
                        return profile.HomeTurfSpotBonus;
                }
            }

            return 0;
        }
    }
}
