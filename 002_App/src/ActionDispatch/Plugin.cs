/*
 * Groups several small helpers that keep their own state and report through a log delegate given
 * by the caller. StatusReporter calls a native for indices 0 to 8 on every qualifying refresh, and
 * it logs only when that condition starts or stops. PedVehicleScanner samples persistent,
 * script-owned peds and vehicles near the player every ten seconds and logs those that stay put
 * too long. CooldownManager queues positive native handles with expiry times and passes each one
 * to an expiry native in Tick or ClearAll. VehicleChecks holds stateless filters, SpatialSampler
 * keeps snapped-cell caches and diagnostic counters, and CooldownGate limits repeated actions on a
 * target the player is facing.
 */
using System;
using System.Collections.Generic;
using Animations;
using GTA;
using GTA.Math;
using GTA.Native;
using InteractV.Models;
using Localization;
using Support;

namespace ActionDispatch;

internal sealed class StatusReporter
{
	private const ulong ControlNativeHash = 2210715937190483106uL;

	private const int FirstIndex = 0;

	private const int LastIndex = 8;

	private readonly Action<string> log;

	/// <summary>
	/// True between the first qualifying Refresh and the next one that does not qualify, so the
	/// start and the end are each logged once.
	/// </summary>
	private bool active;

	public StatusReporter(Action<string> logAction)
	{
		log = logAction;
	}

	public void Refresh(bool busy, int pendingCount, bool state)
	{
		// Reporting only applies while busy with something pending or state set; otherwise the
		// active flag is cleared and the end is logged once.
		if (!busy || (pendingCount <= 0 && !state))
		{
			if (active)
			{
				active = false;
				Action<string> action = log;
				if (action != null)
				{
					action(StringTable.baH());
				}
			}
			return;
		}
		// This runs on every qualifying refresh, not only at the transition, so the native is
		// called for indices 0 through 8 inclusive each time the condition holds.
		for (int i = FirstIndex; i <= LastIndex; i++)
		{
			Function.Call((Hash)ControlNativeHash, (InputArgument)i, (InputArgument)false);
		}
		if (!active)
		{
			active = true;
			// The start message records pendingCount and state at the moment the period begins;
			// later changes while active are not logged.
			log?.Invoke(StringTable.bah() + string.Format(StringTable.baI(), pendingCount, state));
		}
	}
}
/// <summary>
/// Keeps the last known position of each tracked handle and logs an idle alert when an entity has
/// neither moved nor picked up speed for IdleThresholdMs, repeating at most once per
/// AlertCooldownMs.
/// </summary>
internal sealed class PedVehicleScanner
{
	/// <summary>
	/// Position is where movement was last seen and LastReportTime is when; LastAlertTime stays 0
	/// until an idle alert fires.
	/// </summary>
	private sealed class TrackedEntry
	{
		public Vector3 Position;

		public int LastReportTime;

		public int LastAlertTime;
	}

	private readonly Action<string> log;

	/// <summary>
	/// Scan returns at once until game time reaches this; it starts at 0, so the first call scans.
	/// </summary>
	private int nextScanTime;

	private readonly Dictionary<int, TrackedEntry> tracked = new Dictionary<int, TrackedEntry>();

	private const int ScanIntervalMs = 10000;

	private const float ScanRadius = 120f;

	private const float MoveThreshold = 2f;

	private const float SpeedThreshold = 0.6f;

	private const int IdleThresholdMs = 30000;

	private const int AlertCooldownMs = 120000;

	public PedVehicleScanner(Action<string> logAction)
	{
		log = logAction ?? throw new ArgumentNullException(StringTable.aHx());
	}

