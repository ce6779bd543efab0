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

	private bool active;

	public StatusReporter(Action<string> aaAction)
	{
		log = aaAction;
	}

	public void Refresh(bool aaBusy, int abPendingCount, bool acState)
	{
		// Reporting only applies while busy with something pending or acState set; otherwise the
		// active flag is cleared and the end is logged once.
		if (!aaBusy || (abPendingCount <= 0 && !acState))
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
		// Indices 0 through 8 inclusive are each passed to the same native with false on every
		// refresh while active, not only on the first.
		for (int i = FirstIndex; i <= LastIndex; i++)
		{
			Function.Call((Hash)ControlNativeHash, (InputArgument)i, (InputArgument)false);
		}
		// The log fires only on the transition into the active state, so repeated refreshes do not
		// spam it.
		if (!active)
		{
			active = true;
			log?.Invoke(StringTable.bah() + string.Format(StringTable.baI(), abPendingCount, acState));
		}
	}
}
internal sealed class PedVehicleScanner
{
	private sealed class TrackedEntry
	{
		public Vector3 Position;

		public int LastReportTime;

		public int LastAlertTime;
	}

	private readonly Action<string> log;

	private int nextScanTime;

	private readonly Dictionary<int, TrackedEntry> tracked = new Dictionary<int, TrackedEntry>();

	private const int ScanIntervalMs = 10000;

	private const float ScanRadius = 120f;

	private const float MoveThreshold = 2f;

	private const float SpeedThreshold = 0.6f;

	private const int IdleThresholdMs = 30000;

	private const int AlertCooldownMs = 120000;

	public PedVehicleScanner(Action<string> aaAction)
	{
		log = aaAction ?? throw new ArgumentNullException(StringTable.aHx());
	}

	public void Scan()
	{
		int gameTime = Game.GameTime;
		if (gameTime < nextScanTime)
		{
			return;
		}
		// Scans run at most every 10 s of game time; the next slot is booked before the player
		// check so a missing character also waits the full interval.
		nextScanTime = gameTime + ScanIntervalMs;
		Ped character = Game.Player?.Character;
		if ((Entity)(object)character == (Entity)null || !((PoolObject)character).Exists())
		{
			return;
		}
		Vector3 position = ((Entity)character).Position;
		HashSet<int> hashSet = new HashSet<int>();
		ScanPeds(position, gameTime, hashSet);
		ScanVehicles(position, gameTime, hashSet);
		// Keys are collected first and removed afterwards because a Dictionary cannot be changed
		// while it is being enumerated.
		List<int> list = new List<int>();
		// Entries not seen in this scan are dropped, so an entity that leaves the 120-unit radius
		// or stops qualifying starts fresh if it returns.
		foreach (KeyValuePair<int, TrackedEntry> item in tracked)
		{
			if (!hashSet.Contains(item.Key))
			{
				list.Add(item.Key);
			}
		}
		foreach (int item2 in list)
		{
			tracked.Remove(item2);
		}
	}

	private void ScanPeds(Vector3 aaOrigin, int abNow, HashSet<int> acSeen)
	{
		foreach (Ped val in PedQuery.GetNearbyPeds(aaOrigin, ScanRadius))
		{
			string type;
			if ((Entity)(object)val == (Entity)null || !((PoolObject)val).Exists() || val.IsPlayer || ((Entity)val).IsDead || !((Entity)val).IsPersistent || !ScriptOwnership.IsOwned(val, out type))
			{
				continue;
			}
			acSeen.Add(((PoolObject)val).Handle);
			bool flag = Function.Call<bool>(Hash.IS_ENTITY_A_MISSION_ENTITY, new InputArgument[1] { (Entity)val });
			string mode = string.Format(StringTable.bai(), ((Entity)val).Health, ((Entity)val).MaxHealth, flag ? StringTable.Brm() : StringTable.BrM()) + StringTable.baJ() + (val.IsInVehicle() ? StringTable.Brm() : StringTable.BrM());
			Track(((PoolObject)val).Handle, StringTable.Bjd(), string.Format(StringTable.baj(), ((Entity)val).Model.Hash), ((Entity)val).Position, ((Entity)val).Speed, aaOrigin, abNow, type, mode);
		}
	}

