/*
 * Decides whether an observer ped is seen by anyone who matters, using injected delegates to list
 * nearby peds and vehicles and to recognize law handles. Evaluate checks the cached player first,
 * then each ped in range, then, when a native check on the observer passes, each vehicle in range.
 * The first non-law sighting returns at once without escalation. Law or witness sightings only set
 * an escalated result while scanning goes on, so that result is returned only when nothing else is
 * seen.
 */
using System;
using GTA.Native;
using Localization;

namespace App.PhoneSettings
{
    /// <summary>
    /// Sight check around an observer: the player, nearby peds and, when the observer is in a vehicle, nearby vehicles.
    /// Law peds only escalate the result; anyone else in sight ends the scan.
    /// </summary>
    internal sealed class ThreatScanner2
    {
        private readonly System.Func<GTA.Math.Vector3, float, GTA.Ped[]> nearbyPeds;
        private readonly System.Func<GTA.Math.Vector3, float, GTA.Vehicle[]> nearbyVehicles;
        private readonly System.Func<int, bool> isLawHandle;

        public ThreatScanner2(
            System.Func<GTA.Math.Vector3, float, GTA.Ped[]> enumerateNearbyPeds,
            System.Func<GTA.Math.Vector3, float, GTA.Vehicle[]> enumerateNearbyVehicles,
            System.Func<int, bool> isLawArrestCompositeHandle)
        {
            if (enumerateNearbyPeds == null)
                throw new System.ArgumentNullException(StringTable.NearbyPedsArgument());
            if (enumerateNearbyVehicles == null)
                throw new System.ArgumentNullException(StringTable.NearbyVehiclesArgument());
            if (isLawArrestCompositeHandle == null)
                throw new System.ArgumentNullException(StringTable.LawHandleCheckArgument());
            this.nearbyPeds = enumerateNearbyPeds;
            this.nearbyVehicles = enumerateNearbyVehicles;
            this.isLawHandle = isLawArrestCompositeHandle;
        }

        /// <summary>Evaluates sight from <paramref name="observer"/> over a <paramref name="maxRadiusMeters"/> range.</summary>
        public ScanResult Evaluate(GTA.Ped observer, GTA.Ped cachedPlayer, float maxRadiusMeters)
        {
            // Equivalent to the cached player existing. Seeing the player returns straight away,
            // before any ped or vehicle is looked at, and the result is not escalated.
            if (cachedPlayer != null && !cachedPlayer.Exists() == false &&
                GTA.Native.Function.Call<bool>(
                    unchecked((GTA.Native.Hash)0xC86D67D52A707CF8UL), observer.Handle, cachedPlayer.Handle, true))
            {
                return new ScanResult { Message = string.Format(StringTable.PlayerInSightFormat(), cachedPlayer.Handle) };
            }

            ScanResult law = null;
            foreach (GTA.Ped p in this.nearbyPeds(observer.Position, maxRadiusMeters))
            {
                // The observer may be among the nearby peds, so it is skipped here.
                if (p == null || !p.Exists() || p.Handle == observer.Handle)
                    continue;
                if (!GTA.Native.Function.Call<bool>(
                        unchecked((GTA.Native.Hash)0xC86D67D52A707CF8UL), observer.Handle, p.Handle, true))
                    continue;
                // A law or witness ped overwrites law and scanning continues; with lawA then civB
                // in sight, civB's non-escalated result is returned.
                if (this.isLawHandle(p.Handle) || IsWitness(p))
                {
                    law = new ScanResult { Message = string.Format(StringTable.LawPedInSightFormat(), p.Handle), IsEscalated = true };
                    continue;
                }
                return new ScanResult { Message = string.Format(StringTable.CivilianInSightFormat(), p.Handle) };
            }

            // The vehicle pass runs only when this native on the observer returns true.
            if (GTA.Native.Function.Call<bool>(unchecked((GTA.Native.Hash)0xDFD5033FDBA3C9C8UL), observer.Handle))
            {
                foreach (GTA.Vehicle v in this.nearbyVehicles(observer.Position, maxRadiusMeters))
                {
                    if (v == null || !v.Exists())
                        continue;
                    if (!GTA.Native.Function.Call<bool>(
                            unchecked((GTA.Native.Hash)0xC86D67D52A707CF8UL), observer.Handle, v.Handle, false))
                        continue;
                    GTA.Ped vDrv = v.Driver;
                    // A vehicle driven by the player ends the scan, and the result is not
                    // escalated.
                    if (vDrv != null && vDrv.Exists() && vDrv.IsPlayer)
                        return new ScanResult { Message = string.Format(StringTable.PlayerVehicleInSightFormat(), v.Handle) };
                    if (vDrv != null && vDrv.Exists())
                    {
                        if (this.isLawHandle(vDrv.Handle) || IsWitness(vDrv))
                        {
                            law = new ScanResult { Message = string.Format(StringTable.LawVehicleInSightFormat(), v.Handle, vDrv.Handle), IsEscalated = true };
                            continue;
                        }
                    }

                    // Vehicles without a driver also end up here and report driver handle 0.
                    return new ScanResult { Message = string.Format(StringTable.VehicleInSightFormat(), v.Handle, vDrv != null ? vDrv.Handle : 0) };
                }
            }

            // Holds the last law sighting, if there was one; otherwise a fresh result with the
            // default message and IsEscalated false.
            return law ?? new ScanResult();
        }

        public static bool IsWitness(GTA.Ped p)
        {
            return global::ActionDispatch.WitnessDetector.IsWitness(p);
        }

        internal sealed class ScanResult
        {
            /// <summary>
            /// Default message for the nothing-seen case; every other result overwrites it.
            /// </summary>
            public System.String Message = StringTable.NoWitnessMessage();
            public bool IsEscalated;
        }
    }
}
