using InteractV.Configuration;
using InteractV.Enums;

namespace App.PhoneSettings
{
    /// <summary>
    /// The player's crew as seen by the arrest rescue: which gang answers and what a rescue costs.
    /// </summary>
    internal sealed class PlayerCrewInfo
    {
        private readonly Config config;

        public PlayerCrewInfo(Config config)
        {
            this.config = config;
        }

        /// <summary>
        /// The first of the player's affiliations that is neither None nor Civil, or None.
        /// </summary>
        public GangId GetPlayerGang()
        {
            if (config?.PlayerGangAffiliations == null)
            {
                return GangId.None;
            }

            foreach (GangId gang in config.PlayerGangAffiliations)
            {
                if (gang != GangId.None && gang != GangId.Civil)
                {
                    return gang;
                }
            }

            return GangId.None;
        }

        /// <summary>
        /// Price of a rescue crew: the same phone assault price, for the same gang as GetPlayerGang. It is 0
        /// without a config or while the economy is off.
        /// </summary>
        public int GetRescueCost()
        {
            return config?.PhoneOpAssaultCost ?? 0;
        }
    }
}