	private void ScanVehicles(Vector3 aaOrigin, int abNow, HashSet<int> acSeen)
	{
		foreach (Vehicle val in PedQuery.GetNearbyVehicles(aaOrigin, ScanRadius))
		{
			string type;
			if ((Entity)(object)val != (Entity)null && ((PoolObject)val).Exists() && !((Entity)val).IsDead && ((Entity)val).IsPersistent && ScriptOwnership.IsOwned(val, out type))
			{
				acSeen.Add(((PoolObject)val).Handle);
				bool flag = Function.Call<bool>(Hash.IS_ENTITY_A_MISSION_ENTITY, new InputArgument[1] { (Entity)val });
				int num = ((((Entity)val.Driver != (Entity)null) && ((PoolObject)val.Driver).Exists()) ? 1 : 0) + val.PassengerCount;
				string mode = StringTable.BrK() + (Function.Call<bool>(unchecked((Hash)(-5894675489681108178L)), new InputArgument[1] { (Entity)val }) ? StringTable.Brm() : StringTable.BrM()) + StringTable.TextSlot51() + string.Format(StringTable.baK(), num, flag ? StringTable.Brm() : StringTable.BrM());
				Track(((PoolObject)val).Handle, StringTable.bak(), val.DisplayName, ((Entity)val).Position, ((Entity)val).Speed, aaOrigin, abNow, type, mode);
			}
		}
	}

	/// <summary>
	/// A new key only records a baseline. Moving over 2 units or having speed above 0.6 resets the
	/// idle clock and clears the alert. Otherwise, after 30 s idle, an alert fires, repeating at
	/// most every 120 s.
	/// </summary>
	private void Track(int aaKey, string abKind, string acName, Vector3 adPosition, float aeSpeed, Vector3 afOrigin, int agNow, string ahType, string aiMode)
	{
		if (!tracked.TryGetValue(aaKey, out var value))
		{
			tracked[aaKey] = new TrackedEntry
			{
				Position = adPosition,
				LastReportTime = agNow
			};
		}
		else if (adPosition.DistanceTo(value.Position) > MoveThreshold || aeSpeed > SpeedThreshold)
		{
			value.Position = adPosition;
			value.LastReportTime = agNow;
			// Zero means no alert yet, so the next idle period alerts as soon as it reaches 30 s.
			value.LastAlertTime = 0;
		}
		else if (agNow - value.LastReportTime >= IdleThresholdMs && (value.LastAlertTime == 0 || agNow - value.LastAlertTime >= AlertCooldownMs))
		{
			value.LastAlertTime = agNow;
			// Idle time is reported in whole seconds, by integer division of the milliseconds.
			log(string.Format(StringTable.baL(), abKind, aaKey, acName, adPosition.X, adPosition.Y, adPosition.Z) + string.Format(StringTable.bal(), adPosition.DistanceTo(afOrigin), aeSpeed) + string.Format(StringTable.baM(), (agNow - value.LastReportTime) / 1000, aiMode, ahType));
		}
	}
}
internal sealed class CooldownManager
{
	private readonly List<(int, int)> pending = new List<(int, int)>();

	private readonly HashSet<string> reportedKeys = new HashSet<string>();

	private const int MinLifetimeMs = 500;

	private const int LifetimePaddingMs = 1000;

	private const int BacklogHigh = 64;

	private const int BacklogLow = 16;

	private readonly Func<int> clock;

	private readonly Action<string> log;

	private bool overloaded;

	public CooldownManager(Func<int> aaNow, Action<string> abLog)
	{
		clock = aaNow ?? throw new ArgumentNullException(StringTable.BZL());
		log = abLog ?? throw new ArgumentNullException(StringTable.aHx());
	}

	public int ApplyToPed(int aaPedHandle, Ped abPed, int acMillis)
	{
		if ((Entity)(object)abPed == (Entity)null || !((PoolObject)abPed).Exists())
		{
			return 0;
		}
		try
		{
			int num = Function.Call<int>((Hash)9212381037151687714uL, (InputArgument)aaPedHandle, (InputArgument)((PoolObject)abPed).Handle, (InputArgument)0f);
			Schedule(num, acMillis, StringTable.bam() + aaPedHandle, string.Format(StringTable.baN(), aaPedHandle, ((PoolObject)abPed).Handle));
			return num;
		}
		catch (Exception arg)
		{
			ReportFailure(StringTable.ban(), arg, string.Format(StringTable.baO(), aaPedHandle, ((PoolObject)abPed).Handle));
			return 0;
		}
	}

