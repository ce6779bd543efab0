/*
 * Drives one shooter ped through a scripted execution of a victim: walk into place, play a clip,
 * fire one scripted shot at a chosen phase, then finish. OnEnter picks a ShotProfile, either from
 * a tuning index or automatically from the weapon and from whether the shooter stands in front of
 * the victim. It then equips the weapon and builds a PedAligner. Each tick, Process validates both
 * peds and runs UpdateApproach until aligned and loaded, then UpdateAnimation, which calls
 * FireShot once and ends through FinishAfterShot or Abort. Progress is shared through handles and
 * flags on the Interaction and, for gang-versus-gang runs, a store token. OnExit restores the
 * victim and releases assets.
 */
namespace App.Hostage;

using Animations;
using GTA;
using GTA.Math;
using GTA.Native;
using GTA.UI;
using InteractV.Configuration;
using InteractV.Enums;
using InteractV.Helpers;
using InteractV.Models;
using InteractV.Runtime;
using Localization;
using Support;
using System;
using System.Collections.Generic;
using System.Drawing;

[StateAction("EXECUTION_SHOT")]
[EditorInfo("Execution Shot", "Combat")]
internal sealed partial class ExecutionShotState : StateBase
{
	private const string DefaultAnimDictionary = "random@atmrobberygen";

	private const string DefaultAnimName = "b_atm_mugging";

	private const string DefaultWeaponName = "WEAPON_PISTOL";

	private const int AnimFlags = 48;

	private const float DefaultPlaybackRate = 1f;

	/// <summary>
	/// Largest horizontal distance the victim may move from where it stood at OnEnter before the
	/// shot; Process aborts beyond it.
	/// </summary>
	private const float MaxVictimDrift = 0.35f;

	public const int MaxSearchAttempts = 10;

	private readonly GTA.Ped victim;

	private readonly Config config;

	private readonly Interaction interaction;

	private readonly string defaultAnimDictionary;

	private readonly string defaultAnimName;

	private readonly string weaponName;

	private readonly int shotDamage;

	private readonly float defaultApproachDistance;

	private readonly float startPhase;

	private readonly float defaultFirePhase;

	private readonly float defaultEndPhase;

	private readonly float playbackRate;

	private readonly float defaultHeadingOffset;

	/// <summary>
	/// The per-run working values below are set in OnEnter from the chosen profile and tuning
	/// overrides, not from the constructor defaults directly.
	/// </summary>
	private string animDictionary;

	private string animName;

	private float approachDistance;

	private float firePhase;

	private float endPhase;

	private float headingOffset;

	private Vector3 spotOffset;

	/// <summary>
	/// Built at the end of a successful OnEnter; UpdateApproach aborts if it is still null, as
	/// after an early abort.
	/// </summary>
	private PedAligner aligner;

	private uint weaponHash;

	/// <summary>
	/// Switches Process from the approach stage to the animation stage.
	/// </summary>
	private bool animStarted;

	/// <summary>
	/// Stays false until the clip is first reported playing, so a clip that has not started yet is
	/// not mistaken for one that ended.
	/// </summary>
	private bool animSeenPlaying;

	/// <summary>
	/// Set once the start phase is reached and the playback rate applied; firing and the end check
	/// both wait for it.
	/// </summary>
	private bool animReleased;

	/// <summary>
	/// Set at the top of FireShot so the shot happens once; after it, the victim's death and
	/// movement no longer abort.
	/// </summary>
	private bool shotFired;

	/// <summary>
	/// Shared by FinishAfterShot and Abort so the closing log is written only once, whichever runs
	/// first.
	/// </summary>
	private bool finished;

	private bool useGangStore;

	/// <summary>
	/// Store generation taken right after Start, so MarkTriggered and Deactivate refer to this run.
	/// </summary>
	private int storeToken;

	/// <summary>
	/// The victim's own BlockPermanentEvents value, put back in OnExit.
	/// </summary>
	private bool victimBlockedEventsBefore;

	private bool victimLocked;

	private Vector3 victimStartPosition;

	public static string[] GetStatusTexts()
	{
		return StatusTexts;
	}

	public override string DisplayName => StringTable.CeS();

	public override Color DebugColor => Color.DarkRed;

