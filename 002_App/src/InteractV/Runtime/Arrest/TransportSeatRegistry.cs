/*
 * Tracks which suspect has claimed which rear seat of which vehicle, keyed by entity handles, in
 * one static list shared by every caller. A caller takes a seat with Reserve, may move it with
 * Reassign, refreshes it with NotifyProgress and flags it with MarkSeated once the suspect sits.
 * ShouldHoldDeparture and the capacity queries read the same list, and Release, ReleaseVehicle and
 * Clear remove entries. Reserve, Reassign and the query methods call PruneStale first, which drops
 * claims whose ped is gone or dead and unseated claims not refreshed for 60 seconds.
 */
using GTA;
using InteractV.Configuration;
using InteractV.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;

namespace InteractV.Runtime.Arrest;

public static class TransportSeatRegistry
{
    /// <summary>
    /// Milliseconds of Game.GameTime an unseated claim may go without a refresh before PruneStale
    /// drops it.
    /// </summary>
    private const int ClaimTimeoutMs = 60000;

    /// <summary>
    /// Search order for Reserve: the left rear is tried before the right rear. These are also the
    /// only seats Reassign accepts.
    /// </summary>
    private static readonly VehicleSeat[] rearSeats = new VehicleSeat[2] { VehicleSeat.LeftRear, VehicleSeat.RightRear };

    private static readonly List<SeatClaim> claims = new List<SeatClaim>();

    public static int MaxSuspects(Vehicle vehicle)
    {
        if (vehicle == null || !vehicle.Exists())
        {
            return 0;
        }
        VehicleHash model = (VehicleHash)(uint)vehicle.Model.Hash;
        // The listed models take one suspect; any other existing vehicle takes two, and a missing
        // vehicle takes none.
        if (model == VehicleHash.FBI || model == VehicleHash.Police3 || model == VehicleHash.Sheriff2 || model == VehicleHash.Police || model == VehicleHash.Police4 || model == VehicleHash.PoliceOld2 || model == VehicleHash.Sheriff || model == VehicleHash.FBI2 || model == VehicleHash.Police2 || model == VehicleHash.PoliceOld1)
        {
            return 1;
        }
        return 2;
    }

    public static VehicleSeat Reserve(Vehicle vehicle, Ped suspect, Config config = null)
    {
        if (vehicle == null || !vehicle.Exists() || suspect == null || !suspect.Exists())
        {
            return VehicleSeat.None;
        }
        PruneStale();
        // A suspect holds at most one claim: a claim on this same vehicle is refreshed and its
        // seat returned unchanged, while a claim on another vehicle is dropped before a new seat
        // is sought.
        SeatClaim claim = Enumerable.FirstOrDefault(claims, (SeatClaim entry) => entry.SuspectHandle == suspect.Handle);
        if (claim != null)
        {
            if (claim.VehicleHandle == vehicle.Handle)
            {
                claim.ClaimedAt = Game.GameTime;
                return claim.Seat;
            }
            claims.Remove(claim);
        }
        // Counts only other suspects' claims, because the caller's own claim on this vehicle
        // already returned above; for a one-suspect model with one such claim, the result is None.
        if (Enumerable.Count(claims, (SeatClaim entry) => entry.VehicleHandle == vehicle.Handle) >= MaxSuspects(vehicle))
        {
            DebugUtils.Log(config, string.Format(Localization.StringTable.BZH(), suspect.Handle, vehicle.Handle) + string.Format(Localization.StringTable.BZh(), MaxSuspects(vehicle)));
            return VehicleSeat.None;
        }
        foreach (VehicleSeat seat in rearSeats)
        {
            if (IsClaimedByAnother(vehicle.Handle, seat, suspect.Handle))
            {
                continue;
            }
            // An occupied seat still qualifies when its occupant is the suspect itself, or when
            // GetPedOnSeat gives no existing ped.
            if (!vehicle.IsSeatFree(seat))
            {
                Ped pedOnSeat = vehicle.GetPedOnSeat(seat);
                if (pedOnSeat != null && pedOnSeat.Exists() && pedOnSeat.Handle != suspect.Handle)
                {
                    continue;
                }
            }
            claims.Add(new SeatClaim
            {
                VehicleHandle = vehicle.Handle,
                Seat = seat,
                SuspectHandle = suspect.Handle,
                ClaimedAt = Game.GameTime
            });
            DebugUtils.Log(config, string.Format(Localization.StringTable.BZI(), suspect.Handle, seat, vehicle.Handle));
            return seat;
        }
        DebugUtils.Log(config, string.Format(Localization.StringTable.BZi(), suspect.Handle, vehicle.Handle));
        return VehicleSeat.None;
    }

