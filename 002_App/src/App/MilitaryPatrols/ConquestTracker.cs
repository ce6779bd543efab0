/*
 * Tracks one pending turf-conquest proposal per mission and decides whether it ends in a win or in
 * a reported failed attempt. StartConquest records the owner-gang peds alive near the origin and
 * sets a required kill count. UpdateConquest is then polled: it counts each tracked ped once when
 * it dies, and either claims the spot through the territory engine or, when the mission's combat
 * task reaches one specific value, sends a single attempt SMS. RefreshProposal keeps the mission
 * bound to a living owner-gang ped and adds that ped to the tracked set. The win path and the
 * attempt path both remove the proposal from the dictionary, which is keyed by mission InstanceId.
 */
using GTA;
using GTA.Math;
using System;
using System.Collections.Generic;
using InteractV.Configuration;
using InteractV.Enums;
using InteractV.Helpers;
using InteractV.Runtime;
using Localization;
using Support;

namespace App.MilitaryPatrols
{
    /// <summary>
    /// Stateful holder for the pending gang owned-turf conquest proposal.
    /// SMS delivery delegates through StringJoiner.
    /// </summary>
    internal sealed class ConquestTracker
    {
        private readonly Config config;
        private readonly TerritoryEngine territoryEngine;
        private readonly StringJoiner smsGateway;
        private readonly Func<GangId, Vector3, GangSpot> resolveTargetSpot;
        private readonly Func<ConquestMission, Ped> resolveTargetPed;
        /// <summary>
        /// Single-bit mask for bit 7; ClearPendingFlag removes this same bit.
        /// </summary>
        internal const int PendingFlag = 1 << 7; // 128

        /// <summary>
        /// Holds at most one pending proposal per mission, keyed by ConquestMission.InstanceId.
        /// StartConquest overwrites an entry, and UpdateConquest and RemoveEntry delete entries.
        /// </summary>
        private readonly Dictionary<int, CarjackTarget> proposals = new Dictionary<int, CarjackTarget>();

        /// <summary>
        /// The SMS gateway and both resolvers throw ArgumentNullException when null. Config and the
        /// territory engine are stored as given.
        /// </summary>
        public ConquestTracker(Config Config, TerritoryEngine TerritoryEngine, StringJoiner FactionSmsGateway, Func<GangId, Vector3, GangSpot> ResolveTargetSpot, Func<ConquestMission, Ped> ResolveTargetPed)
        {
            config = Config;
            territoryEngine = TerritoryEngine;
            smsGateway = FactionSmsGateway ?? throw new ArgumentNullException(nameof(FactionSmsGateway));
            resolveTargetSpot = ResolveTargetSpot ?? throw new ArgumentNullException(nameof(ResolveTargetSpot));
            resolveTargetPed = ResolveTargetPed ?? throw new ArgumentNullException(nameof(ResolveTargetPed));
        }
        private GangSpot ResolveSpot(GangId gang, Vector3 position)
        {
            return resolveTargetSpot(gang, position);
        }

        private Ped ResolvePed(ConquestMission mission)
        {
            return resolveTargetPed(mission);
        }

        /// <summary>
        /// Every call in this class relies on the default Normal priority.
        /// </summary>
        private void Send(string message, DialogueQueue.MessagePriority priority = DialogueQueue.MessagePriority.Normal)
        {
            smsGateway.SendFactionSms(message, priority);
        }

        private static string EnsurePrefix(string text, string prefix)
        {
            return StringJoiner.EnsurePrefix(text, prefix);
        }
        /// <summary>
        /// Returns null both when mission is null and when it has no pending proposal, so a caller
        /// cannot tell these two cases apart.
        /// </summary>
        public CarjackTarget GetEntry(ConquestMission mission)
        {
            CarjackTarget entry;
            if (mission == null || !proposals.TryGetValue(mission.InstanceId, out entry))
            {
                return null;
            }

            return entry;
        }