	/// <summary>
	/// Inputs are normalised once: blank names fall back to StringTable entries, damage is at least
	/// 1, approach at least 0.4, phases go through ClampPhase and the rate is at least 0.05. For
	/// example, playbackRate 0 becomes 0.05 and firePhase 1.2 becomes 0.99.
	/// </summary>
	public ExecutionShotState(GTA.Ped actor, int pedHandle, GTA.Ped victim, Config config, string animDictionary = "random@atmrobberygen", string animName = "b_atm_mugging", string shooterWeaponName = "WEAPON_PISTOL", int shotDamage = 1000, float approachDistance = 1f, float startPhase = 0f, float firePhase = 0.5f, float endPhase = 0.95f, float playbackRate = 1f, float headingOffset = 0f, Interaction interaction = null)
		: base(actor, pedHandle)
	{
		this.victim = victim;
		this.config = config;
		this.interaction = interaction;
		this.defaultAnimDictionary = (string.IsNullOrWhiteSpace(animDictionary) ? StringTable.bcX() : animDictionary.Trim());
		this.defaultAnimName = (string.IsNullOrWhiteSpace(animName) ? StringTable.bcx() : animName.Trim());
		this.weaponName = (string.IsNullOrWhiteSpace(shooterWeaponName) ? StringTable.BfJ() : shooterWeaponName.Trim());
		this.shotDamage = Math.Max(1, shotDamage);
		this.defaultApproachDistance = Math.Max(0.4f, approachDistance);
		this.startPhase = ClampPhase(startPhase);
		this.defaultFirePhase = ClampPhase(firePhase);
		this.defaultEndPhase = ClampPhase(endPhase);
		this.playbackRate = Math.Max(0.05f, playbackRate);
		this.defaultHeadingOffset = headingOffset;
		base.CurrentTarget = victim;
	}

	/// <summary>
	/// Picks one pool entry uniformly with a fresh Guid-seeded Random; it does nothing for a
	/// missing ped or an empty pool.
	/// </summary>
	private static void PlayRandomLine(GTA.Ped ped, string[] pool)
	{
		if (ped == null || !ped.Exists() || pool == null || pool.Length == 0)
		{
			return;
		}
		string lineName = pool[new Random(Guid.NewGuid().GetHashCode()).Next(pool.Length)];
		Function.Call(unchecked((Hash)(-8213159594590722974L)), ped.Handle, lineName, StringTable.Ces());
	}

