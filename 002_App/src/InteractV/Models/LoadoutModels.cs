using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace InteractV.Models
{
    /// <summary>One item in a weapon loadout.</summary>
    public class LoadoutItem
    {
        public string Weapon;
        public uint Hash;
        /// <summary>
        /// Defaults give 200 rounds and a certain pick when Chance is not authored.
        /// </summary>
        public int Ammo = 200;
        public bool InfiniteAmmo;
        public float Chance = 1f;
        public bool EquipThisWeapon;
        public bool Melee;
        public int Tier;
    }

    /// <summary>One strategy spec: an operation type, an arrival, vehicles,
    /// parameters and an optional active-hour window.</summary>
    public class StrategySpec
    {
        public string Operation { get; set; } = string.Empty;

        public string Arrival { get; set; } = string.Empty;

        /// <summary>Operation and arrival, for the log.</summary>
        public string Label => string.IsNullOrEmpty(Arrival) ? Operation : Operation + "/" + Arrival;

        public List<string> Vehicles { get; set; } = new List<string>();

        public string VehicleClass { get; set; } = string.Empty;

        public string Betrayal { get; set; } = string.Empty;

        /// <summary>Relative weight. Default 1.</summary>
        public int Weight { get; set; } = 1;

        /// <summary>0-23, or -1 for always active.</summary>
        public int HourStart { get; set; } = -1;
        public int HourEnd { get; set; } = -1;

        // ── Parameters ─────────────────────────────────────────────────────────────
        // Nullable so "not authored" can be told apart from "authored at 0".

        public string Firing { get; set; } = string.Empty;

        public int? DriveSpeed { get; set; }
        public float? EscapeSpeed { get; set; }
        public float? ShootDistance { get; set; }
        public string Weapon { get; set; } = string.Empty;
        public float? DetonateDistance { get; set; }
        public int? TimeoutMs { get; set; }
        public int? HeadshotChance { get; set; }
        public bool? TargetReaction { get; set; }

        public string SceneFile { get; set; } = string.Empty;

        public int Cost { get; set; }

        public int? MinRivalry { get; set; }

        public int? MaxRivalry { get; set; }

        /// <summary>Active-hour check; the end hour is exclusive and the range may span midnight.</summary>
        public bool IsActiveAtHour(int currentHour)
        {
            // A negative value at either end disables the window, so the spec is always active.
            if (HourStart < 0 || HourEnd < 0) return true;
            // HourEnd is exclusive here: 22 to 2 is active at 22, 23, 0 and 1 but not at 2; equal
            // start and end is never active.
            return HourStart <= HourEnd
                ? currentHour >= HourStart && currentHour < HourEnd
                : currentHour >= HourStart || currentHour < HourEnd;
        }
    }
}