    public static bool Reassign(Vehicle vehicle, Ped suspect, VehicleSeat seat, Config config = null)
    {
        if (vehicle == null || !vehicle.Exists() || suspect == null || !suspect.Exists())
        {
            return false;
        }
        if (Array.IndexOf(rearSeats, seat) < 0)
        {
            return false;
        }
        PruneStale();
        // Only an existing claim on this vehicle can be moved; with no claim, or with the same
        // seat requested, it returns false and changes nothing.
        SeatClaim claim = Enumerable.FirstOrDefault(claims, (SeatClaim entry) => entry.SuspectHandle == suspect.Handle && entry.VehicleHandle == vehicle.Handle);
        if (claim == null || claim.Seat == seat)
        {
            return false;
        }
        if (IsClaimedByAnother(vehicle.Handle, seat, suspect.Handle))
        {
            return false;
        }
        if (!vehicle.IsSeatFree(seat))
        {
            Ped pedOnSeat = vehicle.GetPedOnSeat(seat);
            if (pedOnSeat != null && pedOnSeat.Exists() && pedOnSeat.Handle != suspect.Handle)
            {
                return false;
            }
        }
        VehicleSeat previousSeat = claim.Seat;
        // Seated is left as it was, so a seated claim stays exempt from the timeout after the
        // move.
        claim.Seat = seat;
        claim.ClaimedAt = Game.GameTime;
        DebugUtils.Log(config, string.Format(Localization.StringTable.BZJ(), suspect.Handle, previousSeat, seat, vehicle.Handle));
        return true;
    }

    public static bool IsSeatClaimedByAnother(Vehicle vehicle, VehicleSeat seat, Ped suspect)
    {
        if (vehicle == null || !vehicle.Exists())
        {
            return false;
        }
        PruneStale();
        // With no live suspect, 0 is the excluded handle, so every claim with a nonzero handle on
        // that seat counts.
        int invokingSuspectHandle = ((suspect != null && suspect.Exists()) ? suspect.Handle : 0);
        return IsClaimedByAnother(vehicle.Handle, seat, invokingSuspectHandle);
    }

    public static void NotifyProgress(Ped suspect)
    {
        if (suspect == null || !suspect.Exists())
        {
            return;
        }
        SeatClaim claim = Enumerable.FirstOrDefault(claims, (SeatClaim entry) => entry.SuspectHandle == suspect.Handle);
        if (claim != null)
        {
            // Resets the 60-second timeout for this suspect's claim; with no claim it does
            // nothing.
            claim.ClaimedAt = Game.GameTime;
        }
    }

    public static void MarkSeated(Ped suspect, Config config = null)
    {
        if (suspect == null || !suspect.Exists())
        {
            return;
        }
        SeatClaim claim = Enumerable.FirstOrDefault(claims, (SeatClaim entry) => entry.SuspectHandle == suspect.Handle);
        if (claim != null)
        {
            // Seated claims are exempt from the timeout but are still pruned once the ped no
            // longer exists or is dead.
            claim.Seated = true;
            claim.ClaimedAt = Game.GameTime;
            DebugUtils.Log(config, string.Format(Localization.StringTable.BZj(), suspect.Handle, claim.Seat));
        }
    }

    public static void Release(Ped suspect)
    {
        if (suspect != null)
        {
            claims.RemoveAll((SeatClaim entry) => entry.SuspectHandle == suspect.Handle);
        }
    }

