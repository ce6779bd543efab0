using System;
using System.Collections.Generic;
using GTA.Math;

namespace InteractV.Models
{
    /// <summary>
    /// One vehicle line of an event: which model, how many, how far away and how manned.
    /// A field added here must also be copied by Resolve and by GangRegistry's spec cloners.
    /// </summary>
    public class SpawnVehicleSpec
    {
        public string Model = string.Empty;
        /// <summary>The group that mans the vehicle; null uses the event's group.</summary>
        public string GroupRef;
        public int Count = 1;
        /// <summary>-1 = unset; with CountMax it makes RollCount pick a random count.</summary>
        public int CountMin = -1;
        public int CountMax = -1;
        public float SpawnDistance = 180f;
        public bool UseSiren;
        /// <summary>Milliseconds after the event starts before this vehicle spawns.</summary>
        public int SpawnDelay;
        /// <summary>Peds per vehicle; -1 = unset, 0 = the vehicle comes empty.</summary>
        public int PedCount = -1;

        /// <summary>
        /// A count between CountMin and CountMax inclusive when both are set and in order, otherwise
        /// Count.
        /// </summary>
        public int RollCount(Random rng)
        {
            return EventDefinition.RollRange(rng, CountMin, CountMax, Count);
        }

        /// <summary>
        /// A copy of this spec for the given vehicle: every field is kept except Model, which takes
        /// the trimmed vehicle name. A blank vehicle keeps this spec's model; vehicleKind does not
        /// change the copy.
        /// </summary>
        public SpawnVehicleSpec Resolve(string vehicle, string vehicleKind)
        {
            return new SpawnVehicleSpec
            {
                Model = string.IsNullOrWhiteSpace(vehicle) ? Model : vehicle.Trim(),
                GroupRef = GroupRef,
                Count = Count,
                CountMin = CountMin,
                CountMax = CountMax,
                SpawnDistance = SpawnDistance,
                UseSiren = UseSiren,
                SpawnDelay = SpawnDelay,
                PedCount = PedCount
            };
        }
    }

    /// <summary>
    /// One place an event's responders can come from, weighted within its tier and gated by how many
    /// targets were detected, zone heat and nearby spots.
    /// </summary>
    public class ResponderSourceSpec
    {
        public string Source;
        /// <summary>Lower tiers are tried first.</summary>
        public int Tier = 1;
        public int Weight = 1;
        /// <summary>Percent chance the responders come on foot; -1 leaves it to the event.</summary>
        public int FootChance = -1;
        /// <summary>-1 = no requirement.</summary>
        public float RequireNearbySpot = -1f;
        public string GroupRef;
        /// <summary>A vehicle model that replaces the models of the event's vehicle lines.</summary>
        public string Vehicle;
        /// <summary>The kind of Vehicle, passed along with it to SpawnVehicleSpec.Resolve.</summary>
        public string VehicleKind;
        /// <summary>-1 = no requirement.</summary>
        public float RequireZoneHeat = -1f;
        /// <summary>0 = no bound.</summary>
        public int MinDetected;
        public int MaxDetected;
        /// <summary>Responders added per detected target; 0 keeps the event's count.</summary>
        public int PerDetected;
    }

    /// <summary>
    /// Who an event goes after: groups by name, a faction or group type, within a radius, alone or
    /// in company.
    /// </summary>
    public class TargetSpec
    {
        public List<string> Groups = new List<string>();
        public string Faction;
        public string GroupType;
        public float Radius = 15f;
        /// <summary>Only targets with no one of their group nearby.</summary>
        public bool Solo;
    }

    /// <summary>
    /// A named place an event's peds may escape to, picked by weight.
    /// </summary>
    public class EscapeDestinationSpec
    {
        public string Name;
        public Vector3 Position;
        public int Weight = 1;
    }
}
