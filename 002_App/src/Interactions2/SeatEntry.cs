/*
 * Gets a ped into a free seat of a given vehicle: it reserves the seat through PedQuery, orders an
 * entry, and repeats the order every 2.5 s. Each tick it ends the state when the vehicle is
 * unusable, the ped is inside, no seat can be reserved, or the lesser of Duration and 12 s has
 * passed. If another ped takes the reserved seat, it reserves a different one. Every exit path
 * releases the reservation, through Finish or OnExit.
 */
using System; using System.Drawing; using GTA; using GTA.Native;
using Support; using Localization;
using InteractV.Enums;
using InteractV.Runtime; using GTA.Math;
namespace Interactions2
{
	internal class SeatEntry : StateBase
	{
		public override string DisplayName
		{
			get { return StringTable.PooledText12897(); }
		}
		public override Color DebugColor
		{
			get { return Color.Orange; }
		}
		public Vehicle GetVehicle()
		{
			return vehicle;
		}

		public VehicleSeat GetSeat()
		{
			return seat;
		}
		private readonly Vehicle vehicle;
		private readonly VehicleSeat preferredSeat;
		private VehicleSeat seat = VehicleSeat.None;
		private bool seatReserved;
		private int nextEnterTime;
		private const int RetryIntervalMs = 2500;
		private const int TimeoutMs = 12000;
		public SeatEntry(Ped ped, int duration, Vehicle targetVehicle) : this(ped, duration, targetVehicle, VehicleSeat.None)
		{
		}

		public SeatEntry(Ped ped, int duration, Vehicle targetVehicle, VehicleSeat wantedSeat) : base(ped, duration)
		{
			vehicle = targetVehicle;
			preferredSeat = wantedSeat;
		}

		public override void OnEnter()
		{
			if (!IsVehicleUsable())
			{
				Finish(StringTable.PooledText12898());
				return;
			}
			if (Ped.IsInVehicle(vehicle))
			{
				Finish(StringTable.PooledText12899());
				return;
			}
			if (!FindSeat())
			{
				Finish(StringTable.PooledText12900());
				return;
			}
			EnterSeat();
		}

		public override void Process()
		{
			if (IsDone)
			{
				return;
			}
			if (!IsVehicleUsable())
			{
				Finish(StringTable.PooledText12898());
				return;
			}
			if (Ped.IsInVehicle(vehicle))
			{
				Finish(StringTable.PooledText12901());
				return;
			}
			if (!IsSeatStillFree())
			{
				ReleaseReservation();
				if (!FindSeat())
				{
					Finish(StringTable.PooledText12900());
					return;
				}
				// Zero lets the entry to the new seat be ordered on this same tick.
				nextEnterTime = 0;
			}
			int elapsed = Game.GameTime - StartTime;
			// Example: with Duration 20000 the state still gives up after 12 s.
			if (elapsed > Duration || elapsed > 12000)
			{
				Finish(StringTable.PooledText12902());
				return;
			}
			if (Game.GameTime >= nextEnterTime && !PedVehicleActions.IsEnteringVehicle(Ped) && !PedVehicleActions.IsPedRagdolling(Ped))
			{
				EnterSeat();
			}
		}

		/// <summary>
		/// Tries the preferred seat first unless it is None or Driver, then seat indices from 0 to
		/// PassengerCapacity minus 1, skipping the preferred one. Example: with capacity 3 and
		/// preferred seat 1 unreservable, it tries 1, then 0 and 2.
		/// </summary>
		private bool FindSeat()
		{
			if (preferredSeat != VehicleSeat.None && preferredSeat != VehicleSeat.Driver && PedQuery.TryReserveSeat(vehicle, preferredSeat))
			{
				seat = preferredSeat;
				seatReserved = true;
				Status = string.Format(StringTable.PooledText12903(), (object)seat);
				return true;
			}
			int passengerCapacity = vehicle.PassengerCapacity;
			for (int i = 0; i < passengerCapacity; i++)
			{
				VehicleSeat vehicleSeat = (VehicleSeat)i;
				if (vehicleSeat != preferredSeat && PedQuery.TryReserveSeat(vehicle, vehicleSeat))
				{
					seat = vehicleSeat;
					seatReserved = true;
					Status = string.Format(StringTable.PooledText12904(), (object)seat);
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// True while the chosen seat is empty or held by this ped; false when no seat has been
		/// chosen.
		/// </summary>
		private bool IsSeatStillFree()
		{
			if (seat == VehicleSeat.None)
			{
				return false;
			}
			Ped pedOnSeat = vehicle.GetPedOnSeat(seat);
			return pedOnSeat == null || !pedOnSeat.Exists() || pedOnSeat.Handle == Ped.Handle;
		}

		/// <summary>
		/// Unlocks the vehicle before each entry order; the order carries the 12 s timeout and the
		/// seat index.
		/// </summary>
		private void EnterSeat()
		{
			if (!seatReserved || seat == VehicleSeat.None)
			{
				return;
			}
			vehicle.LockStatus = VehicleLockStatus.Unlocked;
			Function.Call((Hash)13983202585294707880UL, Ped.Handle, vehicle.Handle, TimeoutMs, (int)seat, 2f, 1, 0);
			nextEnterTime = Game.GameTime + 2500;
			Status = string.Format(StringTable.PooledText12905(), (object)seat);
		}

		private bool IsVehicleUsable()
		{
			if (vehicle != null && vehicle.Exists() && !vehicle.IsDead)
			{
				return vehicle.IsDriveable;
			}
			return false;
		}

		private void Finish(string status)
		{
			Status = status;
			ReleaseReservation();
			IsDone = true;
		}

		/// <summary>
		/// The flag makes a second release, from OnExit after Finish, do nothing.
		/// </summary>
		private void ReleaseReservation()
		{
			if (seatReserved)
			{
				PedQuery.ReleaseSeat(vehicle, seat);
				seatReserved = false;
			}
		}

		public override void OnExit()
		{
			ReleaseReservation();
		}
	}
}
