/*
 * Plain data bundle that groups a vehicle spec, gang profile, spot ids, priority, strength and
 * origin point.
 */
using GTA.Math;
using System.Collections.Generic;
using InteractV.Models;

namespace App.MilitaryPatrols
{
    internal sealed class ConquestPlan
    {
        public SpawnVehicleSpec Spec;
        public GangProfile Profile;
        public List<int> SpotIds;
        public int Priority;
        public int Strength;
        public Vector3 Origin;
    }
}
