/*
 * Stops living non-player occupants of a motorcycle from ragdolling while they sit on it and are
 * not badly hurt. Each EnforceSeatLock call compares every occupant's wanted state with the
 * recorded lockedHandles and calls the ragdoll native only on a change. ReleaseLocks restores
 * ragdoll for every recorded handle, and it also runs when the vehicle is gone or is not a
 * motorcycle.
 */
using System;
using System.Collections.Generic;
using GTA;
using GTA.Math;
using GTA.Native;

namespace Support
{
	internal sealed class VehicleSeatGuard
	{
		private const int HealthFloor = 100;

		private readonly Vehicle vehicle;

		private readonly IReadOnlyCollection<Ped> occupants;

		private readonly float threshold;

		private readonly HashSet<int> lockedHandles = new HashSet<int>();

		public VehicleSeatGuard(Vehicle vehicle, IReadOnlyCollection<Ped> occupants, float threshold)
		{
			this.vehicle = vehicle;
			this.occupants = occupants;
			// Clamped to 0..1, as a fraction of health above HealthFloor.
			this.threshold = Math.Max(0f, Math.Min(1f, threshold));
		}

		public void EnforceSeatLock()
		{
			if (vehicle == null || !vehicle.Exists() || vehicle.ClassType != VehicleClass.Motorcycles || occupants == null)
			{
				ReleaseLocks();
				return;
			}
			foreach (Ped ped in occupants)
			{
				if (ped == null || !ped.Exists() || ped.IsDead || ped.IsPlayer)
				{
					continue;
				}
				bool flag = ped.IsInVehicle() && ped.CurrentVehicle != null && ped.CurrentVehicle.Exists() && ped.CurrentVehicle.Handle == vehicle.Handle && !IsBadlyHurt(ped);
				bool flag2 = lockedHandles.Contains(ped.Handle);
				if (flag != flag2)
				{
					Function.Call(Hash.SET_PED_CAN_RAGDOLL, ped.Handle, !flag);
					if (flag)
					{
						lockedHandles.Add(ped.Handle);
					}
					else
					{
						lockedHandles.Remove(ped.Handle);
					}
				}
			}
		}

		public void ReleaseLocks()
		{
			if (lockedHandles.Count == 0)
			{
				return;
			}
			// Walks the recorded handles, so a locked ped no longer in the occupant collection
			// still gets ragdoll back before its handle is cleared.
			foreach (int handle in lockedHandles)
			{
				if (Function.Call<bool>(Hash.DOES_ENTITY_EXIST, handle))
				{
					Function.Call(Hash.SET_PED_CAN_RAGDOLL, handle, true);
				}
			}
			lockedHandles.Clear();
		}

		private bool IsBadlyHurt(Ped ped)
		{
			// Compares health above 100 with threshold times the range above 100. For example,
			// with MaxHealth 200 and threshold 0.25, a ped counts as hurt at Health 125 or less,
			// which releases the lock.
			int num = Math.Max(1, ped.MaxHealth - HealthFloor);
			return (float)Math.Max(0, ped.Health - HealthFloor) <= (float)num * threshold;
		}
	}
}