	public override void OnEnter()
	{
		// Bails out before any state is set, so aligner stays null and OnExit has no clip to stop.
		if (!IsAlive(Ped) || !IsAlive(victim))
		{
			Abort(StringTable.CeT());
			return;
		}
		if (interaction != null)
		{
			// Publishes the shooter and clears the fired flag so other code on the interaction can
			// see an execution in progress.
			interaction.ExecutionShooterHandle = Ped.Handle;
			interaction.ExecutionShotHasFired = false;
		}
		if (victim != null && victim.Exists())
		{
			// Saves the victim's setting before overriding it, and records the start position that
			// the drift check in Process measures against.
			victimBlockedEventsBefore = victim.BlockPermanentEvents;
			victim.BlockPermanentEvents = true;
			Ped.BlockPermanentEvents = true;
			Function.Call(unchecked((Hash)(-7954516656429786791L)), victim.Handle, -1);
			victimStartPosition = victim.Position;
			victimLocked = true;
			if (interaction != null)
			{
				interaction.ExecutionVictimHandle = victim.Handle;
				DebugUtils.Log(config, string.Format(StringTable.Cet(), Ped.Handle, victim.Handle, victimStartPosition));
			}
		}
		// Gang mode starts the store with a tuning speed cap and keeps its generation as this
		// run's token.
		useGangStore = UsesGangStore();
		if (useGangStore)
		{
			float speedCap = StateTuning.Get(StringTable.aXi());
			interaction.store.Start(interaction, Ped.Handle, victim.Handle, speedCap);
			storeToken = interaction.store.GetGeneration();
			DebugUtils.Log(config, StringTable.CeU() + interaction.store.Describe());
		}
		// The tuning index is rounded; anything outside 0..9, such as -1, means choose
		// automatically.
		int profileIndex = (int)Math.Round(StateTuning.Get(StringTable.Uf()));
		// The horizontal vector from victim to shooter is compared with the victim's forward
		// vector; a shooter straight behind gives 180 degrees, so inFront is false.
		Vector3 toShooter = Ped.Position - victim.Position;
		toShooter.Z = 0f;
		bool inFront = Vector3.Angle(toShooter, victim.ForwardVector) < 85f;
		weaponHash = Function.Call<uint>(unchecked((Hash)(-3292914402564945716L)), weaponName);
		uint currentWeapon = (uint)Ped.Weapons.Current.Hash;
		// The shooter's current weapon is kept when the classifier accepts it; otherwise a pistol
		// is used.
		if (WeaponClassifier.IsUsableWeapon((WeaponHash)currentWeapon))
		{
			weaponHash = currentWeapon;
		}
		else
		{
			weaponHash = (uint)WeaponHash.Pistol;
		}
		bool specificWeapon = WeaponClassifier.IsSpecificWeapon((WeaponHash)weaponHash);
		if (profileIndex < 0 || profileIndex >= ShotProfiles.Length)
		{
			Random random = new Random(Guid.NewGuid().GetHashCode());
			// Specific weapons use profile 9 in front and 8 behind, switching to the other if
			// disabled; if both are disabled the first pick is used anyway.
			if (specificWeapon)
			{
				int candidate = ((!inFront) ? 8 : 9);
				if (!ShotProfiles[candidate].IsEnabled)
				{
					candidate = ((!inFront) ? 9 : 8);
					if (!ShotProfiles[candidate].IsEnabled)
					{
						candidate = ((!inFront) ? 8 : 9);
					}
				}
				profileIndex = candidate;
			}
			else
			{
				List<int> list = new List<int>();
				// Other weapons choose randomly among enabled profiles on the matching side: odd
				// indices in front, even behind. If none are enabled they choose from any enabled
				// profile 0..7, and failing that they use 3 or 2.
				int[] indices = ((!inFront) ? new int[4] { 0, 2, 4, 6 } : new int[4] { 1, 3, 5, 7 });
				foreach (int index in indices)
				{
					if (ShotProfiles[index].IsEnabled)
					{
						list.Add(index);
					}
				}
				if (list.Count == 0)
				{
					for (int j = 0; j < 8; j++)
					{
						if (ShotProfiles[j].IsEnabled)
						{
							list.Add(j);
						}
					}
				}
				profileIndex = ((list.Count <= 0) ? (inFront ? 3 : 2) : list[random.Next(list.Count)]);
			}
		}
		else if (profileIndex == 8 || profileIndex == 9)
		{
			if (!specificWeapon)
			{
				weaponHash = (uint)WeaponHash.PumpShotgun;
			}
		}
		else if (specificWeapon)
		{
			weaponHash = (uint)WeaponHash.Pistol;
		}
		string chosenDict = defaultAnimDictionary;
		string chosenClip = defaultAnimName;
		float chosenDistance = defaultApproachDistance;
		float chosenFirePhase = defaultFirePhase;
		float chosenEndPhase = defaultEndPhase;
		float chosenHeading = defaultHeadingOffset;
		Vector3 chosenOffset = PositionHelper.CameraOffsetLow;
		bool mirrored = false;
		if (profileIndex >= 0 && profileIndex < ShotProfiles.Length)
		{
			ShotProfile profile = ShotProfiles[profileIndex];
			chosenDict = profile.AnimDictionary;
			chosenClip = profile.AnimName;
			chosenDistance = profile.ApproachDistance;
			// The fire phase is drawn uniformly between MinFireDistance and MaxFireDistance; for
			// every listed profile max equals min, so for example profile 2 fires at 0.45.
			chosenFirePhase = ((profile.MaxFireDistance > profile.MinFireDistance) ? ((float)((double)profile.MinFireDistance + (new Random(Guid.NewGuid().GetHashCode()).NextDouble() * (double)(profile.MaxFireDistance - profile.MinFireDistance)))) : profile.MinFireDistance);
			chosenEndPhase = profile.AbortDistance;
			chosenHeading = profile.HeadingOffset;
			chosenOffset = profile.SpotOffset;
			mirrored = profile.Mirrored;
		}
		// Tuning overrides apply only when meaningful: a heading whose magnitude is above 0.01 and
		// a distance above 0.1, so 0 keeps the profile's value.
		float headingOverride = StateTuning.Get(StringTable.UV());
		if (Math.Abs(headingOverride) > 0.01f)
		{
			chosenHeading = headingOverride;
		}
		float distanceOverride = StateTuning.Get(StringTable.Uu());
		if (distanceOverride > 0.1f)
		{
			chosenDistance = distanceOverride;
		}
		animDictionary = chosenDict;
		animName = chosenClip;
		approachDistance = chosenDistance;
		firePhase = chosenFirePhase;
		endPhase = chosenEndPhase;
		headingOffset = chosenHeading;
		spotOffset = chosenOffset;
		// The dictionary name must pass this native check, or the state aborts before any asset is
		// requested.
		if (!Function.Call<bool>((Hash)3288925407143094625L, animDictionary))
		{
			Abort(StringTable.Ceu() + animDictionary + StringTable.TextSlot7());
			return;
		}
		// A zero or non-firearm hash is replaced by a pistol and logged.
		if (weaponHash == 0 || !WeaponClassifier.IsFirearm((WeaponHash)weaponHash))
		{
			uint previousWeapon = weaponHash;
			weaponHash = (uint)WeaponHash.Pistol;
			DebugUtils.Log(config, string.Format(StringTable.CeV(), Ped.Handle, weaponName, previousWeapon) + StringTable.Cev());
		}
		// Asset requests and weapon setup; UpdateApproach re-issues the first two each tick until
		// both report loaded.
		Function.Call(unchecked((Hash)(-3189321952077349130L)), animDictionary);
		Function.Call((Hash)6071771004139350467L, weaponHash, 31, 0);
		Function.Call(unchecked((Hash)(-4679285206957010997L)), Ped.Handle, weaponHash, 12, false, true);
		Function.Call(unchecked((Hash)(-5911376166256149492L)), Ped.Handle, weaponHash, true);
		Function.Call((Hash)514998932744280688L, Ped.Handle, true, false, false, false);
		BlockPermanentEventsForState();
		// Mirrored profiles put the shooter on the positive side. Profile 1 (mirrored, 1.0) gives
		// the aligner +1, and profile 0 gives -1.
		float side = (mirrored ? 1f : (-1f));
		aligner = new PedAligner(Ped, victim, side * approachDistance, false, 0f, 1f, true, 0f, headingOffset, 0f, false, false);
		base.Status = ((side > 0f) ? StringTable.Cew() : StringTable.CeW());
		DebugUtils.Log(config, string.Format(StringTable.CeX(), Ped.Handle, victim.Handle) + string.Format(StringTable.Cex(), animDictionary, animName, weaponHash, shotDamage) + string.Format(StringTable.CeY(), approachDistance, headingOffset) + string.Format(StringTable.Cey(), spotOffset.X, spotOffset.Y, spotOffset.Z) + string.Format(StringTable.CeZ(), startPhase, firePhase) + string.Format(StringTable.Cez(), endPhase, playbackRate));
		// The order startPhase < firePhase < endPhase is only reported, not corrected; the
		// defaults 0, 0.5, 0.95 pass.
		if (startPhase >= firePhase || firePhase >= endPhase)
		{
			DebugUtils.Log(config, string.Format(StringTable.CFA(), startPhase) + string.Format(StringTable.CFa(), firePhase, endPhase));
		}
	}

