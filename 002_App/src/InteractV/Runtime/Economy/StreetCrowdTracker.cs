using System;
using System.Collections.Generic;
using System.Linq;
using GTA;
using GTA.Math;
using GTA.Native;
using InteractV.Configuration;
using InteractV.Enums;
using InteractV.Models;
using Localization;
using Support;

namespace InteractV.Runtime.Economy
{
    /// <summary>
    /// The street buyers walking up to gang touts. Each tracked buyer and its tout are claimed, so
    /// other systems leave them alone; when a buyer reaches its tout the deal is played out as the
    /// configured dealer interaction, or booked as a dealer sale when there is none. Buyers are let
    /// go after the crowd timeout, when they stray from the player, or when either ped is gone.
    /// </summary>
    public sealed class StreetCrowdTracker
    {
        /// <summary>A buyer this close to its tout has arrived; buyers are sent to stop about 2.5 m away.</summary>
        private const float ArrivalDistance = 3.5f;
        /// <summary>How far from an arrival point a tout of the wanted group is looked for.</summary>
        private const float ToutSearchRadius = 30f;

        private readonly Config config;
        private readonly FactionEconomyService economy;
        private readonly Func<Ped, Ped, GangId, GangId, InteractionDefinition, Interaction> startInteraction;
        private readonly List<CrowdBuyer> buyers = new List<CrowdBuyer>();

        private sealed class CrowdBuyer
        {
            public Ped Buyer;
            public Ped Tout;
            public int Since;
        }

        public StreetCrowdTracker(Config config, FactionEconomyService economy,
            Func<Ped, Ped, GangId, GangId, InteractionDefinition, Interaction> startInteraction)
        {
            this.config = config;
            this.economy = economy;
            this.startInteraction = startInteraction;
        }

        /// <summary>
        /// Tracks a buyer already sent to a tout. A buyer tracked before is moved to the new tout; a
        /// tout whose crowd is full (the economy's CrowdCap) turns the buyer away to wander.
        /// </summary>
        public void TrackToutBuyer(Ped buyer, Ped tout)
        {
            if (!IsLiving(buyer) || !IsLiving(tout) || buyer.Handle == tout.Handle)
                return;
            buyers.RemoveAll(entry => entry.Buyer.Handle == buyer.Handle);
            int cap = economy?.Tuning?.CrowdCap ?? 0;
            if (cap > 0 && buyers.Count(entry => entry.Tout.Handle == tout.Handle) >= cap)
            {
                SendAway(buyer);
                return;
            }
            buyers.Add(new CrowdBuyer { Buyer = buyer, Tout = tout, Since = Game.GameTime });
        }

        /// <summary>
        /// A buyer arriving at a place where the group trades: when a living, free member of that
        /// group stands near the place, the buyer is sent to it and tracked, and true is returned.
        /// False, leaving the buyer alone, when the economy is off, the group does not trade or no
        /// such member is near.
        /// </summary>
        public bool HandleArrival(Ped buyer, Vector3 position, string groupRef)
        {
            if (economy == null || !economy.IsEnabled || !IsLiving(buyer) || string.IsNullOrWhiteSpace(groupRef)
                || !economy.IsTradingFaction(groupRef))
                return false;
            Ped tout = World.GetNearbyPeds(position, ToutSearchRadius)
                .Where(ped => IsLiving(ped) && !ped.IsPlayer && ped.Handle != buyer.Handle && !IsBuyer(ped)
                    && string.Equals(PedQuery.GetGangOf(config, ped).Ref, groupRef.Trim(), StringComparison.OrdinalIgnoreCase))
                .OrderBy(ped => ped.Position.DistanceTo(position))
                .FirstOrDefault();
            if (tout == null)
                return false;
            Function.Call(Hash.TASK_GO_TO_ENTITY, buyer.Handle, tout.Handle, -1, 2.5f, 0.8f, 0, 0);
            TrackToutBuyer(buyer, tout);
            return IsBuyer(buyer);
        }

        /// <summary>True for a tracked buyer and for a tout with a buyer on the way.</summary>
        public bool IsClaimed(Ped ped)
        {
            if (ped == null)
                return false;
            int handle = ped.Handle;
            return buyers.Any(entry => entry.Buyer.Handle == handle || entry.Tout.Handle == handle);
        }

        /// <summary>Settles arrivals and lets go of buyers that timed out, strayed or lost their tout.</summary>
        public void Tick()
        {
            if (buyers.Count == 0)
                return;
            int now = Game.GameTime;
            int timeout = economy?.Tuning?.CrowdTimeoutMs ?? 0;
            float maxPlayerDistance = economy?.Tuning?.CrowdMaxPlayerDist ?? 0f;
            Ped player = Game.Player.Character;
            foreach (CrowdBuyer entry in buyers.ToList())
            {
                if (!IsLiving(entry.Buyer))
                {
                    buyers.Remove(entry);
                }
                else if (!IsLiving(entry.Tout)
                    || (timeout > 0 && now - entry.Since > timeout)
                    || (maxPlayerDistance > 0f && IsLiving(player) && entry.Buyer.Position.DistanceTo(player.Position) > maxPlayerDistance))
                {
                    buyers.Remove(entry);
                    SendAway(entry.Buyer);
                }
                else if (entry.Buyer.Position.DistanceTo(entry.Tout.Position) <= ArrivalDistance)
                {
                    buyers.Remove(entry);
                    SettleDeal(entry.Buyer, entry.Tout);
                }
            }
        }

        /// <summary>
        /// The deal at arrival: the first configured interaction named as a dealer interaction, with
        /// the tout as side A; when none is configured or it does not start, a dealer sale for the
        /// tout's group at the tout's position, and the buyer walks off.
        /// </summary>
        private void SettleDeal(Ped buyer, Ped tout)
        {
            GangId toutGang = PedQuery.GetGangOf(config, tout);
            GangId buyerGang = PedQuery.GetGangOf(config, buyer);
            InteractionDefinition definition = config?.Interactions?.FirstOrDefault(candidate =>
                candidate?.Name != null && !string.IsNullOrEmpty(candidate.ScenarioFile)
                && candidate.Name.IndexOf(StringTable.LA(), StringComparison.OrdinalIgnoreCase) >= 0);
            if (definition != null && startInteraction?.Invoke(tout, buyer, toutGang, buyerGang, definition) != null)
                return;
            if (economy != null && !toutGang.IsNone)
                economy.RecordDealerSale(toutGang.Ref, tout.Position);
            SendAway(buyer);
        }

        private bool IsBuyer(Ped ped)
        {
            return buyers.Any(entry => entry.Buyer.Handle == ped.Handle);
        }

        private static void SendAway(Ped buyer)
        {
            if (!IsLiving(buyer))
                return;
            buyer.Task.ClearAll();
            Function.Call(Hash.TASK_WANDER_STANDARD, buyer.Handle, 10f, 10);
        }

        private static bool IsLiving(Ped ped)
        {
            return ped != null && ped.Exists() && !ped.IsDead;
        }
    }
}