	public int ApplyAtPosition(int aaAssetHandle, Vector3 abPosition, float acScale)
	{
		try
		{
			int num = Function.Call<int>(unchecked((Hash)(-2740364146012510743L)), (InputArgument)aaAssetHandle, (InputArgument)abPosition.X, (InputArgument)abPosition.Y, (InputArgument)abPosition.Z, (InputArgument)acScale);
			// Lifetime is scale in seconds plus 1 s padding, with scale floored at 0.5; a scale of
			// 2 gives 3000 ms and a scale of 0.2 gives 1500 ms.
			int num2 = (int)(Math.Max(0.5f, acScale) * 1000f) + LifetimePaddingMs;
			Schedule(num, num2, StringTable.bao() + aaAssetHandle, string.Format(StringTable.baP(), aaAssetHandle, acScale));
			return num;
		}
		catch (Exception arg)
		{
			ReportFailure(StringTable.bap(), arg, string.Format(StringTable.baQ(), aaAssetHandle, acScale));
			return 0;
		}
	}

	public void Tick()
	{
		if (pending.Count == 0)
		{
			return;
		}
		int num = clock();
		// Walking backwards lets RemoveAt run inside the loop without skipping the next entry.
		for (int num2 = pending.Count - 1; num2 >= 0; num2--)
		{
			(int, int) tuple = pending[num2];
			if (tuple.Item2 <= num)
			{
				Expire(tuple.Item1);
				pending.RemoveAt(num2);
			}
		}
		// The backlog is checked again after expiry so the overloaded state can clear once the
		// list drains.
		CheckBacklog();
	}

	public void ClearAll()
	{
		if (pending.Count != 0)
		{
			int count = pending.Count;
			for (int num = pending.Count - 1; num >= 0; num--)
			{
				Expire(pending[num].Item1);
			}
			pending.Clear();
			overloaded = false;
			log(string.Format(StringTable.baq(), count));
		}
	}

	private void Schedule(int aaHandle, int abMillisFromNow, string acCleanedContext, string adPersistentContext)
	{
		// A handle of zero or less is not scheduled; the problem is logged once for its context
		// key.
		if (aaHandle <= 0)
		{
			ReportOnce(acCleanedContext, StringTable.baR() + adPersistentContext);
			return;
		}
		// Every entry lives at least 500 ms whatever delay the caller asks for.
		int item = clock() + Math.Max(MinLifetimeMs, abMillisFromNow);
		pending.Add((aaHandle, item));
		CheckBacklog();
	}

	private void Expire(int aaHandle)
	{
		if (aaHandle <= 0)
		{
			return;
		}
		try
		{
			if (!Function.Call<bool>((Hash)3231987544506158309uL, (InputArgument)aaHandle))
			{
				ReportOnce(StringTable.bar(), string.Format(StringTable.baS(), aaHandle));
			}
		}
		catch (Exception arg)
		{
			ReportFailure(StringTable.bas(), arg, string.Format(StringTable.baT(), aaHandle));
		}
	}

	/// <summary>
	/// There is a gap between the two limits: the warning fires at 64 pending and clears only at 16
	/// or fewer, so counts between them do not toggle it.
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

	private void ReportFailure(string aaCleanedContext, Exception abException, string acPersistentContext)
	{
		// The dedup key is the context plus the exception type, so one context still logs once for
		// each distinct exception type.
		string text = aaCleanedContext + StringTable.FA() + abException.GetType().FullName;
		ReportOnce(text, StringTable.bau() + aaCleanedContext + StringTable.baV() + acPersistentContext + StringTable.bav() + abException.GetType().Name + StringTable.Hr() + abException.Message);
	}