	public override bool CheckCompletion()
	{
		return IsDone;
	}

	/// <summary>
	/// Runs every tick until IsDone. Before the shot it aborts if the victim died, ragdolled or
	/// drifted: moving 0.3 and 0.2 on X and Y gives about 0.36, which exceeds 0.35.
	/// </summary>
	public override void Process()
	{
		if (IsDone)
		{
			return;
		}
		if (Ped == null || !Ped.Exists() || Ped.IsDead)
		{
			Abort(StringTable.CFB());
			return;
		}
		if (victim == null || !victim.Exists())
		{
			Abort(StringTable.CFb());
			return;
		}
		if (!shotFired && victim.IsDead)
		{
			Abort(StringTable.CFC());
			return;
		}
		if (!shotFired && victimLocked)
		{
			bool isRagdoll = victim.IsRagdoll;
			Vector3 position = victim.Position;
			float dx = position.X - victimStartPosition.X;
			float dy = position.Y - victimStartPosition.Y;
			float drift = (float)Math.Sqrt(dx * dx + dy * dy);
			if (isRagdoll || drift > MaxVictimDrift)
			{
				Abort(string.Format(StringTable.CFc(), isRagdoll, drift));
				return;
			}
		}
		DrawDebug();
		if (!animStarted)
		{
			UpdateApproach();
		}
		else
		{
			UpdateAnimation();
		}
	}

	/// <summary>
	/// Waits while the aligner is moving, then waits for the dictionary and weapon asset to load,
	/// re-requesting them each tick. Only then does it start the clip, set animStarted and play
	/// both voice lines.
	/// </summary>
	private void UpdateApproach()
	{
		if (aligner == null)
		{
			Abort(StringTable.CFD());
			return;
		}
		PedAligner.Status status = aligner.Update();
		if (status == PedAligner.Status.Failed)
		{
			Abort(StringTable.CFd() + aligner.FailureReason);
			return;
		}
		if (status == PedAligner.Status.Moving)
		{
			base.Status = string.Format(StringTable.CFE(), aligner.DistanceToSpot);
			return;
		}
		bool dictLoaded = Function.Call<bool>(unchecked((Hash)(-3444786327252301684L)), animDictionary);
		bool weaponLoaded = Function.Call<bool>((Hash)3955096325251305710L, weaponHash);
		if (!dictLoaded || !weaponLoaded)
		{
			Function.Call(unchecked((Hash)(-3189321952077349130L)), animDictionary);
			Function.Call((Hash)6071771004139350467L, weaponHash, 31, 0);
			base.Status = StringTable.CFe();
			return;
		}
		Ped.Task.ClearAll();
		// The shooter faces relative to the victim: victim heading 30 with offset 180 gives 210.
		Ped.Heading = victim.Heading + headingOffset;
		Function.Call(unchecked((Hash)(-5911376166256149492L)), Ped.Handle, weaponHash, true);
		Function.Call((Hash)514998932744280688L, Ped.Handle, true, false, false, false);
		Function.Call(unchecked((Hash)(-1565002832890405996L)), Ped.Handle, animDictionary, animName, 8f, -8f, -1, AnimFlags, 0f, false, false, false);
		animStarted = true;
		base.Status = StringTable.CFF();
		PlayRandomLine(victim, VictimLines);
		PlayRandomLine(Ped, ShooterLines);
		DebugUtils.Log(config, string.Format(StringTable.CFf(), Ped.Handle, victim.Handle) + string.Format(StringTable.CFG(), aligner.PoseReport(), Ped.Heading));
	}

