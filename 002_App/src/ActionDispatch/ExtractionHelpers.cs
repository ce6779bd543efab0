using System;
using System.Linq;
using GTA;
using InteractV;
using InteractV.Models;
using InteractV.Runtime;

namespace ActionDispatch
{
    internal static class ExtractionHelpers
    {
        /// <summary>
        /// Parses a comma-separated "x,y,z" string into a vector; returns null when it is not valid.
        /// </summary>
        public static System.Nullable<GTA.Math.Vector3> ParseVector3(string json)
        {
            // Null, empty or whitespace input returns null instead of throwing.
            if (string.IsNullOrWhiteSpace(json)) return null;
            var parts = json.Split(',');
            // Exactly three parts are required, so "1,2" or "1,2,3,4" are rejected; values use
            // invariant culture, so decimals must use a dot, as in "1.5,2,3".
            if (parts.Length != 3) return null;
            if (!float.TryParse(parts[0], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float x)) return null;
            if (!float.TryParse(parts[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float y)) return null;
            if (!float.TryParse(parts[2], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float z)) return null;
            return new GTA.Math.Vector3(x, y, z);
        }

        /// <summary>
        /// Resolves the entity an ActorAction should anchor to, applying the "leader" parameter.
        /// Without { "leader": true } the fallback is returned. Otherwise the living ally of the
        /// ped's side closest to the ped is used, then that side's original vehicle, then the fallback.
        /// </summary>
        public static GTA.Entity ResolveExtractionTarget(GTA.Ped ped, GTA.Ped fallback, ActorAction actorAction, SceneContext context)
        {
            // Only a "leader" parameter equal to "true", in any case, enables the lookup; any
            // other value returns the fallback.
            if (!string.Equals(actorAction.GetParam("leader", CorePlugin.Shared.EmptyString), "true", StringComparison.OrdinalIgnoreCase))
                return fallback;

            var act = context?.Interaction;
            if (act == null) return fallback;

            // The ped is side A only when it is leader A itself; every other ped, including side A
            // allies, is treated as side B.
            bool isSideA = (GTA.Entity)act.LeaderA != (GTA.Entity)null && act.LeaderA.Exists() && ped.Handle == act.LeaderA.Handle;
            var allies = isSideA ? act.AlliesA : act.AlliesB;

            // Find living allies, closest to the ped first
            var successors = allies?
                .Where(a => a?.Ped != (GTA.Entity)null && a.Ped.Exists() && !a.Ped.IsDead)
                .Select(a => a.Ped)
                .OrderBy(c => c.Position.DistanceTo(ped.Position))
                .FirstOrDefault();

            if ((GTA.Entity)successors != (GTA.Entity)null) return successors;

            // Fallback: no successors, return scene leader's vehicle if it exists
            Vehicle sceneVehicle = isSideA ? act.LeaderAOriginalVehicle : act.LeaderBOriginalVehicle;
            // The leader's original vehicle is used only while it still exists; otherwise the
            // fallback is returned, which may itself be null.
            return (GTA.Entity)sceneVehicle != (GTA.Entity)null && sceneVehicle.Exists() ? sceneVehicle : fallback;
        }
    }
}