	public void Scan()
	{
		int gameTime = Game.GameTime;
		if (gameTime < nextScanTime)
		{
			return;
		}
		// The interval is armed before the player check, so a missing player still delays the next
		// attempt by ten seconds.
		nextScanTime = gameTime + ScanIntervalMs;
		Ped character = Game.Player?.Character;
		if ((Entity)(object)character == (Entity)null || !((PoolObject)character).Exists())
		{
			return;
		}
		Vector3 position = ((Entity)character).Position;
		// Collects the handles found in this pass; entries missing from it are pruned below, so an
		// entity that leaves the radius or fails a filter loses its idle history.
		HashSet<int> seen = new HashSet<int>();
		ScanPeds(position, gameTime, seen);
		ScanVehicles(position, gameTime, seen);
		// Keys are gathered first because removing from the dictionary while enumerating it would
		// throw.
		List<int> staleKeys = new List<int>();
		foreach (KeyValuePair<int, TrackedEntry> item in tracked)
		{
			if (!seen.Contains(item.Key))
			{
				staleKeys.Add(item.Key);
			}
		}
		foreach (int key in staleKeys)
		{
			tracked.Remove(key);
		}
	}

	private void ScanPeds(Vector3 origin, int now, HashSet<int> seen)
	{
		foreach (Ped val in PedQuery.GetNearbyPeds(origin, ScanRadius))
		{
			string type;
			// Skips the player, dead peds, non-persistent peds and any ped that
			// ScriptOwnership.IsOwned rejects; type is filled by IsOwned and only appears in the
			// alert text.
			if ((Entity)(object)val == (Entity)null || !((PoolObject)val).Exists() || val.IsPlayer || ((Entity)val).IsDead || !((Entity)val).IsPersistent || !ScriptOwnership.IsOwned(val, out type))
			{
				continue;
			}
			seen.Add(((PoolObject)val).Handle);
			bool isMissionEntity = Function.Call<bool>(Hash.IS_ENTITY_A_MISSION_ENTITY, new InputArgument[1] { (Entity)val });
			string mode = string.Format(StringTable.bai(), ((Entity)val).Health, ((Entity)val).MaxHealth, isMissionEntity ? StringTable.Brm() : StringTable.BrM()) + StringTable.baJ() + (val.IsInVehicle() ? StringTable.Brm() : StringTable.BrM());
			Track(((PoolObject)val).Handle, StringTable.Bjd(), string.Format(StringTable.baj(), ((Entity)val).Model.Hash), ((Entity)val).Position, ((Entity)val).Speed, origin, now, type, mode);
		}
	}

	private void ScanVehicles(Vector3 origin, int now, HashSet<int> seen)
	{
		foreach (Vehicle val in PedQuery.GetNearbyVehicles(origin, ScanRadius))
		{
			string type;
			if ((Entity)(object)val != (Entity)null && ((PoolObject)val).Exists() && !((Entity)val).IsDead && ((Entity)val).IsPersistent && ScriptOwnership.IsOwned(val, out type))
			{
				seen.Add(((PoolObject)val).Handle);
				bool isMissionEntity = Function.Call<bool>(Hash.IS_ENTITY_A_MISSION_ENTITY, new InputArgument[1] { (Entity)val });
				// A driver counts as one occupant only if it exists, and PassengerCount is added
				// as is, so a driver and two passengers give 3.
				int occupantCount = ((((Entity)val.Driver != (Entity)null) && ((PoolObject)val.Driver).Exists()) ? 1 : 0) + val.PassengerCount;
				// mode joins a yes/no from the native at this hash with the occupant count and the
				// mission-entity flag.
				string mode = StringTable.BrK() + (Function.Call<bool>(unchecked((Hash)(-5894675489681108178L)), new InputArgument[1] { (Entity)val }) ? StringTable.Brm() : StringTable.BrM()) + StringTable.TextSlot51() + string.Format(StringTable.baK(), occupantCount, isMissionEntity ? StringTable.Brm() : StringTable.BrM());
				Track(((PoolObject)val).Handle, StringTable.bak(), val.DisplayName, ((Entity)val).Position, ((Entity)val).Speed, origin, now, type, mode);
			}
		}
	}

