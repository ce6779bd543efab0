/*
 * Builds the combat state machines for a mission's bomb attack in three variants: ground bombers,
 * one vest bomber, or a vehicle bomb. Each Assign method clears mission.Machines and reads the
 * timeout and detonation distance from the mission strategy, falling back to defaults. It resolves
 * the destination through the injected delegate and adds one PedStateMachine per chosen bomber. It
 * then sets CombatTask to Running when a machine was added, or Failed otherwise. The living
 * driver, if any, is handed to every state as its target entity, and the small static wrappers
 * forward to PedListUtils.
 */
namespace App.MilitaryPatrols
{
	internal sealed class EventTaskPlanner
	{
		private readonly InteractV.Configuration.Config config;
		private readonly System.Func<ConquestMission, GTA.Math.Vector3> resolveTarget;
		private readonly System.Action<ConquestMission> releaseMission;

		public EventTaskPlanner(InteractV.Configuration.Config config, System.Func<ConquestMission, GTA.Math.Vector3> resolveTarget, System.Action<ConquestMission> releaseMission)
		{
			this.config = config;
			// Both delegates must be non-null or construction throws; config is stored as given
			// without a check.
			this.resolveTarget = resolveTarget ?? throw new System.ArgumentNullException(Localization.StringTable.TextSlot8877());
			this.releaseMission = releaseMission ?? throw new System.ArgumentNullException(Localization.StringTable.TextSlot8878());
		}

		private GTA.Math.Vector3 ResolveTarget(ConquestMission mission)
		{
			return resolveTarget.Invoke(mission);
		}

		private static GTA.Ped FirstAliveOrFallback(GTA.Ped leader, System.Collections.Generic.List<GTA.Ped> members)
		{
			return PedListUtils.FirstAliveOrFallback(leader, members);
		}

		private static System.Collections.Generic.List<GTA.Ped> BuildPedList(GTA.Ped leader, System.Collections.Generic.List<GTA.Ped> members, GTA.Ped exclude)
		{
			return PedListUtils.BuildPedList(leader, members, exclude);
		}

		private static void AddUniquePed(System.Collections.Generic.List<GTA.Ped> peds, GTA.Ped ped)
		{
			PedListUtils.AddUniquePed(peds, ped);
		}

		/// <summary>
		/// Yields the mission driver only while it exists and is alive, otherwise null, so the bomb
		/// states receive no target entity for a dead or despawned driver.
		/// </summary>
		private static GTA.Entity GetLivingDriver(ConquestMission mission)
		{
			return mission.Driver != null && mission.Driver.Exists() && !mission.Driver.IsDead ? mission.Driver : null;
		}

		public void AssignGroundTasks(ConquestMission mission)
		{
			GTA.Entity target = GetLivingDriver(mission);
			// Clearing first makes a repeated call replace earlier machines rather than add to
			// them, so the Count check below reflects only this call.
			mission.Machines.Clear();
			string weapon = string.IsNullOrWhiteSpace(mission.Strategy?.Weapon) ? Localization.StringTable.TextSlot3299() : mission.Strategy.Weapon;
			float detonateDistance = mission.Strategy?.DetonateDistance ?? 2.5f;
			int timeout = mission.Strategy?.TimeoutMs ?? 30000;
			// The deadline is always 5000 ms past the timeout and never under 35000 ms; e.g. a
			// 30000 ms timeout gives 35000, and a 40000 ms timeout gives 45000.
			int deadline = System.Math.Max(timeout + 5000, 35000);
			GTA.Math.Vector3 destination = ResolveTarget(mission);
			// One bomber for the main group and one per squad; a group that yields no living ped
			// adds no machine.
			AssignBomber(mission, mission.Leader, mission.Members, target, destination, weapon, detonateDistance, timeout, deadline);
			foreach (ConquestSquad squad in mission.Squads)
			{
				AssignBomber(mission, squad.Leader, squad.Members, target, destination, weapon, detonateDistance, timeout, deadline);
			}
			// Failed only when no group produced a bomber at all.
			if (mission.Machines.Count == 0)
			{
				InteractV.Helpers.DebugUtils.Log(config, Localization.StringTable.TextSlot8879() + (mission.Event?.Name ?? Localization.StringTable.TextSlot815()) + Localization.StringTable.TextSlot8880());
				mission.CombatTask = Slot.Failed;
				return;
			}
			mission.CombatTask = Slot.Running;
			InteractV.Helpers.DebugUtils.Log(config, string.Format(Localization.StringTable.TextSlot8881(), mission.Event.Name, mission.Machines.Count));
		}