	/// <summary>
	/// Reads the playing flag and phase each tick. Until the clip has been seen playing, only the
	/// status text is updated.
	/// </summary>
	private void UpdateAnimation()
	{
		bool isPlaying = Function.Call<bool>((Hash)2237014829242392265L, Ped.Handle, animDictionary, animName, 3);
		float phase = Function.Call<float>((Hash)3777817843249745730L, Ped.Handle, animDictionary, animName);
		if (isPlaying)
		{
			animSeenPlaying = true;
		}
		if (!animReleased && animSeenPlaying)
		{
			// If a start phase is set and the clip is behind it, the clip is jumped to startPhase
			// and rechecked next tick before release.
			if (startPhase > 0f && phase < startPhase)
			{
				Function.Call((Hash)4938129207985637751L, Ped.Handle, animDictionary, animName, startPhase);
				Function.Call((Hash)2941309488218838902L, Ped.Handle, animDictionary, animName, playbackRate);
				base.Status = string.Format(StringTable.CFg(), phase, startPhase);
				return;
			}
			animReleased = true;
			Function.Call((Hash)2941309488218838902L, Ped.Handle, animDictionary, animName, playbackRate);
			DebugUtils.Log(config, string.Format(StringTable.CFH(), Ped.Handle, phase) + string.Format(StringTable.CFh(), playbackRate));
		}
		// The shot fires on the first tick the phase reaches firePhase, even if it passed it
		// within one tick.
		if (animReleased && !shotFired && phase >= firePhase)
		{
			FireShot(phase);
		}
		base.Status = string.Format(StringTable.CFI(), phase);
		// Reaching endPhase finishes normally; a clip that stops early aborts if no shot was
		// fired, otherwise it finishes.
		if (animReleased && phase >= endPhase)
		{
			FinishAfterShot(StringTable.CFi(), phase);
		}
		else if (animSeenPlaying && !isPlaying)
		{
			if (!shotFired)
			{
				Abort(string.Format(StringTable.CFJ(), phase, firePhase));
			}
			else
			{
				FinishAfterShot(StringTable.CFj(), phase);
			}
		}
	}

	/// <summary>
	/// shotFired is set first so the shot is never repeated. The victim is left at 1 health before
	/// the scripted bullet; the old health is kept only for the log.
	/// </summary>
	private void FireShot(float phase)
	{
		shotFired = true;
		int health = victim.Health;
		victim.Health = 1;
		Function.Call(unchecked((Hash)(-5681229974298341846L)), victim.Handle, true);
		Vector3 muzzle = GetMuzzlePosition();
		string actualBone;
		Vector3 target = ResolveTarget(muzzle, out actualBone);
		Vector3 offset = target - muzzle;
		// When the muzzle is within 0.25 of the target, it is moved 0.4 back along the shooter's
		// forward vector so the bullet has length.
		if (offset.Length() < 0.25f)
		{
			muzzle = target - Ped.ForwardVector * 0.4f;
		}
		Function.Call(unchecked((Hash)(-7592965275345899078L)), Ped.Handle, target.X, target.Y, target.Z, true);
		if (interaction != null)
		{
			interaction.ExecutionShotHasFired = true;
			if (useGangStore)
			{
				interaction.store.MarkTriggered(storeToken);
			}
		}
		Function.Call(unchecked((Hash)(-8757719191175270612L)), muzzle.X, muzzle.Y, muzzle.Z, target.X, target.Y, target.Z, shotDamage, true, weaponHash, Ped.Handle, true, false, -1f);
		Function.Call(unchecked((Hash)(-9119954714307594949L)), victim.Handle, 0, 100f, 100f, 0);
		Function.Call((Hash)4142248062138081155L, victim.Handle, 1, 0f, 0f, 0f, 1f, 1f, 0, true, StringTable.bed());
		Function.Call(unchecked((Hash)(-8937428522558383578L)), victim.Handle, 3, 0f, 0f, 0f, StringTable.bed());
		// The ground height comes from a probe at the target; if the probe fails, the victim's Z
		// is used instead, and the effect is placed 0.02 above it.
		float groundZ = target.Z;
		OutputArgument outGroundZ = new OutputArgument();
		if (Function.Call<bool>(unchecked((Hash)(-3961294264522207957L)), target.X, target.Y, target.Z, outGroundZ, false))
		{
			groundZ = outGroundZ.GetResult<float>();
		}
		else
		{
			groundZ = victim.Position.Z;
		}
		Function.Call(unchecked((Hash)(-5547831890314412627L)), 1010, target.X, target.Y, groundZ + 0.02f, 0f, 0f, -1f, 0f, 1f, 0f, 1.4f, 1.4f, 0.9f, 0f, 0f, 0.9f, -1, 0, 0, 0);
		// One round is removed only when the shooter has ammo left, so the count never goes
		// negative.
		int ammo = Function.Call<int>((Hash)97480644549409105L, Ped.Handle, weaponHash);
		if (ammo > 0)
		{
			Function.Call((Hash)1505728147329083929L, Ped.Handle, weaponHash, ammo - 1);
		}
		DebugUtils.Log(config, string.Format(StringTable.CFK(), Ped.Handle, victim.Handle, phase) + string.Format(StringTable.CFk(), weaponHash, shotDamage, health) + string.Format(StringTable.CFL(), target.X, target.Y, target.Z, actualBone));
	}