        public void RemoveEntry(ConquestMission mission)
        {
            if (mission == null)
            {
                return;
            }

            proposals.Remove(mission.InstanceId);
        }
        /// <summary>
        /// Masks out bit 7 and keeps all other bits. For example, 130 (128 + 2) gives 2, and 5
        /// stays 5.
        /// </summary>
        public static int ClearPendingFlag(int flags)
        {
            return flags & ~(1 << 7);
        }
        /// <summary>
        /// Starts a pending gang owned-turf conquest proposal.
        /// Returns how many owner-gang members must be dead before the win SMS is sent.
        /// </summary>
        public int StartConquest(ConquestMission mission, GangId Conqueror, GangId Owner, Vector3 Origin, string TargetName)
        {
            if (mission == null || Conqueror == GangId.None || Owner == GangId.None)
            {
                return 0;
            }

            // Scan radius has a floor of 20. A configured 15 scans 20, and a configured 35 scans
            // 35.
            float tracked = Math.Max(20f, config.PhoneConquestProposalEnemyRadius);
            List<Ped> initial = new List<Ped>();
            foreach (Ped ped in PedQuery.GetNearbyPeds(Origin, tracked))
            {
                // Only living non-player peds whose gang resolves to Owner are tracked. Peds of
                // other gangs near the origin are ignored.
                if (ped == null || !ped.Exists() || ped.IsDead || !ped.IsAlive || ped.IsPlayer || PedQuery.GetGangId(config, ped) != Owner)
                {
                    continue;
                }

                initial.Add(ped);
            }

            // Spot may be null. This is checked only in CompleteConquest, which then sends a
            // no-spot SMS instead of claiming.
            GangSpot spot = ResolveSpot(Owner, Origin);
            // Required kills are the tracked count clamped into 1..3: 0 peds gives 1, 2 gives 2,
            // and 7 gives 3. With 0 tracked peds, a kill can still count later if RefreshProposal
            // adds a target to Occupants.
            int required = Math.Max(1, Math.Min(initial.Count, 3));
            // Reuses CarjackTarget: TargetGang holds the conqueror, Priority the required kill
            // count and Occupants the tracked peds. An existing proposal for the same mission is
            // replaced.
            proposals[mission.InstanceId] = new CarjackTarget
            {
                Spot = spot,
                TargetGang = Conqueror,
                OwnerGang = Owner,
                Name = TargetName,
                Priority = required,
                Position = Origin,
                Occupants = initial
            };
            InteractV.Helpers.DebugUtils.Log(config, $"[Phone Message][conquest] proposal p{mission.InstanceId} '{TargetName}' conqueror={Conqueror} owner={Owner} spot={spot?.SpotId ?? "none"} initialOwnerGang={initial.Count} required={required}");
            return required;
        }