	/// <summary>
	/// A first sighting only records a baseline. Moving more than MoveThreshold or exceeding
	/// SpeedThreshold resets the baseline and clears the alert time; otherwise an alert can fire
	/// once the idle time is long enough.
	/// </summary>
	private void Track(int key, string kind, string name, Vector3 position, float speed, Vector3 origin, int now, string type, string mode)
	{
		if (!tracked.TryGetValue(key, out var value))
		{
			tracked[key] = new TrackedEntry
			{
				Position = position,
				LastReportTime = now
			};
		}
		else if (position.DistanceTo(value.Position) > MoveThreshold || speed > SpeedThreshold)
		{
			value.Position = position;
			value.LastReportTime = now;
			value.LastAlertTime = 0;
		}
		else if (now - value.LastReportTime >= IdleThresholdMs && (value.LastAlertTime == 0 || now - value.LastAlertTime >= AlertCooldownMs))
		{
			value.LastAlertTime = now;
			// Idle seconds use integer division, so 35999 ms is reported as 35.
			log(string.Format(StringTable.baL(), kind, key, name, position.X, position.Y, position.Z) + string.Format(StringTable.bal(), position.DistanceTo(origin), speed) + string.Format(StringTable.baM(), (now - value.LastReportTime) / 1000, mode, type));
		}
	}
}
/// <summary>
/// Queues native handles with expiry times and expires each one when its time is reached. It logs
/// when the backlog crosses its high and low marks, and it logs each distinct failure once.
/// </summary>
internal sealed class CooldownManager
{
	/// <summary>
	/// Each entry is a handle and its expiry time from clock; Tick scans the whole list, so
	/// insertion order does not matter.
	/// </summary>
	private readonly List<(int, int)> pending = new List<(int, int)>();

	/// <summary>
	/// Keys already logged by ReportOnce. ClearAll does not clear this set, so each key is reported
	/// once for the life of the instance.
	/// </summary>
	private readonly HashSet<string> reportedKeys = new HashSet<string>();

	private const int MinLifetimeMs = 500;

	private const int LifetimePaddingMs = 1000;

	private const int BacklogHigh = 64;

	private const int BacklogLow = 16;

	private readonly Func<int> clock;

	private readonly Action<string> log;

	/// <summary>
	/// Set at 64 or more pending and cleared only at 16 or fewer, so a count moving between the two
	/// marks does not log repeatedly.
	/// </summary>
	private bool overloaded;

	public CooldownManager(Func<int> now, Action<string> logAction)
	{
		clock = now ?? throw new ArgumentNullException(StringTable.BZL());
		log = logAction ?? throw new ArgumentNullException(StringTable.aHx());
	}

	/// <summary>
	/// Returns the native's result as is, even when it is not positive, and returns 0 when ped is
	/// missing or the call throws.
	/// </summary>
	public int ApplyToPed(int pedHandle, Ped ped, int millis)
	{
		if ((Entity)(object)ped == (Entity)null || !((PoolObject)ped).Exists())
		{
			return 0;
		}
		try
		{
			// pedHandle, the ped's own handle and 0f go to the native; Schedule queues the result
			// only if it is positive.
			int handle = Function.Call<int>((Hash)9212381037151687714uL, (InputArgument)pedHandle, (InputArgument)((PoolObject)ped).Handle, (InputArgument)0f);
			Schedule(handle, millis, StringTable.bam() + pedHandle, string.Format(StringTable.baN(), pedHandle, ((PoolObject)ped).Handle));
			return handle;
		}
		catch (Exception arg)
		{
			ReportFailure(StringTable.ban(), arg, string.Format(StringTable.baO(), pedHandle, ((PoolObject)ped).Handle));
			return 0;
		}
	}