	/// <summary>
	/// Starts from the right-hand bone and uses the weapon entity's position instead when the
	/// native returns a live handle.
	/// </summary>
	private Vector3 GetMuzzlePosition()
	{
		Vector3 position = Ped.Bones[Bone.SkelRightHand].Position;
		int weaponHandle = Function.Call<int>((Hash)4267453750986192380L, Ped.Handle);
		Entity weaponEntity = ((weaponHandle == 0) ? null : Entity.FromHandle(weaponHandle));
		if (weaponEntity != null && weaponEntity.Exists())
		{
			position = weaponEntity.Position;
		}
		return position;
	}

	/// <summary>
	/// The profile's spot offset is replaced by the tuned vector when any component is non-zero.
	/// The placement mode, behind distance and search range also come from tuning, and
	/// PositionHelper does the resolving.
	/// </summary>
	private Vector3 ResolveTarget(Vector3 muzzle, out string actualBone)
	{
		PositionHelper.PlacementMode mode = (PositionHelper.PlacementMode)StateTuning.GetInt(StringTable.Uj());
		Vector3 offset = spotOffset;
		Vector3 tunedOffset = new Vector3(StateTuning.Get(StringTable.aXl()), StateTuning.Get(StringTable.aXN()), StateTuning.Get(StringTable.aXo()));
		if (tunedOffset != Vector3.Zero)
		{
			offset = tunedOffset;
		}
		float offsetDistanceBehind = StateTuning.Get(StringTable.aXQ());
		float groundSearchRange = StateTuning.Get(StringTable.aXr());
		return PositionHelper.ResolveTargetPosition(victim, muzzle, mode, offset, offsetDistanceBehind, groundSearchRange, Ped, out actualBone);
	}

	private void DrawDebug()
	{
		// Runs only for the interaction whose name matches the StringTable entry, or when the
		// debug tuning value is at least 0.5; only the latter also draws the line and head spot.
		if ((interaction == null || !string.Equals(interaction.InteractionName, StringTable.jA(), StringComparison.OrdinalIgnoreCase)) && StateTuning.Get(StringTable.aXT()) < 0.5f)
		{
			return;
		}
		if (!IsAlive(Ped) || !IsAlive(victim))
		{
			return;
		}
		Vector3 muzzle = GetMuzzlePosition();
		string actualBone;
		Vector3 target = ResolveTarget(muzzle, out actualBone);
		Function.Call((Hash)2902427857584726153L, 28, target.X, target.Y, target.Z, 0f, 0f, 0f, 0f, 0f, 0f, 0.015f, 0.015f, 0.015f, 255, 0, 0, 255, false, false, 2, false, 0, 0, false);
		PositionHelper.PlacementMode mode = (PositionHelper.PlacementMode)StateTuning.GetInt(StringTable.Uj());
		int profileIndex = (int)Math.Round(StateTuning.Get(StringTable.Uf()));
		// The label uses the tuning profile index, not the one chosen in OnEnter, so automatic
		// selection shows the fallback text.
		string statusText = ((profileIndex >= 0 && profileIndex < GetStatusTexts().Length) ? GetStatusTexts()[profileIndex] : StringTable.abt());
		string arg;
		if (mode == PositionHelper.PlacementMode.Raycast)
		{
			arg = ((actualBone != null && actualBone.Contains(StringTable.bef())) ? StringTable.beg() : StringTable.beG());
		}
		else if (mode == PositionHelper.PlacementMode.Flat)
		{
			float distanceBehind = StateTuning.Get(StringTable.aXQ());
			float searchRange = StateTuning.Get(StringTable.aXr());
			arg = string.Format(StringTable.beH(), distanceBehind, searchRange);
		}
		else
		{
			Vector3 tuned = new Vector3(StateTuning.Get(StringTable.aXl()), StateTuning.Get(StringTable.aXN()), StateTuning.Get(StringTable.aXo()));
			Vector3 shown = ((tuned != Vector3.Zero) ? tuned : spotOffset);
			arg = string.Format(StringTable.beh(), shown.X, shown.Y, shown.Z);
		}
		Screen.ShowSubtitle(StringTable.CFl() + arg + StringTable.CFM() + statusText, 1);
		if (StateTuning.Get(StringTable.aXT()) >= 0.5f)
		{
			Vector3 head = PositionHelper.GetHeadPosition(victim);
			DebugUtils.DrawLine(muzzle, target, Color.OrangeRed);
			DebugUtils.DrawSpot(head, Color.DeepSkyBlue, 0.06f);
		}
	}

