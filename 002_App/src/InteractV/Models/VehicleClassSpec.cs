using System;
using System.Collections.Generic;
using GTA;
using GTA.Native;

namespace InteractV.Models
{
    /// <summary>
    /// One weighted vehicle pick with its own seat count, cost and availability window.
    /// </summary>
    public class VehicleClassSpec
    {
        public string Name = string.Empty;
        public List<string> Models = new List<string>();
        public int Seats = 4;
        public int Weight = 1;
        public int Cost;

        /// <summary>-1 = unset, fall through. 0 = no. 1 = yes.</summary>
        public int DriveByFlag = -1;

        /// <summary>-1 = always available. Range allowed to span midnight (start &gt; end).</summary>
        public int HourStart = -1;
        public int HourEnd = -1;

        public bool IsActiveAt(int hour)
        {
            // Unlike StrategySpec.IsActiveAtHour, the end hour is inclusive: 22 to 2 is active at
            // 2 as well.
            if (HourStart < 0 || HourEnd < 0) return true;
            return HourStart <= HourEnd
                ? hour >= HourStart && hour <= HourEnd
                : hour >= HourStart || hour <= HourEnd;
        }

        /// <summary>
        /// Flag-or-query: an authored flag wins when set; otherwise query the game.
        /// No model may be a bicycle.
        /// </summary>
        public bool CanDriveBy()
        {
            // Any authored value other than 0 means yes.
            if (DriveByFlag >= 0) return DriveByFlag != 0;
            foreach (string model in Models)
            {
                // Calls the game's natives, so it must run where script natives are allowed.
                int hash = Function.Call<int>(Hash.GET_HASH_KEY, model);

                if (Function.Call<bool>(Hash.IS_THIS_MODEL_A_BICYCLE, hash)) return false;
            }
            return true;
        }

        public int VehiclesFor(int men)
        {
            // Seats and men below 1 count as 1, so at least one vehicle is always returned: 9 men
            // in 4-seat cars need 3.
            int seats = Math.Max(1, Seats);
            return Math.Max(1, (int)Math.Ceiling((double)Math.Max(1, men) / seats));
        }
    }
}