	public int ApplyAtPosition(int assetHandle, Vector3 position, float scale)
	{
		try
		{
			int handle = Function.Call<int>(unchecked((Hash)(-2740364146012510743L)), (InputArgument)assetHandle, (InputArgument)position.X, (InputArgument)position.Y, (InputArgument)position.Z, (InputArgument)scale);
			// Lifetime is scale seconds, with a floor of 0.5, plus one second: scale 2 gives 3000
			// ms and scale 0.1 gives 1500 ms.
			int lifetimeMs = (int)(Math.Max(0.5f, scale) * 1000f) + LifetimePaddingMs;
			Schedule(handle, lifetimeMs, StringTable.bao() + assetHandle, string.Format(StringTable.baP(), assetHandle, scale));
			return handle;
		}
		catch (Exception arg)
		{
			ReportFailure(StringTable.bap(), arg, string.Format(StringTable.baQ(), assetHandle, scale));
			return 0;
		}
	}

	public void Tick()
	{
		if (pending.Count == 0)
		{
			return;
		}
		int now = clock();
		// Walks backwards so that RemoveAt does not shift entries that have not been visited yet.
		for (int i = pending.Count - 1; i >= 0; i--)
		{
			(int, int) tuple = pending[i];
			if (tuple.Item2 <= now)
			{
				Expire(tuple.Item1);
				pending.RemoveAt(i);
			}
		}
		// Rechecked after removals so the overloaded flag can clear once enough entries expire.
		CheckBacklog();
	}

	public void ClearAll()
	{
		// Expires every pending handle whatever its time, resets the flag directly, and logs the
		// count taken before clearing.
		if (pending.Count != 0)
		{
			int count = pending.Count;
			for (int i = pending.Count - 1; i >= 0; i--)
			{
				Expire(pending[i].Item1);
			}
			pending.Clear();
			overloaded = false;
			log(string.Format(StringTable.baq(), count));
		}
	}

	private void Schedule(int handle, int millisFromNow, string cleanedContext, string persistentContext)
	{
		// Non-positive handles are never queued. The failure is logged once per cleanedContext,
		// and that context carries the ped or asset handle.
		if (handle <= 0)
		{
			ReportOnce(cleanedContext, StringTable.baR() + persistentContext);
			return;
		}
		// Lifetime is at least MinLifetimeMs, so a millis of 0 or less from ApplyToPed still waits
		// 500 ms.
		int expiresAt = clock() + Math.Max(MinLifetimeMs, millisFromNow);
		pending.Add((handle, expiresAt));
		CheckBacklog();
	}

	private void Expire(int handle)
	{
		if (handle <= 0)
		{
			return;
		}
		try
		{
			// A false result is logged under one fixed key, so only the first such handle is ever
			// reported.
			if (!Function.Call<bool>((Hash)3231987544506158309uL, (InputArgument)handle))
			{
				ReportOnce(StringTable.bar(), string.Format(StringTable.baS(), handle));
			}
		}
		catch (Exception arg)
		{
			ReportFailure(StringTable.bas(), arg, string.Format(StringTable.baT(), handle));
		}
	}

	/// <summary>
	/// Example: reaching 64 pending logs once; the flag then stays set down to 17 and clears at 16
	/// with a second log.
	/// </summary>
	private void CheckBacklog()
	{
		if (!overloaded && pending.Count >= BacklogHigh)
		{
			overloaded = true;
			log(string.Format(StringTable.bat(), pending.Count) + string.Format(StringTable.BZv(), BacklogHigh));
		}
		else if (overloaded && pending.Count <= BacklogLow)
		{
			overloaded = false;
			log(string.Format(StringTable.baU(), pending.Count));
		}
	}

	private void ReportFailure(string cleanedContext, Exception exception, string persistentContext)
	{
		// The key joins the context and the exception type, so a repeat of the same type in the
		// same context is silent, while a different type still logs.
		string reportKey = cleanedContext + StringTable.FA() + exception.GetType().FullName;
		ReportOnce(reportKey, StringTable.bau() + cleanedContext + StringTable.baV() + persistentContext + StringTable.bav() + exception.GetType().Name + StringTable.Hr() + exception.Message);
	}

