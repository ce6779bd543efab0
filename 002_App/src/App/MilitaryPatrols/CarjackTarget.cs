/*
 * Plain data about one target: its spot, target and owner gang, name, priority, position and
 * description, with its occupants held both as Ped objects and as a set of int handles.
 */
using System;
using GTA.Math;
using InteractV.Configuration;
using InteractV.Enums;
using InteractV.Models;

namespace App.MilitaryPatrols
{
    internal sealed class CarjackTarget
    {
        public InteractV.Configuration.GangSpot Spot;

        public InteractV.Enums.GangId TargetGang;

        public InteractV.Enums.GangId OwnerGang;

        public string Name;

        public int Priority;

        public GTA.Math.Vector3 Position;

        public System.Collections.Generic.List<GTA.Ped> Occupants = new System.Collections.Generic.List<GTA.Ped>();

        public System.Collections.Generic.HashSet<int> OccupantHandles = new System.Collections.Generic.HashSet<int>();

        public string Description;
    }
}
