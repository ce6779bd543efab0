/*
 * Holds one vehicle together with its driver and passenger peds.
 */
using System.Collections.Generic;
using GTA;

namespace Support
{
    internal sealed class VehicleOccupancy
    {
        public Vehicle Vehicle;
        public Ped Driver;
        /// <summary>
        /// Starts as an empty list.
        /// </summary>
        public List<Ped> Passengers = new List<Ped>();
    }
}