		private void AssignBomber(ConquestMission mission, GTA.Ped leader, System.Collections.Generic.List<GTA.Ped> members, GTA.Entity target, GTA.Math.Vector3 destination, string weapon, float detonateDistance, int timeout, int deadline)
		{
			// PedListUtils picks the bomber from the leader and members; the result is still
			// checked because it may be null, missing or dead.
			GTA.Ped bomber = FirstAliveOrFallback(leader, members);
			if (bomber == null || !bomber.Exists() || bomber.IsDead)
			{
				return;
			}
			System.Collections.Generic.List<GTA.Ped> escorts = new System.Collections.Generic.List<GTA.Ped>();
			AddUniquePed(escorts, leader);
			if (members != null)
			{
				foreach (GTA.Ped member in members)
				{
					AddUniquePed(escorts, member);
				}
			}
			// Escorts are the leader and members without duplicates, minus the bomber himself,
			// compared by handle.
			escorts.RemoveAll(ped => ped != null && ped.Handle == bomber.Handle);
			InteractV.Runtime.PedStateMachine machine = new InteractV.Runtime.PedStateMachine(bomber, null, Localization.StringTable.TextSlot7039());
			machine.SetState(new global::App.Hostage.SuicideBomb(bomber, deadline, escorts, target, mission.RallyPoint, destination, config, weapon, detonateDistance, timeout));
			mission.Machines.Add(machine);
		}

		public void AssignMountedTasks(ConquestMission mission)
		{
			GTA.Entity target = GetLivingDriver(mission);
			GTA.Math.Vector3 destination = ResolveTarget(mission);
			mission.Machines.Clear();
			// The mounted variant defaults to a 6-unit detonation distance instead of the ground
			// variant's 2.5, and arms a single bomber from the main group only; squads are not
			// used.
			float detonateDistance = mission.Strategy?.DetonateDistance ?? 6f;
			int timeout = mission.Strategy?.TimeoutMs ?? 30000;
			int deadline = System.Math.Max(timeout + 5000, 35000);
			GTA.Ped bomber = FirstAliveOrFallback(mission.Leader, mission.Members);
			AssignVestBomber(mission, bomber, mission.Members, target, destination, detonateDistance, timeout, deadline);
			if (mission.Machines.Count == 0)
			{
				InteractV.Helpers.DebugUtils.Log(config, Localization.StringTable.TextSlot8879() + (mission.Event?.Name ?? Localization.StringTable.TextSlot815()) + Localization.StringTable.TextSlot8882());
				mission.CombatTask = Slot.Failed;
				return;
			}
			mission.CombatTask = Slot.Running;
			InteractV.Helpers.DebugUtils.Log(config, Localization.StringTable.TextSlot7046() + mission.Event.Name + Localization.StringTable.TextSlot8883());
		}

		private void AssignVestBomber(ConquestMission mission, GTA.Ped bomber, System.Collections.Generic.List<GTA.Ped> members, GTA.Entity target, GTA.Math.Vector3 destination, float detonateDistance, int timeout, int deadline)
		{
			if (bomber == null || !bomber.Exists() || bomber.IsDead)
			{
				return;
			}
			// Escorts come from BuildPedList with the bomber passed as the ped to exclude.
			System.Collections.Generic.List<GTA.Ped> escorts = BuildPedList(mission.Leader, members, bomber);
			InteractV.Runtime.PedStateMachine machine = new InteractV.Runtime.PedStateMachine(bomber, null, Localization.StringTable.TextSlot7039());
			machine.SetState(new global::App.Hostage.SuicideBomberState(bomber, deadline, escorts, target, mission.RallyPoint, destination, config, detonateDistance, timeout));
			mission.Machines.Add(machine);
		}