    public static bool ShouldHoldDeparture(Vehicle vehicle, Ped seatedSuspect, Config config = null)
    {
        if (vehicle == null || !vehicle.Exists())
        {
            return false;
        }
        PruneStale();
        // Finds any unseated claim on this vehicle that is not seatedSuspect's; passing null makes
        // every unseated claim count. A match means another suspect holds a seat but is not yet
        // marked seated.
        SeatClaim claim = Enumerable.FirstOrDefault(claims, (SeatClaim entry) => entry.VehicleHandle == vehicle.Handle && !entry.Seated && (seatedSuspect == null || entry.SuspectHandle != seatedSuspect.Handle));
        if (claim == null)
        {
            return false;
        }
        DebugUtils.LogDetailed(config, string.Format(Localization.StringTable.BZK(), vehicle.Handle, claim.SuspectHandle) + string.Format(Localization.StringTable.BZk(), claim.Seat, Game.GameTime - claim.ClaimedAt));
        return true;
    }

    public static int FreeRearSeats(Vehicle vehicle)
    {
        if (vehicle == null || !vehicle.Exists())
        {
            return 0;
        }
        PruneStale();
        // A seat counts as free only when it is empty and unclaimed; 0 as the excluded handle lets
        // every claim block it.
        int freeSeats = Enumerable.Count(rearSeats, (VehicleSeat rearSeat) => vehicle.IsSeatFree(rearSeat) && !IsClaimedByAnother(vehicle.Handle, rearSeat, 0));
        int remainingSlots = MaxSuspects(vehicle) - Enumerable.Count(claims, (SeatClaim entry) => entry.VehicleHandle == vehicle.Handle);
        // Remaining capacity is clamped at 0 and the smaller figure wins: a two-suspect car with
        // no claims and the left rear occupied gives min(1, 2) = 1, while a one-suspect car with
        // one claim gives 0 whatever seats are empty.
        return Math.Min(freeSeats, Math.Max(0, remainingSlots));
    }

    public static bool HasSeatForSuspect(Vehicle vehicle, int exceptSuspectHandle = 0)
    {
        if (vehicle == null || !vehicle.Exists())
        {
            return false;
        }
        PruneStale();
        // Unlike FreeRearSeats, this checks only that some rear seat is empty, not which seats are
        // claimed, and then compares the other suspects' claim count with capacity.
        if (!vehicle.IsSeatFree(VehicleSeat.LeftRear) && !vehicle.IsSeatFree(VehicleSeat.RightRear))
        {
            return false;
        }
        return Enumerable.Count(claims, (SeatClaim entry) => entry.VehicleHandle == vehicle.Handle && entry.SuspectHandle != exceptSuspectHandle) < MaxSuspects(vehicle);
    }

    public static void ReleaseVehicle(Vehicle vehicle)
    {
        if (vehicle != null)
        {
            claims.RemoveAll((SeatClaim entry) => entry.VehicleHandle == vehicle.Handle);
        }
    }

    public static void Clear()
    {
        claims.Clear();
    }

    private static bool IsClaimedByAnother(int vehicleHandle, VehicleSeat seat, int exceptSuspectHandle)
    {
        return Enumerable.Any(claims, (SeatClaim entry) => entry.VehicleHandle == vehicleHandle && entry.Seat == seat && entry.SuspectHandle != exceptSuspectHandle);
    }

    internal static void PruneStale()
    {
        int now = Game.GameTime;
        claims.RemoveAll(delegate(SeatClaim entry)
        {
            Ped ped = (Ped)Entity.FromHandle(entry.SuspectHandle);
            // Unseated claims expire once more than 60000 ms have passed since ClaimedAt: a claim
            // made at 10000 is dropped at 70001 but kept at 70000.
            return ped == null || !ped.Exists() || ped.IsDead || (!entry.Seated && now - entry.ClaimedAt > ClaimTimeoutMs);
        });
    }

    private class SeatClaim
    {
        public int VehicleHandle;

        public VehicleSeat Seat;

        public int SuspectHandle;

        public bool Seated;

        /// <summary>
        /// Game.GameTime at reservation or at the last refresh.
        /// </summary>
        public int ClaimedAt;
    }
}
