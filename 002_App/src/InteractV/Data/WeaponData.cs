using System.Collections.Generic;
using GTA;

namespace InteractV.Data
{
    /// <summary>
    /// Centralized weapon identity data.
    /// </summary>
    public static class WeaponData
    {
        /// <summary>Ped models identified as Bum.</summary>
        public static readonly HashSet<uint> BumModels = new HashSet<uint>
        {
            1787764635,
            1224306523,
            516505552,
            390939205,
            2359345766,
            1404403376,
            1191548746
        };

        /// <summary>Pistol-only weapons.</summary>
        public static readonly List<WeaponHash> Pistols = new List<WeaponHash>
        {
            WeaponHash.Pistol, WeaponHash.PistolMk2, WeaponHash.CombatPistol, WeaponHash.APPistol,
            WeaponHash.HeavyPistol, WeaponHash.Pistol50, WeaponHash.SNSPistol, WeaponHash.SNSPistolMk2,
            WeaponHash.VintagePistol, WeaponHash.Revolver, WeaponHash.RevolverMk2, WeaponHash.DoubleActionRevolver,
            WeaponHash.NavyRevolver, WeaponHash.CeramicPistol, WeaponHash.PericoPistol, WeaponHash.PistolXM3,
            WeaponHash.MarksmanPistol, WeaponHash.StunGun, WeaponHash.FlareGun
        };

        /// <summary>Full firearm pool.</summary>
        public static readonly List<WeaponHash> AllWeapons = new List<WeaponHash>
        {
            WeaponHash.AssaultRifle, WeaponHash.AssaultRifleMk2, WeaponHash.CarbineRifle, WeaponHash.CarbineRifleMk2, WeaponHash.AdvancedRifle,
            WeaponHash.SpecialCarbine, WeaponHash.SpecialCarbineMk2, WeaponHash.BullpupRifle, WeaponHash.BullpupRifleMk2, WeaponHash.CompactRifle,
            WeaponHash.HeavyRifle, WeaponHash.MilitaryRifle, WeaponHash.TacticalRifle, WeaponHash.SMG,
            WeaponHash.SMGMk2, WeaponHash.MicroSMG, WeaponHash.AssaultSMG, WeaponHash.CombatPDW, WeaponHash.MachinePistol,
            WeaponHash.MiniSMG, WeaponHash.TecPistol, WeaponHash.PumpShotgun, WeaponHash.PumpShotgunMk2, WeaponHash.AssaultShotgun,
            WeaponHash.BullpupShotgun, WeaponHash.CombatShotgun, WeaponHash.DoubleBarrelShotgun, WeaponHash.HeavyShotgun,
            WeaponHash.SawnOffShotgun, WeaponHash.SweeperShotgun, WeaponHash.CombatMG, WeaponHash.CombatMGMk2,
            WeaponHash.MG, WeaponHash.Gusenberg,
            WeaponHash.Pistol, WeaponHash.PistolMk2, WeaponHash.CombatPistol, WeaponHash.APPistol,
            WeaponHash.HeavyPistol, WeaponHash.Pistol50, WeaponHash.SNSPistol, WeaponHash.SNSPistolMk2,
            WeaponHash.VintagePistol, WeaponHash.Revolver, WeaponHash.RevolverMk2, WeaponHash.DoubleActionRevolver,
            WeaponHash.NavyRevolver, WeaponHash.CeramicPistol, WeaponHash.PericoPistol, WeaponHash.PistolXM3,
            WeaponHash.MarksmanPistol, WeaponHash.FlareGun
        };
    }
}
