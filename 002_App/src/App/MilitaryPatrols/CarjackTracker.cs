/*
 * Plain data holders with no behaviour. CarjackTracker groups a gang's ped handles into driver,
 * passenger, escort, blocked, reserved and attacked sets, alongside vehicle snapshots, a timestamp
 * and a completion flag. VehicleSnapshot records one vehicle's driver, seat map, seat count,
 * positions, movement, escort, block and lock flags, and start and timeout times.
 */
using System;
using System.Collections.Generic;
using GTA;
using GTA.Math;
using GTA.Native;
using InteractV.Configuration;
using InteractV.Enums;
using InteractV.Helpers;
using InteractV.Models;
using InteractV.Runtime;

namespace App.MilitaryPatrols
{
    internal sealed class CarjackTracker
    {
        public InteractV.Enums.GangId Gang;

        /// <summary>
        /// These sets hold int ped handles rather than Ped objects, so membership is tested by
        /// handle value.
        /// </summary>
        public System.Collections.Generic.HashSet<int> DriverHandles = new System.Collections.Generic.HashSet<int>();

        public System.Collections.Generic.HashSet<int> PassengerHandles = new System.Collections.Generic.HashSet<int>();

        public System.Collections.Generic.HashSet<int> EscortHandles = new System.Collections.Generic.HashSet<int>();
        public System.Collections.Generic.HashSet<int> BlockedHandles = new System.Collections.Generic.HashSet<int>();
        public System.Collections.Generic.HashSet<int> ReservedHandles = new System.Collections.Generic.HashSet<int>();
        public System.Collections.Generic.HashSet<int> AttackedHandles = new System.Collections.Generic.HashSet<int>();

        /// <summary>
        /// Every collection field here starts empty rather than null, so it can be added to
        /// directly.
        /// </summary>
        public System.Collections.Generic.List<VehicleSnapshot> Vehicles = new System.Collections.Generic.List<VehicleSnapshot>();

        public int Timestamp;
        public bool IsComplete;
    }

    internal sealed class VehicleSnapshot
    {
        public int Attempts;

        public System.Collections.Generic.Dictionary<int, GTA.VehicleSeat> SeatOccupants = new System.Collections.Generic.Dictionary<int, GTA.VehicleSeat>();
        public GTA.Vehicle TargetVehicle;
        public GTA.Ped Driver;
        public int SeatCount;
        public GTA.Math.Vector3 VehiclePosition;

        public bool HasEscort;

        public bool IsBlocked;

        public bool IsMoving;
        public bool IsLocked;
        public GTA.Math.Vector3 DestinationPosition;
        public int StartTime;
        public int TimeoutTime;
    }
}