	private void ReportOnce(string key, string message)
	{
		if (reportedKeys.Add(key))
		{
			log(message);
		}
	}
}
/// <summary>
/// Stateless filters; each one returns false for a null or no-longer-existing entity instead of
/// throwing.
/// </summary>
internal static class VehicleChecks
{
	public static bool IsExcludedModel(Vehicle vehicle)
	{
		if ((Entity)(object)vehicle == (Entity)null || !((PoolObject)vehicle).Exists())
		{
			return false;
		}
		// Model.Hash is cast to uint so it can be compared with the unsigned values listed.
		return (uint)((Entity)vehicle).Model.Hash switch
		{
			456714581u => true, 
			741586030u => true, 
			1127131465u => true, 
			1912215274u => true, 
			1922257928u => true, 
			2046537925u => true, 
			2321795001u => true, 
			2515846680u => true, 
			2611638396u => true, 
			2647026068u => true, 
			2667966721u => true, 
			2758042359u => true, 
			_ => false, 
		};
	}

	public static bool IsPlayerVehicle(Vehicle vehicle)
	{
		if ((Entity)(object)vehicle == (Entity)null || !((PoolObject)vehicle).Exists())
		{
			return false;
		}
		Ped character = Game.Player.Character;
		if ((Entity)(object)character == (Entity)null || !((PoolObject)character).Exists())
		{
			return false;
		}
		if (character.IsInVehicle(vehicle))
		{
			return true;
		}
		// A vehicle the player has left still counts if it is their last vehicle; a missing last
		// vehicle gives false.
		Vehicle lastVehicle = character.LastVehicle;
		if ((Entity)(object)lastVehicle != (Entity)null && ((PoolObject)lastVehicle).Exists())
		{
			return ((PoolObject)lastVehicle).Handle == ((PoolObject)vehicle).Handle;
		}
		return false;
	}

	public static bool IsTransportingSuspect(Ped ped, List<Interaction> interactions)
	{
		if ((Entity)(object)ped == (Entity)null || !((PoolObject)ped).Exists())
		{
			return false;
		}
		if (interactions == null)
		{
			return false;
		}
		int handle = ((PoolObject)ped).Handle;
		foreach (Interaction interaction in interactions)
		{
			// Only interactions whose ArrestState, compared as an integer, is 4 or above are
			// considered.
			if (interaction == null || (int)interaction.ArrestState < 4)
			{
				continue;
			}
			Vehicle transportVehicle = interaction.TransportVehicle;
			if ((Entity)(object)transportVehicle != (Entity)null && ((PoolObject)transportVehicle).Exists())
			{
				// The transport driver matches by handle even if not seated; any other ped must be
				// inside the transport vehicle, and both checks need that vehicle to exist.
				if ((Entity)(object)interaction.TransportDriver != (Entity)null && ((PoolObject)interaction.TransportDriver).Handle == handle)
				{
					return true;
				}
				if (ped.IsInVehicle(transportVehicle))
				{
					return true;
				}
			}
		}
		return false;
	}

	public static bool IsDrivableClass(Vehicle vehicle)
	{
		if ((Entity)(object)vehicle == (Entity)null || !((PoolObject)vehicle).Exists() || !vehicle.IsDriveable)
		{
			return false;
		}
		// Vehicles that pass the driveable check count unless their class is one of those listed.
		return vehicle.ClassType switch
		{
			VehicleClass.Industrial => false, 
			VehicleClass.Utility => false, 
			VehicleClass.Cycles => false, 
			VehicleClass.Boats => false, 
			VehicleClass.Helicopters => false, 
			VehicleClass.Planes => false, 
			VehicleClass.Service => false, 
			VehicleClass.Emergency => false, 
			VehicleClass.Military => false, 
			VehicleClass.Commercial => false, 
			VehicleClass.Trains => false, 
			_ => true, 
		};
	}
}
/// <summary>
/// Keeps per-cell caches of ped and vehicle arrays keyed by snapped position, plus counters that
/// are updated and reported only while diagnostics are enabled.
/// </summary>
internal sealed class SpatialSampler
{
	private sealed class CellEntry<T>
	{
		public T[] Items;

