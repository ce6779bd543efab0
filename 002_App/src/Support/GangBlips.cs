/*
 * Adds a scaled-down map blip to an ally's ped when the config enables gameplay blips, coloured by
 * the ped's gang, or by the friendly-fire flag when the ped has none.
 */
using GTA;
using GTA.Math;
using InteractV.Configuration;
using InteractV.Enums;
using InteractV.Helpers;
using InteractV.Models;

namespace Support
{
    internal static class GangBlips
    {
        public static bool AreBlipsEnabled(Config cfg)
        {
            return cfg != null && cfg.ShowGameplayBlips;
        }

        public static void UpdateAllyBlip(Ally a, bool isFriendlyFire, Config cfg)
        {
            if (!AreBlipsEnabled(cfg)) return;
            if (a == null || a.Ped == null || !a.Ped.Exists()) return;
            // An existing blip is kept, so the colour is set only when the blip is created.
            if (a.Blip != null && a.Blip.Exists()) return;
            Blip blip = a.Ped.AddBlip();
            blip.Color = ResolveBlipColor(a.Ped, isFriendlyFire, cfg);
            blip.Scale = 0.7f;
            a.Blip = blip;
        }

        private static BlipColor ResolveBlipColor(Ped p, bool isFriendlyFire, Config cfg)
        {
            GangId id = PedQuery.GetGangId(cfg, p);
            // A known gang's colour wins regardless of friendly fire.
            if (id != GangId.None) return GangProfile.ResolveBlipColor(cfg, id);
            if (!isFriendlyFire) return BlipColor.Red;
            return BlipColor.Blue;
        }
    }
}