	/// <summary>
	/// Logs once, reports whether the victim died and marks the state done. When the victim is dead
	/// outside gang mode, it clears the shooter handle, requests panic on end and ends a running
	/// scene.
	/// </summary>
	private void FinishAfterShot(string reason, float phase)
	{
		if (!finished)
		{
			finished = true;
			DebugUtils.Log(config, string.Format(StringTable.CFm(), Ped.Handle, victim.Handle) + string.Format(StringTable.CFN(), shotFired, victim.IsDead, victim.Health) + string.Format(StringTable.CFn(), phase, reason));
		}
		base.Status = (victim.IsDead ? StringTable.CFo() : StringTable.CFO());
		IsDone = true;
		if (victim.IsDead && interaction != null && !useGangStore)
		{
			interaction.ExecutionShooterHandle = 0;
			interaction.ForcePanicOnEnd = true;
			if (interaction.SceneExecutor != null && interaction.SceneExecutor.IsRunning)
			{
				interaction.SceneExecutor.End();
			}
		}
	}

	/// <summary>
	/// Marks the state done with a reason, safe even when Ped or victim is null. It clears the
	/// shooter handle only while it still points to this shooter, and deactivates the store only if
	/// no shot was fired.
	/// </summary>
	private void Abort(string reason)
	{
		if (!finished)
		{
			finished = true;
			DebugUtils.Log(config, string.Format(StringTable.CFP(), Ped?.Handle ?? 0, victim?.Handle ?? 0) + string.Format(StringTable.CFp(), shotFired, reason));
		}
		base.Status = StringTable.CFQ() + reason;
		if (interaction != null && interaction.ExecutionShooterHandle == Ped?.Handle)
		{
			interaction.ExecutionShooterHandle = 0;
		}
		if (useGangStore && !shotFired)
		{
			interaction?.store.Deactivate(storeToken);
		}
		IsDone = true;
	}

	/// <summary>
	/// Aborts if neither FinishAfterShot nor Abort ran. Shared handles are cleared only while they
	/// still name these peds, and the victim's saved event setting is restored. The clip native
	/// runs only if the clip was started, and the asset natives run whenever a dictionary or weapon
	/// hash was set.
	/// </summary>
	public override void OnExit()
	{
		if (!finished)
		{
			Abort(StringTable.CFq());
		}
		if (interaction != null && interaction.ExecutionShooterHandle == Ped?.Handle)
		{
			interaction.ExecutionShooterHandle = 0;
		}
		if (interaction != null && interaction.ExecutionVictimHandle == victim?.Handle)
		{
			interaction.ExecutionVictimHandle = 0;
		}
		if (victimLocked && victim != null && victim.Exists())
		{
			victim.BlockPermanentEvents = victimBlockedEventsBefore;
			if (!victim.IsDead)
			{
				DebugUtils.Log(config, string.Format(StringTable.CFR(), Ped?.Handle ?? 0, victim.Handle, victimBlockedEventsBefore));
			}
		}
		victimLocked = false;
		if (Ped != null && Ped.Exists() && animStarted && !string.IsNullOrEmpty(animDictionary) && !string.IsNullOrEmpty(animName))
		{
			Function.Call(unchecked((Hash)(-7494211186245853174L)), Ped.Handle, animDictionary, animName, -4f);
		}
		if (!string.IsNullOrEmpty(animDictionary))
		{
			Function.Call(unchecked((Hash)(-690633835676816890L)), animDictionary);
		}
		if (weaponHash != 0)
		{
			Function.Call(unchecked((Hash)(-6194438418483525380L)), weaponHash);
		}
	}