		public int SampleCount;

		public float Radius;

		public Vector3 Center;
	}

	private sealed class CellStats
	{
		public int ValidCount;

		public int InvalidCount;

		public int NearCount;

		public int FarCount;

		public int Total()
		{
			return ValidCount + InvalidCount;
		}

		public void Reset()
		{
			ValidCount = 0;
			InvalidCount = 0;
			NearCount = 0;
			FarCount = 0;
		}
	}

	private const int CellLifetimeMs = 500;

	private const int ReportIntervalMs = 30000;

	private const int CellLimit = 10;

	private const float CellSize = 5f;

	private readonly Func<int> clock;

	private readonly Func<Vector3, float, Ped[]> pedCandidates;

	private readonly Func<Vector3, float, Vehicle[]> vehicleCandidates;

	private readonly Func<bool> diagnosticsEnabled;

	private readonly Action<string> log;

	private readonly Dictionary<Vector3, CellEntry<Ped>> pedCells = new Dictionary<Vector3, CellEntry<Ped>>();

	private readonly Dictionary<Vector3, CellEntry<Vehicle>> vehicleCells = new Dictionary<Vector3, CellEntry<Vehicle>>();

	private int nextReportTime;

	private readonly CellStats pedStats = new CellStats();

	private readonly CellStats vehicleStats = new CellStats();

	public SpatialSampler(Func<int> now, Func<Vector3, float, Ped[]> getPedCandidates, Func<Vector3, float, Vehicle[]> getVehicleCandidates, Func<bool> isDiagnosticsEnabled, Action<string> logAction)
	{
		clock = now ?? throw new ArgumentNullException(StringTable.BZL());
		pedCandidates = getPedCandidates ?? throw new ArgumentNullException(StringTable.baW());
		vehicleCandidates = getVehicleCandidates ?? throw new ArgumentNullException(StringTable.baw());
		diagnosticsEnabled = isDiagnosticsEnabled ?? throw new ArgumentNullException(StringTable.baX());
		log = logAction ?? throw new ArgumentNullException(StringTable.aHx());
	}

	/// <summary>
	/// Rounds each axis to the nearest multiple of 5, so (7.4, 2.6, -3) snaps to (5, 5, -5);
	/// Math.Round rounds halves to even, so 12.5 snaps to 10.
	/// </summary>
	private static Vector3 Snap(Vector3 position)
	{
		return new Vector3((float)Math.Round(position.X / 5f) * 5f, (float)Math.Round(position.Y / 5f) * 5f, (float)Math.Round(position.Z / 5f) * 5f);
	}

	/// <summary>
	/// The counting helpers read diagnosticsEnabled on every call, so counting stops as soon as it
	/// turns off.
	/// </summary>
	private void CountValid(CellStats snapshot)
	{
		if (diagnosticsEnabled())
		{
			snapshot.ValidCount++;
		}
	}

	private void CountInvalid(CellStats snapshot)
	{
		if (diagnosticsEnabled())
		{
			snapshot.InvalidCount++;
		}
	}

	private void CountProximity(CellStats snapshot, bool reused)
	{
		if (diagnosticsEnabled())
		{
			if (reused)
			{
				snapshot.NearCount++;
			}
			else
			{
				snapshot.FarCount++;
			}
		}
	}

	private void MaybeReport(int now)
	{
		if (!diagnosticsEnabled())
		{
			return;
		}
		// The first enabled call only arms the timer, so the first report comes 30000 ms after
		// diagnostics are first seen on.
		if (nextReportTime == 0)
		{
			nextReportTime = now + ReportIntervalMs;
		}
		else if (now >= nextReportTime)
		{
			Report(StringTable.bax(), pedStats, pedCells.Count);
			Report(StringTable.baY(), vehicleStats, vehicleCells.Count);
			// Counters reset after each report so each report covers one interval, while the cell
			// counts come from the caches as they stand.
			pedStats.Reset();
			vehicleStats.Reset();
			nextReportTime = now + ReportIntervalMs;
		}
	}