        /// <summary>
        /// Polled while the gang owned-turf proposal is pending.
        /// Completes it once enough tracked owner-gang members are dead, or reports the attempt when it ends.
        /// </summary>
        public void UpdateConquest(ConquestMission mission)
        {
            if (mission == null || !proposals.TryGetValue(mission.InstanceId, out CarjackTarget pending))
            {
                return;
            }

            // Occupants can grow between polls through RefreshProposal, so targets added later
            // also count here.
            for (int i = 0; i < pending.Occupants.Count; i++)
            {
                Ped ped = pending.Occupants[i];
                int handle;
                if (ped == null || !ped.Exists() || !ped.IsDead)
                {
                    continue;
                }

                handle = ped.Handle;
                // HashSet.Add returns false for a handle that was already counted, so each dead
                // ped counts once across all polls. For example, two polls that see the same
                // corpse still give a count of 1.
                if (!pending.OccupantHandles.Add(handle))
                {
                    continue;
                }

                InteractV.Helpers.DebugUtils.Log(config, $"[Phone Message][conquest] owner kill p{mission.InstanceId} included handle={handle} distinctDead={pending.OccupantHandles.Count}/{pending.Priority}");
            }

            // Win check: with Priority 3, the third distinct death completes the conquest. The
            // proposal is removed even when CompleteConquest returns early because there is no
            // spot or no survivor.
            if (pending.OccupantHandles.Count >= pending.Priority)
            {
                CompleteConquest(mission, pending);
                proposals.Remove(mission.InstanceId);
                return;
            }

            // Attempt ended without a win: send a short message once.
            if (mission.CombatTask != Slot.Step8Alt)
            {
                // Any other combat task leaves the proposal pending for the next poll.
                return;
            }

            // trackedAlive chooses the message branch below, while nearbyOwnerAlive only feeds the
            // log line.
            int trackedAlive = System.Linq.Enumerable.Count(pending.Occupants, static ped => ped != null && ped.Exists() && ped.IsAlive && !ped.IsDead);
            int nearbyOwnerAlive = System.Linq.Enumerable.Count(mission.EnumeratePeds(), static ped => ped != null && ped.Exists() && ped.IsAlive && !ped.IsDead);
            string attemptEn;
            string attemptEs;
            // Three messages are possible: no kills and no tracked ped alive; no kills but some
            // still alive; or a partial count formatted with distinct kills and the required
            // number, e.g. 1 and 3.
            if (pending.OccupantHandles.Count == 0 && trackedAlive == 0)
            {
                attemptEn = StringTable.bJB();
                attemptEs = StringTable.bJb();
            }
            else if (pending.OccupantHandles.Count == 0)
            {
                attemptEn = StringTable.bJC();
                attemptEs = StringTable.bJc();
            }
            else
            {
                attemptEn = string.Format(StringTable.bJD(), pending.OccupantHandles.Count, pending.Priority);
                attemptEs = string.Format(StringTable.bJd(), pending.OccupantHandles.Count, pending.Priority);
            }
            // The SMS language follows config.EffectiveFactionSmsLanguage, which picks between the
            // English and Spanish texts.
            Send(LocalizationUtils.Pick(attemptEn, attemptEs, config.EffectiveFactionSmsLanguage));
            InteractV.Helpers.DebugUtils.Log(config, $"[Phone Message][conquest] attempt p{mission.InstanceId} '{pending.Name}' not won distinctDead={pending.OccupantHandles.Count}/{pending.Priority} attemptedDead={trackedAlive} nearbyOwnerAlive={nearbyOwnerAlive}");
            // Removing the entry here makes the attempt message a one-time send.
            proposals.Remove(mission.InstanceId);
        }

        /// <summary>
        /// Rebinds the mission to a living owner-gang member, or falls back to the proposal's origin.
        /// </summary>
        public void RefreshProposal(ConquestMission mission)
        {
            if (mission == null || !proposals.TryGetValue(mission.InstanceId, out CarjackTarget pending))
            {
                return;
            }

            // Keeps the current Driver if it is still alive and in the owner gang. Otherwise it
            // asks the resolver for a replacement, which may return null.
            Ped target = mission.Driver;
            if (target == null || !target.Exists() || !target.IsAlive || target.IsDead || PedQuery.GetGangId(config, target) != pending.OwnerGang)
            {
                target = ResolvePed(mission);
            }

            if (target != null)
            {
                mission.Driver = target;
                mission.RallyPoint = target.Position;
                // Adds the target by handle only if it is not already tracked, so its death can
                // count toward the required kills.
                if (!System.Linq.Enumerable.Any(pending.Occupants, ped => ped != null && ped.Handle == target.Handle))
                {
                    pending.Occupants.Add(target);
                }

                // Description caches the last logged target key, so the log line below is written
                // only when the bound ped changes.
                string targetKey = StringTable.bJf() + target.Handle.ToString();
                if (!string.Equals(pending.Description, targetKey, StringComparison.Ordinal))
                {
                    // A value of -1 marks that the mission has no existing group vehicle.
                    float vehicleDistance = mission.GroupVehicle != null && mission.GroupVehicle.Exists() ? mission.GroupVehicle.Position.DistanceTo(target.Position) : -1f;
                    InteractV.Helpers.DebugUtils.Log(config, string.Format(StringTable.bJG(), mission.InstanceId, target.Handle) + string.Format(StringTable.bJg(), pending.OwnerGang, vehicleDistance) + string.Format(StringTable.bJH(), pending.Position.DistanceTo(target.Position)) + string.Format(StringTable.bJh(), pending.Occupants.Count));
                    pending.Description = targetKey;
                }

                return;
            }

            // With no target, Driver is cleared and the rally point falls back to the proposal
            // origin. The fixed key stored in Description logs this fallback once, until a target
            // is bound again.
            mission.Driver = null;
            mission.RallyPoint = pending.Position;
            if (!string.Equals(pending.Description, StringTable.bJI(), StringComparison.Ordinal))
            {
                float originDistance = mission.GroupVehicle != null && mission.GroupVehicle.Exists() ? mission.GroupVehicle.Position.DistanceTo(pending.Position) : -1f;
                InteractV.Helpers.DebugUtils.Log(config, string.Format(StringTable.bJi(), mission.InstanceId, pending.OwnerGang) + string.Format(StringTable.bJJ(), originDistance));
                pending.Description = StringTable.bJI();
            }
        }