		public void AssignVehicleTasks(ConquestMission mission)
		{
			GTA.Entity target = GetLivingDriver(mission);
			GTA.Math.Vector3 destination = ResolveTarget(mission);
			mission.Machines.Clear();
			// The vehicle variant defaults to a 35000 ms timeout, and its deadline is at least
			// 40000 ms.
			int timeout = mission.Strategy?.TimeoutMs ?? 35000;
			int deadline = System.Math.Max(timeout + 5000, 40000);
			System.Collections.Generic.List<DriverCandidate> candidates = new System.Collections.Generic.List<DriverCandidate>();
			// Only groups with an existing vehicle and a living driver become candidates;
			// AddCandidate skips the rest.
			AddCandidate(candidates, mission.GroupVehicle, mission.Leader, mission.Members);
			foreach (ConquestSquad squad in mission.Squads)
			{
				AddCandidate(candidates, squad.Vehicle, squad.Leader, squad.Members);
			}
			if (candidates.Count == 0)
			{
				InteractV.Helpers.DebugUtils.Log(config, Localization.StringTable.TextSlot8879() + (mission.Event?.Name ?? Localization.StringTable.TextSlot815()) + Localization.StringTable.TextSlot8884());
				mission.CombatTask = Slot.Failed;
				return;
			}
			// Ascending by ped count, so the smallest crew drives the bomb vehicle and the
			// largest, when two or more exist, escorts it with its passengers. E.g. counts 2, 4, 3
			// sort to 2, 3, 4: the 2-ped group is primary, the 4-ped group is the escort, and the
			// 3-ped group gets no role.
			candidates.Sort((left, right) => left.PedCount.CompareTo(right.PedCount));
			DriverCandidate primary = candidates[0];
			DriverCandidate? escort = null;
			if (candidates.Count >= 2)
			{
				escort = candidates[candidates.Count - 1];
			}
			GTA.Ped driver = primary.Driver;
			if (driver == null || !driver.Exists() || driver.IsDead)
			{
				InteractV.Helpers.DebugUtils.Log(config, Localization.StringTable.TextSlot8879() + (mission.Event?.Name ?? Localization.StringTable.TextSlot815()) + Localization.StringTable.TextSlot8885());
				mission.CombatTask = Slot.Failed;
				return;
			}
			InteractV.Runtime.PedStateMachine machine = new InteractV.Runtime.PedStateMachine(driver, null, Localization.StringTable.TextSlot7039());
			machine.SetState(new global::Interactions.VehicleBombState(driver, deadline, primary.Vehicle, escort?.Vehicle, escort?.Passengers, target, mission.RallyPoint, destination, config, 28f, timeout));
			mission.Machines.Add(machine);
			mission.CombatTask = Slot.Running;
			InteractV.Helpers.DebugUtils.Log(config, Localization.StringTable.TextSlot7046() + mission.Event.Name + Localization.StringTable.TextSlot8886() + (escort.HasValue ? Localization.StringTable.TextSlot8888() : Localization.StringTable.TextSlot8887()) + Localization.StringTable.TextSlot8889());
		}

		private static void AddCandidate(System.Collections.Generic.List<DriverCandidate> candidates, GTA.Vehicle vehicle, GTA.Ped driver, System.Collections.Generic.List<GTA.Ped> members)
		{
			if (vehicle == null || !vehicle.Exists() || driver == null || !driver.Exists() || driver.IsDead)
			{
				return;
			}
			// The driver is listed first among the passengers, so PedCount is at least one;
			// missing or dead members are left out.
			System.Collections.Generic.List<GTA.Ped> passengers = new System.Collections.Generic.List<GTA.Ped> { driver };
			if (members != null)
			{
				foreach (GTA.Ped member in members)
				{
					if (member != null && member.Exists() && !member.IsDead)
					{
						passengers.Add(member);
					}
				}
			}
			candidates.Add(new DriverCandidate
			{
				Vehicle = vehicle,
				Driver = driver,
				Passengers = passengers,
				PedCount = passengers.Count
			});
		}

		/// <summary>
		/// Snapshot of one group's vehicle, driver and living crew, used to rank groups by size.
		/// </summary>
		private struct DriverCandidate
		{
			public GTA.Vehicle Vehicle;

			public GTA.Ped Driver;

			public System.Collections.Generic.List<GTA.Ped> Passengers;

			public int PedCount;
		}
	}
}
