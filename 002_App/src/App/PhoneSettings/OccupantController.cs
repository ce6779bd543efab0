/*
 * Tracks a caller-supplied set of partner ped handles against a vehicle. EjectWatchedOccupants
 * finds partners in the ped pool who sit in a non-driver seat, locks them in through
 * PassengerSecurity and records them in securedHandles. RestoreEjected undoes those settings on
 * each recorded ped that still exists, and ClearEjected empties the record so the same partners
 * can be secured again. ReleaseDistantOccupants, run per tick, drops partners who are on foot at
 * least 25 m from a moving anchor vehicle, removing them from both handle sets and releasing them
 * from the pool. The partner set is the caller's own instance, so removals made here show up
 * there.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GTA;
using GTA.Native;
using Localization;

namespace App.PhoneSettings
{
    /// <summary>
    /// Secures registered partner peds seated as passengers in a vehicle,
    /// releases them when left behind, and removes the sticky flags on reset.
    /// </summary>
    internal sealed class OccupantController
    {
        /// <summary>
        /// Distance in metres from the anchor at or beyond which an on-foot partner is released; a
        /// partner 24.9 m away is kept, one at 25 m is dropped.
        /// </summary>
        private const float PartnerDropDistance = 25f;
        private readonly global::App.Reporting.PedPool pedPool;
        /// <summary>
        /// Same instance the caller passed in; ReleaseDistantOccupants removes handles from it
        /// directly.
        /// </summary>
        private readonly HashSet<int> partnerHandles;
        private readonly Func<Ped> currentPlayer;
        private readonly Action<string> logger;
        /// <summary>
        /// Handles already flagged by EjectWatchedOccupants; a handle here is skipped on later
        /// calls until ClearEjected or a release removes it.
        /// </summary>
        private readonly HashSet<int> securedHandles = new HashSet<int>();

        public OccupantController(global::App.Reporting.PedPool session, HashSet<int> arrestPartnerPedHandles, Func<Ped> getCurrentPlayer,
            Action<string> log)
        {
            // Each dependency is required; a null throws ArgumentNullException with the parameter
            // name taken from StringTable.
            if (session == null)
                throw new ArgumentNullException(StringTable.PedPoolArgument());
            if (arrestPartnerPedHandles == null)
                throw new ArgumentNullException(StringTable.PartnerHandlesArgument());
            if (getCurrentPlayer == null)
                throw new ArgumentNullException(StringTable.PlayerProviderArgument());
            if (log == null)
                throw new ArgumentNullException(StringTable.LogArgument());
            this.pedPool = session;
            this.partnerHandles = arrestPartnerPedHandles;
            this.currentPlayer = getCurrentPlayer;
            this.logger = log;
        }

        /// <summary>Secures every partner sitting in a passenger seat of <paramref name="vehicle"/>.</summary>
        public void EjectWatchedOccupants(GTA.Vehicle vehicle)
        {
            if (vehicle == null || !vehicle.Exists())
            {
                return;
            }

            // Read once per call so the player ped is never treated as a partner, even if its
            // handle is in the set.
            Ped pl = this.currentPlayer();
            foreach (int h in this.partnerHandles)
            {
                if (this.securedHandles.Contains(h))
                {
                    continue;
                }

                if (pl != null && pl.Exists() && pl.Handle == h)
                {
                    continue;
                }

                // A handle is resolved only through the pool's current peds, so a partner missing
                // from the pool is skipped for this call.
                Ped part = Enumerable.FirstOrDefault<Ped>(this.pedPool.GetAll(), w => w != null && w.Exists() && w.Handle == h);
                // Only passengers of this exact vehicle are secured; a partner driving it, or
                // sitting in another vehicle, is left alone.
                if (part == null || !part.IsInVehicle(vehicle) || part.SeatIndex == VehicleSeat.Driver)
                {
                    continue;
                }

                // Recorded before the native calls so the same ped is not flagged again on the
                // next call.
                this.securedHandles.Add(h);
                this.pedPool.Track(part);
                PassengerSecurity.SecurePassenger(part);
                this.logger(string.Format(StringTable.PartnerSecuredFormat(), h, vehicle.Handle) + string.Format(StringTable.PartnerSeatFormat(), part.SeatIndex));
            }
        }

        /// <summary>Removes the flags from all secured partners.</summary>
        public void RestoreEjected()
        {
            // Looks each ped up with Entity.FromHandle rather than the pool, so partners no longer
            // in the pool still get their settings cleared. The set itself is left as is;
            // ClearEjected must run before these partners can be secured again.
            foreach (int handle in this.securedHandles)
            {
                Ped pTry = Entity.FromHandle(handle) as Ped;
                if (pTry == null || !pTry.Exists())
                {
                    continue;
                }

                // Reverses each setting made in PassengerSecurity.SecurePassenger: the same two
                // config flags are turned off, and being dragged out and reacting to events are
                // allowed again.
                GTA.Native.Function.Call(GTA.Native.Hash.SET_PED_CONFIG_FLAG, pTry.Handle, 184, false);
                GTA.Native.Function.Call(GTA.Native.Hash.SET_PED_CONFIG_FLAG, pTry.Handle, 429, false);
                GTA.Native.Function.Call(GTA.Native.Hash.SET_PED_CAN_BE_DRAGGED_OUT, pTry.Handle, true);
                GTA.Native.Function.Call(GTA.Native.Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS, pTry.Handle, false);
                pTry.BlockPermanentEvents = false;
            }
        }

        /// <summary>Drops partners left on foot far from the moving anchor vehicle (called from tick).</summary>
        public void ReleaseDistantOccupants(GTA.Vehicle anchor, float minVehicleSpeedForPartnerDrop)
        {
            if (anchor == null || !anchor.Exists())
            {
                return;
            }

            // Nothing is released while the anchor is slower than the threshold; with a threshold
            // of 5 and a speed of 3, every partner stays.
            if (anchor.Speed < minVehicleSpeedForPartnerDrop)
            {
                return;
            }

            Ped pl = this.currentPlayer();
            // Iterates a copy because partnerHandles is modified inside the loop, and a foreach
            // over the HashSet itself would throw once it changes.
            foreach (int h in Enumerable.ToList(this.partnerHandles))
            {
                if (pl != null && pl.Handle == h)
                {
                    continue;
                }

                Ped part = Enumerable.FirstOrDefault<Ped>(this.pedPool.GetAll(), w => w != null && w.Exists() && w.Handle == h);
                if (part == null)
                {
                    continue;
                }

                // Any vehicle counts, not just the anchor, so a partner sitting in another car is
                // never dropped here.
                if (part.IsInVehicle())
                {
                    continue;
                }

                if (part.Position.DistanceTo(anchor.Position) < PartnerDropDistance)
                {
                    continue;
                }

                this.logger(string.Format(StringTable.PartnerReleasedFormat(), h) + string.Format(StringTable.PartnerDistanceFormat(), part.Position.DistanceTo(anchor.Position)));
                // Removed from both sets and from the pool together, so later calls no longer see
                // this partner at all.
                this.partnerHandles.Remove(h);
                this.securedHandles.Remove(h);
                this.pedPool.Release(h, true);
            }
        }

        /// <summary>Forgets all secured partners.</summary>
        public void ClearEjected()
        {
            // Only forgets the records; the ped settings stay, so RestoreEjected has to run first
            // if they must be undone.
            this.securedHandles.Clear();
        }
    }
}