        /// <summary>
        /// Claims the proposal's spot for the conqueror, bound to the surviving owner-gang members.
        /// </summary>
        private void CompleteConquest(ConquestMission mission, CarjackTarget NL)
        {
            // Without a spot nothing is claimed and IsDispersed stays unset; only the SMS and the
            // log line are produced.
            if (NL.Spot == null)
            {
                Send(LocalizationUtils.Pick("Your former owner no longer has a valid spot here.", "Tu Owner anterior ya no tiene un spot valido aqui.", config.EffectiveFactionSmsLanguage));
                InteractV.Helpers.DebugUtils.Log(config, $"[Phone Message][conquest] human win develop failed p{mission.InstanceId} no-spot-runtime");
                return;
            }

            // Survivors are the living peds of the mission itself, not the tracked Occupants, and
            // they are handed to the claim.
            List<Ped> survivors = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(mission.EnumeratePeds(), static ped => ped != null && ped.Exists() && !ped.IsDead && ped.IsAlive));
            if (survivors.Count == 0)
            {
                Send(LocalizationUtils.Pick("Your former owner no longer has anyone nearby to fight.", "Tu Owner anterior ya no tiene a nadie cerca para pelear.", config.EffectiveFactionSmsLanguage));
                InteractV.Helpers.DebugUtils.Log(config, $"[Phone Message][conquest] human win develop failed p{mission.InstanceId} no-survivors");
                return;
            }

            // The spot is claimed for TargetGang, which holds the conqueror recorded in
            // StartConquest.
            territoryEngine.ClaimSpotFromConquest(NL.Spot, NL.TargetGang, survivors);
            Vector3 center = NL.Spot.GetCenter();
            string streetName = PlaceNameUtils.GetStreetName(center);
            bool hasStreetName = !string.IsNullOrWhiteSpace(streetName);
            // Place text prefers the street name at the spot center and falls back to
            // PlaceNameUtils.Describe. If both are blank, the messages leave out the place.
            string spotPlace = hasStreetName ? streetName : PlaceNameUtils.Describe(center, StringTable.IQ());
            // Counts distinct dead tracked peds. This can exceed Priority when several die before
            // the same poll, e.g. 4 of 3.
            int killed = NL.OccupantHandles.Count;
            // The name shown is the owner gang, or "the gang" when no owner is set.
            string conquererName = NL.OwnerGang == GangId.None ? "the gang" : NL.OwnerGang.ToString();
            string conquererEs = EnsurePrefix(conquererName, "a los ");
            string en = hasStreetName ? $"You defeated {killed} members of {conquererName} and conquered spot {spotPlace}." : string.IsNullOrWhiteSpace(spotPlace) ? $"You defeated {killed} members of {conquererName}." : $"You defeated {killed} members of {conquererName} and conquered spot {spotPlace}.";
            string es = hasStreetName ? $"Derrotaste a {killed} miembros de {conquererEs} y conquistaste su casa {spotPlace}." : string.IsNullOrWhiteSpace(spotPlace) ? $"Derrotaste a {killed} miembros de {conquererEs}." : $"Derrotaste a {killed} miembros de {conquererEs} y conquistaste su casa {spotPlace}.";
            Send(LocalizationUtils.Pick(en, es, config.EffectiveFactionSmsLanguage));
            InteractV.Helpers.DebugUtils.Log(config, $"[Phone Message][conquest] human win p{mission.InstanceId} spot={NL.Spot.SpotId} place={(string.IsNullOrWhiteSpace(spotPlace) ? "unknown" : spotPlace)} claimed={(hasStreetName ? "yes" : string.IsNullOrWhiteSpace(spotPlace) ? "unknown" : "yes")} Conqueror={conquererName} kills={killed}/{NL.Priority} survivors={survivors.Count}");
            // Set only after a successful claim; both early returns above leave the mission
            // unchanged.
            mission.IsDispersed = true;
        }
    }
}