	/// <summary>
	/// Gang mode needs both gangs set and neither of them Civil.
	/// </summary>
	private bool UsesGangStore()
	{
		if (interaction != null && interaction.GangA != GangId.None && interaction.GangA != GangId.Civil && interaction.GangB != GangId.None)
		{
			return interaction.GangB != GangId.Civil;
		}
		return false;
	}

	private static bool IsAlive(GTA.Ped p)
	{
		if (p != null && p.Exists())
		{
			return !p.IsDead;
		}
		return false;
	}

	/// <summary>
	/// Keeps phases in 0..0.99; for example -0.2 becomes 0 and 1.0 becomes 0.99.
	/// </summary>
	private static float ClampPhase(float v)
	{
		return Math.Max(0f, Math.Min(0.99f, v));
	}

	/// <summary>
	/// Ten profiles. OnEnter treats the even indices 0 to 6 as behind-the-victim and the odd
	/// indices 1 to 7 as in-front variants, and reserves 8 and 9 for specific weapons. Every listed
	/// entry uses end phase 0.95 and a single fire phase.
	/// </summary>
	internal static readonly ShotProfile[] ShotProfiles = new ShotProfile[]
	{
		new ShotProfile(StringTable.bcX(), StringTable.bcx(), 1f, 90f, 0.5f, 0.95f, PositionHelper.CameraOffsetLow, false, true, 0f),
		new ShotProfile(StringTable.bcX(), StringTable.bcx(), 1f, 270f, 0.5f, 0.95f, PositionHelper.CameraOffsetLow, true, true, 0f),
		new ShotProfile(StringTable.arA(), StringTable.CFr(), 0.95f, 0f, 0.45f, 0.95f, PositionHelper.CameraOffsetRight, false, true, 0f),
		new ShotProfile(StringTable.arA(), StringTable.CFS(), 1.05f, 180f, 0.45f, 0.95f, PositionHelper.CameraOffsetLow, true, true, 0f),
		new ShotProfile(StringTable.CFs(), StringTable.CFT(), 1.2f, 0f, 0.5f, 0.95f, PositionHelper.CameraOffsetRight, false, true, 0f),
		new ShotProfile(StringTable.CFs(), StringTable.CFT(), 1.2f, 180f, 0.5f, 0.95f, PositionHelper.CameraOffsetLow, true, true, 0f),
		new ShotProfile(StringTable.CFt(), StringTable.CFU(), 1.1f, 0f, 0.5f, 0.95f, PositionHelper.CameraOffsetRight, false, true, 0f),
		new ShotProfile(StringTable.CFt(), StringTable.CFU(), 1.1f, 180f, 0.5f, 0.95f, PositionHelper.CameraOffsetLow, true, true, 0f),
		new ShotProfile(StringTable.CFu(), StringTable.CFV(), 1f, 0f, 0.4f, 0.95f, PositionHelper.CameraOffsetRight, false, true, 0f),
		new ShotProfile(StringTable.CFu(), StringTable.CFv(), 1.15f, 180f, 0.4f, 0.95f, PositionHelper.CameraOffsetLow, true, true, 0f)
	};

	/// <summary>
	/// Eleven labels indexed by the tuning profile index in DrawDebug, one more than there are
	/// profiles.
	/// </summary>
	public static readonly string[] StatusTexts = new string[]
	{
		StringTable.CFW(), StringTable.CFw(), StringTable.CFX(), StringTable.CFx(), StringTable.CFY(), StringTable.CFy(),
		StringTable.CFZ(), StringTable.CFz(), StringTable.CfA(), StringTable.Cfa(), StringTable.CfB()
	};

	public static readonly string[] FallbackAnimations = new string[]
	{
		StringTable.Cfb(), StringTable.CfC(), StringTable.Cfc(), StringTable.CfD(), StringTable.Cfd(), StringTable.CfE(),
		StringTable.Cfe(), StringTable.CfF(), StringTable.Cff(), StringTable.CfG(), StringTable.Cfg()
	};

	/// <summary>
	/// Pools for PlayRandomLine: this one is spoken by the victim and the next by the shooter when
	/// the clip starts.
	/// </summary>
	private static readonly string[] VictimLines = new string[]
	{
		StringTable.bfC(), StringTable.kd(), StringTable.PT()
	};

	private static readonly string[] ShooterLines = new string[]
	{
		StringTable.kI(), StringTable.CfH(), StringTable.aST(), StringTable.aSo(), StringTable.aMl()
	};
}