	private void Report(string kind, CellStats stats, int cacheCount)
	{
		if (stats.Total() != 0)
		{
			// The integer percentage truncates, so 2 valid out of 3 gives 66; a zero total was
			// skipped above.
			int validPercent = stats.ValidCount * 100 / stats.Total();
			log(string.Format(StringTable.bay(), kind, stats.Total(), stats.ValidCount) + string.Format(StringTable.baZ(), stats.InvalidCount, validPercent) + string.Format(StringTable.baz(), stats.NearCount) + string.Format(StringTable.bBA(), stats.FarCount, cacheCount));
		}
	}
}
/// <summary>
/// Allows an action on a target only after it has been faced for firstDelay and when its per-handle
/// cooldown has passed.
/// </summary>
internal sealed class CooldownGate
{
	/// <summary>
	/// Maps a handle to the time it may succeed again; entries are overwritten, never pruned, and
	/// only Reset empties the map.
	/// </summary>
	private readonly Dictionary<int, int> cooldowns = new Dictionary<int, int>();

	/// <summary>
	/// -1 means no target; failing to face the target resets it, so the delay starts over.
	/// </summary>
	private int currentTarget = -1;

	private int targetSince;

	public bool TryAcquire(Ped ped, Ped target, int now, int firstDelay, int cooldown, float viewAngle)
	{
		if ((Entity)(object)target == (Entity)null || !((PoolObject)target).Exists() || !IsFacingTarget(ped, target, viewAngle))
		{
			currentTarget = -1;
			return false;
		}
		if (((PoolObject)target).Handle != currentTarget)
		{
			currentTarget = ((PoolObject)target).Handle;
			targetSince = now;
		}
		// The target must stay in view for firstDelay ms before any attempt counts; switching to
		// another handle restarts this wait.
		if (now - targetSince < firstDelay)
		{
			return false;
		}
		if (cooldowns.TryGetValue(((PoolObject)target).Handle, out var value) && now < value)
		{
			return false;
		}
		// Success arms the cooldown at once; with now 1000 and cooldown 5000 the same target
		// is refused until 6000.
		cooldowns[((PoolObject)target).Handle] = now + cooldown;
		return true;
	}

	public void Reset()
	{
		cooldowns.Clear();
		// targetSince is left unchanged; the next target is new against -1, so it is overwritten
		// then.
		currentTarget = -1;
	}

	/// <summary>
	/// dotThreshold is compared against a cosine, so 1 means straight ahead and 0 means within 90
	/// degrees either side.
	/// </summary>
	public static bool IsFacingTarget(Ped ped, Ped target, float dotThreshold)
	{
		if ((Entity)(object)ped == (Entity)null || !((PoolObject)ped).Exists() || (Entity)(object)target == (Entity)null || !((PoolObject)target).Exists())
		{
			return false;
		}
		Vector3 toTarget = ((Entity)target).Position - ((Entity)ped).Position;
		toTarget.Z = 0f;
		// A target within 0.1 units horizontally counts as faced, since it has no usable
		// direction.
		if (toTarget.LengthSquared() < 0.01f)
		{
			return true;
		}
		// The flattened camera direction is used first; if it is near zero the ped's forward
		// vector stands in, and if that is also near zero the check passes.
		Vector3 direction = GameplayCamera.Direction;
		direction.Z = 0f;
		if (direction.LengthSquared() < 0.01f)
		{
			direction = ((Entity)ped).ForwardVector;
			direction.Z = 0f;
		}
		if (direction.LengthSquared() < 0.01f)
		{
			return true;
		}
		// Both vectors are normalized, so the dot product is the cosine of the horizontal angle
		// between the view direction and the target.
		return Vector3.Dot(direction.Normalized, toTarget.Normalized) >= dotThreshold;
	}
}