	private void ReportOnce(string aaKey, string abMessage)
	{
		// HashSet.Add returns false for a key already present, so each key is logged at most once
		// for this instance's lifetime, even across ClearAll.
		if (reportedKeys.Add(aaKey))
		{
			log(abMessage);
		}
	}
}
internal static class VehicleChecks
{
	public static bool IsExcludedModel(Vehicle aaVehicle)
	{
		if ((Entity)(object)aaVehicle == (Entity)null || !((PoolObject)aaVehicle).Exists())
		{
			return false;
		}
		return (uint)((Entity)aaVehicle).Model.Hash switch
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

	public static bool IsPlayerVehicle(Vehicle aaVehicle)
	{
		if ((Entity)(object)aaVehicle == (Entity)null || !((PoolObject)aaVehicle).Exists())
		{
			return false;
		}
		Ped character = Game.Player.Character;
		if ((Entity)(object)character == (Entity)null || !((PoolObject)character).Exists())
		{
			return false;
		}
		if (character.IsInVehicle(aaVehicle))
		{
			return true;
		}
		Vehicle lastVehicle = character.LastVehicle;
		if ((Entity)(object)lastVehicle != (Entity)null && ((PoolObject)lastVehicle).Exists())
		{
			// When the player is not inside it, the vehicle still counts as the player's if it is
			// the last vehicle the player used.
			return ((PoolObject)lastVehicle).Handle == ((PoolObject)aaVehicle).Handle;
		}
		return false;
	}

	public static bool IsTransportingSuspect(Ped aaPed, List<Interaction> abInteractions)
	{
		if ((Entity)(object)aaPed == (Entity)null || !((PoolObject)aaPed).Exists())
		{
			return false;
		}
		if (abInteractions == null)
		{
			return false;
		}
		int handle = ((PoolObject)aaPed).Handle;
		foreach (Interaction abInteraction in abInteractions)
		{
			// Only interactions whose ArrestState value is 4 or higher are considered.
			if (abInteraction == null || (int)abInteraction.ArrestState < 4)
			{
				continue;
			}
			Vehicle transportVehicle = abInteraction.TransportVehicle;
			if ((Entity)(object)transportVehicle != (Entity)null && ((PoolObject)transportVehicle).Exists())
			{
				if ((Entity)(object)abInteraction.TransportDriver != (Entity)null && ((PoolObject)abInteraction.TransportDriver).Handle == handle)
				{
					return true;
				}
				if (aaPed.IsInVehicle(transportVehicle))
				{
					return true;
				}
			}
		}
		return false;
	}

	public static bool IsDrivableClass(Vehicle aaVehicle)
	{
		if ((Entity)(object)aaVehicle == (Entity)null || !((PoolObject)aaVehicle).Exists() || !aaVehicle.IsDriveable)
		{
			return false;
		}
		return aaVehicle.ClassType switch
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

	public SpatialSampler(Func<int> aaNow, Func<Vector3, float, Ped[]> abPedCandidates, Func<Vector3, float, Vehicle[]> acVehicleCandidates, Func<bool> adDiagnosticsEnabled, Action<string> aeLog)
	{
		clock = aaNow ?? throw new ArgumentNullException(StringTable.BZL());
		pedCandidates = abPedCandidates ?? throw new ArgumentNullException(StringTable.baW());
		vehicleCandidates = acVehicleCandidates ?? throw new ArgumentNullException(StringTable.baw());
		diagnosticsEnabled = adDiagnosticsEnabled ?? throw new ArgumentNullException(StringTable.baX());
		log = aeLog ?? throw new ArgumentNullException(StringTable.aHx());
	}

	/// <summary>
	/// Positions are rounded to the nearest multiple of 5 on each axis, so (7, -3, 12.4) becomes
	/// (5, -5, 10) and nearby samples share one cell key.
	/// </summary>
	private static Vector3 Snap(Vector3 aaPosition)
	{
		return new Vector3((float)Math.Round(aaPosition.X / 5f) * 5f, (float)Math.Round(aaPosition.Y / 5f) * 5f, (float)Math.Round(aaPosition.Z / 5f) * 5f);
	}

	/// <summary>
	/// Counters only move while diagnostics are on, so the report covers only the time spent
	/// enabled.
	/// </summary>
	private void CountValid(CellStats aaSnapshot)
	{
		if (diagnosticsEnabled())
		{
			aaSnapshot.ValidCount++;
		}
	}

	private void CountInvalid(CellStats aaSnapshot)
	{
		if (diagnosticsEnabled())
		{
			aaSnapshot.InvalidCount++;
		}
	}

	private void CountProximity(CellStats aaSnapshot, bool abReused)
	{
		if (diagnosticsEnabled())
		{
			if (abReused)
			{
				aaSnapshot.NearCount++;
			}
			else
			{
				aaSnapshot.FarCount++;
			}
		}
	}

	private void MaybeReport(int aaNow)
	{
		if (!diagnosticsEnabled())
		{
			return;
		}
		// The first call only starts the 30 s window; nothing is reported until a full interval
		// has passed.
		if (nextReportTime == 0)
		{
			nextReportTime = aaNow + ReportIntervalMs;
		}
		else if (aaNow >= nextReportTime)
		{
			Report(StringTable.bax(), pedStats, pedCells.Count);
			Report(StringTable.baY(), vehicleStats, vehicleCells.Count);
			pedStats.Reset();
			vehicleStats.Reset();
			nextReportTime = aaNow + ReportIntervalMs;
		}
	}

	private void Report(string aaKind, CellStats abStats, int acCacheCount)
	{
		if (abStats.Total() != 0)
		{
			// Integer percentage, truncated: 2 valid out of 3 gives 66. A zero total is skipped
			// above, so there is no division by zero.
			int num = abStats.ValidCount * 100 / abStats.Total();
			log(string.Format(StringTable.bay(), aaKind, abStats.Total(), abStats.ValidCount) + string.Format(StringTable.baZ(), abStats.InvalidCount, num) + string.Format(StringTable.baz(), abStats.NearCount) + string.Format(StringTable.bBA(), abStats.FarCount, acCacheCount));
		}
	}
}
internal sealed class CooldownGate
{
	private readonly Dictionary<int, int> cooldowns = new Dictionary<int, int>();

	/// <summary>
	/// -1 means no target is being watched; TryAcquire resets to it whenever the target is missing,
	/// gone or not in view, so the first-look delay restarts on the next sighting.
	/// </summary>
	private int currentTarget = -1;

	private int targetSince;

	public bool TryAcquire(Ped aaPed, Ped abTarget, int acNow, int adFirstDelay, int aeCooldown, float afViewAngle)
	{
		if ((Entity)(object)abTarget == (Entity)null || !((PoolObject)abTarget).Exists() || !IsFacingTarget(aaPed, abTarget, afViewAngle))
		{
			currentTarget = -1;
			return false;
		}
		if (((PoolObject)abTarget).Handle != currentTarget)
		{
			currentTarget = ((PoolObject)abTarget).Handle;
			targetSince = acNow;
		}
		// The target must stay in view for adFirstDelay ms before any attempt counts; switching to
		// another handle restarts this wait.
		if (acNow - targetSince < adFirstDelay)
		{
			return false;
		}
		// Cooldowns are kept per handle and are never pruned except by Reset, so the dictionary
		// grows with every distinct target acquired.
		if (cooldowns.TryGetValue(((PoolObject)abTarget).Handle, out var value) && acNow < value)
		{
			return false;
		}
		// Success arms the cooldown at once; with acNow 1000 and aeCooldown 5000 the same target
		// is refused until 6000.
		cooldowns[((PoolObject)abTarget).Handle] = acNow + aeCooldown;
		return true;
	}

	public void Reset()
	{
		cooldowns.Clear();
		currentTarget = -1;
	}

	/// <summary>
	/// acDotThreshold is compared against a cosine, so 1 means straight ahead and 0 means within 90
	/// degrees either side.
	/// </summary>
	public static bool IsFacingTarget(Ped aaPed, Ped abPed, float acDotThreshold)
	{
		if ((Entity)(object)aaPed == (Entity)null || !((PoolObject)aaPed).Exists() || (Entity)(object)abPed == (Entity)null || !((PoolObject)abPed).Exists())
		{
			return false;
		}
		Vector3 val = ((Entity)abPed).Position - ((Entity)aaPed).Position;
		// Height is dropped so a target above or below still counts as in view when it is ahead on
		// the ground plane.
		val.Z = 0f;
		// A target almost on top of the ped (under 0.1 units apart) has no usable direction and is
		// treated as faced.
		if (val.LengthSquared() < 0.01f)
		{
			return true;
		}
		Vector3 direction = GameplayCamera.Direction;
		direction.Z = 0f;
		// A camera looking straight up or down has no flat direction, so the ped's own forward
		// vector is used instead.
		if (direction.LengthSquared() < 0.01f)
		{
			direction = ((Entity)aaPed).ForwardVector;
			direction.Z = 0f;
		}
		// If neither direction is usable the check passes rather than blocking interaction.
		if (direction.LengthSquared() < 0.01f)
		{
			return true;
		}
		return Vector3.Dot(direction.Normalized, val.Normalized) >= acDotThreshold;
	}
}
