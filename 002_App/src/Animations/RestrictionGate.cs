/*
 * Sets the log label and turns off a fixed set of features in Config. IsLegacyMode returns false
 * on every call, so IsRestrictionActive is false as well. As a result, GetRestrictionLabel returns
 * its first text, and ApplyRestrictions switches the listed features off for any non-null config
 * before logging.
 */
using InteractV.Configuration;
using InteractV.Helpers;

namespace Animations
{
    internal static class RestrictionGate
    {
        public static bool IsLegacyMode()
        {
            return false;
        }

        public static string GetRestrictionLabel()
        {
            if (!IsLegacyMode())
            {
                return "§ SP-ONLY DEMO §\nInteractV has detected running in multiplayer mode (FiveM).\nChanges to scripted systems will not apply while MP is active.";
            }
            return "§ FREE DEMO §\nInteractV is running a free demo limited to SINGLEPLAYER or OFFLINE mode.\nWhile the demo is running, ambient gang/police spawns, combat interactions,\nand gang operations are disabled.";
        }

        public static bool IsRestrictionActive()
        {
            return IsLegacyMode();
        }

        public static void ApplyRestrictions(Config config)
        {
            if (config == null)
            {
                return;
            }
            // Since IsRestrictionActive returns false, this block runs on every call with a
            // non-null config; both ride-along chances drop to 0 percent.
            if (!IsRestrictionActive())
            {
                config.EnableTerritory = false;
                config.EnableFactionEconomy = false;
                config.MilitaryPatrolsEnabled = false;
                config.MilitaryAttacksEnabled = false;
                config.PhoneReinforceEnabled = false;
                config.FactionSmsEnabled = false;
                config.StreetCashFactionTreasuryEnabled = false;
                config.PhoneRideAlongPickupBlipEnabled = false;
                config.PhoneDriveByTargetBlipEnabled = false;
                config.PhoneDriveByTargetBlipFlashes = false;
                config.AutoRideAlongChancePct = 0;
                config.AutoRideAlongOnFightEndChancePct = 0;
            }
            // The logged IS_NETWORK value comes from IsLegacyMode, so it reads FALSE.
            DebugUtils.Log(config, "[Interact] " + GetRestrictionLabel() + " IS_NETWORK:" + (IsLegacyMode() ? " TRUE" : " FALSE"));
        }
    }
}
