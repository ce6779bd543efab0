using GTA;
using GTA.Math;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Animations {
	internal static class TextureInfo {
		public const string Version = "1.1.0-beta";

		/// <summary>
		/// Repeats the Version text by hand, so both constants must be updated together.
		/// </summary>
		public const string VersionLabel = "InteractV v1.1.0-beta";
	}

	/// <summary>
	/// The entry points are mangled C++ names. ExactSpelling stops the runtime from also trying A
	/// or W suffixed names, so each name must match the exported symbol exactly.
	/// </summary>
	internal static class Codes {
		/// <summary>
		/// The string marshals as ANSI by default, which matches the const char pointer in the
		/// mangled signature.
		/// </summary>
		[DllImport("ScriptHookV.dll", EntryPoint = "?createTexture@@YAHPEBD@Z", ExactSpelling = true)]
		public static extern Int32 CreateTexture(string texturePath);

		/// <summary>
		/// The mangled signature declares a void return, four ints, then twelve floats. The
		/// parameter types and order here must match it, or the native side reads the arguments
		/// wrongly.
		/// </summary>
		[DllImport("ScriptHookV.dll", EntryPoint = "?drawTexture@@YAXHHHHMMMMMMMMMMMM@Z", ExactSpelling = true)]
		public static extern void DrawTexture(Int32 textureId, Int32 index, Int32 level, Int32 time, Single sizeX, Single sizeY, Single centerX, Single centerY, Single posX, Single posY, Single rotation, Single aspectScale, Single red, Single green, Single blue, Single alpha);
	}

	/// <summary>
	/// Members take implicit values from zero in declaration order. Inserting or reordering one
	/// shifts the numeric value of every later member.
	/// </summary>
	internal enum SlotKind {
		Alpha,

		AlphaAlt,

		Beta,

		BetaAlt,

		Gamma,

		GammaAlt,

		/// <summary>Letter names the token catalogue uses; the placeholders run A, a, B, b, C, c.</summary>
		B = Beta,

		C = Gamma,

		c = GammaAlt
	}

	internal enum LayerKind {
		Off,

		OffAlt,

		On,

		OnAlt,

		/// <summary>Letter names the token catalogue uses; the placeholders run A, a, B, b.</summary>
		a = OffAlt,

		B = On,

		b = OnAlt
	}

	internal enum FrameKind {
		Idle,

		IdleAlt,

		Load,

		LoadAlt,

		Draw,

		DrawAlt,

		Release,

		/// <summary>Letter names the vehicle store uses; the placeholders run A, a, B, b, C, c, D.</summary>
		A = Idle,

		a = IdleAlt,

		B = Load,

		b = LoadAlt,

		C = Draw,

		c = DrawAlt,

		D = Release
	}
}

namespace Support {
	internal enum Options {
		Base,

		BaseAlt,

		/// <summary>Shadow scenarios: following is the default one, the ambush the other.</summary>
		A = Base,

		Follow = Base,

		Default = Base,

		Ambusher = BaseAlt
	}

	internal enum Preset {
		Tone0,

		Tone0Alt,

		Tone1,

		Tone1Alt,

		Tone2,

		/// <summary>Stances of a ped in an interaction; None is the default.</summary>
		None = Tone0,

		LeaderA = Tone0Alt,

		LeaderB = Tone1,

		Confront = Tone1Alt,

		Approach = Tone2
	}

	internal enum Strategy {
		Small,

		SmallAlt,

		Medium,

		/// <summary>The two strategies besides the default conquest (Small).</summary>
		Raid = SmallAlt,

		Siege = Medium
	}

	internal enum Priority {
		Shade0,

		Shade0Alt,

		Shade1,

		Shade1Alt,

		Shade2,

		/// <summary>Failures of an assignment: no usable target (Shade1Alt), or a target whose start failed (Shade2).</summary>
		Blocked = Shade1Alt,

		Busy = Shade2
	}
}

namespace ActionDispatch {
	internal enum Mode2 {
		Rank0,

		Rank0Alt,

		Rank1,

		Rank1Alt,

		Rank2,

		Rank2Alt
	}
}

namespace App.PhoneSettings {
	internal interface IVehicleState {
		Vehicle GetVehicle();

		Boolean IsStoppedOrDetaining();

		Boolean IsCrewReleased();

		void SetCrewReleased(Boolean released);

		Boolean IsCompleted();

		Boolean IsEnding();

		String GetLastStatus();

		Boolean HasFinished();

		Boolean TryAddCrewPed(Ped ped);
	}

	internal enum Lane {
		Lane0,

		Lane0Alt,

		Lane1,

		/// <summary>Drive-by phases after the default: Primary, Secondary, then Idle for good.</summary>
		Primary = Lane0Alt,

		Secondary = Lane1,

		Idle
	}

	internal enum Seat {
		Slot0,

		Slot0Alt,

		Slot1,

		/// <summary>Activation modes; Disabled is the default.</summary>
		Disabled = Slot0,

		Standard = Slot0Alt,

		Strict = Slot1
	}

	internal enum Pose {
		Zone0,

		Zone0Alt,

		Zone1,

		Zone1Alt,

		/// <summary>Weapon slots in their listing order.</summary>
		Recent = Zone0,

		Ranged = Zone0Alt,

		Melee = Zone1,

		Fallback = Zone1Alt
	}
}

namespace App.Reporting {
	internal enum Modes {
		Primary,

		PrimaryAlt,

		Secondary
	}

	internal enum Mood {
		Primary,

		PrimaryAlt,

		Secondary,

		/// <summary>Letter names of the loadout kinds; the placeholders run A, a, B.</summary>
		A = Primary,

		a = PrimaryAlt,

		B = Secondary,

		/// <summary>Reinforcement intensities in the phone menu's order; Aggressive is the default kind.</summary>
		Relaxed = Primary,

		Alert = PrimaryAlt,

		Neutral = PrimaryAlt,

		Aggressive = Secondary
	}

	internal enum Stance {
		Primary,

		PrimaryAlt,

		Secondary
	}

	internal enum Tier {
		Primary,

		PrimaryAlt
	}

	/// <summary>
	/// Implementations must assign target, targetGang and label on every return path, including
	/// when returning false.
	/// </summary>
	internal delegate Boolean PedTargetCallback(InteractV.Enums.GangId gang, Vector3 origin, ICollection<String> excluded, out Vector3 target, out InteractV.Enums.GangId targetGang, out String label);

	/// <summary>
	/// Both ped and foundGang must be assigned even when no gang member is found.
	/// </summary>
	internal delegate Boolean GangSearchCallback(InteractV.Enums.GangId gang, Vector3 origin, out Ped ped, out InteractV.Enums.GangId foundGang);

	internal delegate Boolean PedGroupCallback(Ped leader, IReadOnlyList<Ped> members, Ped otherLeader, IReadOnlyList<Ped> otherMembers, InteractV.Enums.GangId gang, InteractV.Enums.GangId otherGang);

	internal delegate Boolean VehicleSeatCallback(Ped driver, IReadOnlyList<Ped> passengers, Ped target, InteractV.Enums.GangId gang, Vehicle vehicle, IReadOnlyDictionary<Int32, VehicleSeat> seats);

	internal delegate Boolean PedGangCallback(Ped actor, Ped target, InteractV.Enums.GangId gang, Boolean flag);

	internal delegate Boolean PedCheckCallback(Ped ped);
}

namespace App.MilitaryPatrols {
	internal enum Step {
		Low,

		LowAlt,

		High,

		/// <summary>Letter name of the default mode; the placeholders run A, a, B.</summary>
		A = Low,

		/// <summary>Drag style ranks, read from action parameters or tuning (0, 1, 2).</summary>
		Primary = Low,

		Secondary = LowAlt,

		Tertiary = High,

		/// <summary>How the body is moved, in rank order: ground drag by the feet, drag by the torso, two-ped carry by the legs.</summary>
		Feet = Primary,

		Torso = Secondary,

		Legs = Tertiary,

		/// <summary>The drag controller's pick-up mode; its other mode (LowAlt) is the torso drag.</summary>
		Carry = Low
	}

	internal enum Slot {
		Step0,

		Step0Alt,

		Step1,

		Step1Alt,

		Step2,

		Step2Alt,

		Step3,

		Step3Alt,

		Step4,

		Step4Alt,

		Step5,

		Step5Alt,

		Step6,

		Step6Alt,

		Step7,

		Step7Alt,

		Step8,

		Step8Alt,

		/// <summary>Letter names of two steps; the placeholders run A, a, B, b, ..., I, i.</summary>
		D = Step3,

		i = Step8Alt,

		/// <summary>
		/// Names the operation controllers use: a new mission starts at Step1, drives in Step2Alt,
		/// runs its machines in Step3, and ends in Step8Alt.
		/// </summary>
		Pending = Step1,

		Driving = Step2Alt,

		Running = Step3,

		Engaged = Step3,

		Finished = Step8Alt,

		Failed = Step8Alt,

		Aborted = Step8Alt
	}
}

namespace RadialMenuUI {
	/// <summary>
	/// This is a struct, so each handler receives its own copy. Changing its fields inside a
	/// handler does not affect the caller's value.
	/// </summary>
	public struct RadialMenuResult {
		public String MenuId;

		public String EntryId;

		public String EntryLabel;

		public Int32 SlotIndex;

		public String VariantId;

		public String VariantLabel;

		public Int32 VariantIndex;
	}

	public delegate void RadialMenuResultHandler(RadialMenuResult result);

	public delegate void RadialMenuSelectionChangedHandler(RadialMenuResult preview);

	public interface IRadialMenuInput {
		void BeginFrame();

		void ResetForOpen();

		/// <summary>
		/// The out angle and magnitude must be assigned even when this returns false, and they do
		/// not describe a direction in that case.
		/// </summary>
		Boolean TryGetDirection(out Single angleDegTopBased, out Single magnitude);

		Boolean NextVariantPressed();

		Boolean PrevVariantPressed();

		Boolean OpenSubmenuPressed();

		Boolean BackToParentPressed();

		Boolean ConfirmPressed();

		Boolean HoldPressed();

		Boolean ConfirmReleased();

		Boolean CancelPressed();
	}
}

namespace InteractV.DevTools {
	public enum AnimTestAnchor {
		PedA,

		PedB,

		Midpoint,

		Player
	}

	public enum AnimTestMode {
		Sync,

		Normal,

		SyncScene = Sync
	}
}

namespace InteractV.Enums {
	public enum AllyReactionType {
		IDLE,

		HOLD,

		APPROACH,

		AIM,

		FLANK,

		COVER,

		RUSH,

		FLEE,

		KIDNAP_GUARD,

		AMBUSH,

		SCENARIO,

		WANDER,

		AUTO_REACT,

		MENACE,

		THREATEN,

		RACKET,

		ARGUE,

		STARE,

		SHOVE,

		HEADBUTT,

		HANDSHAKE,

		HIGHFIVE,

		INSULT_GESTURE,

		SUSPECT_KNEEL,

		SUSPECT_PRONE,

		SUSPECT_KNEEL_LOOP,

		SUSPECT_STANDUP,

		COP_APPROACH,

		COP_TACTICAL,

		COP_ENTER_TRANSPORT,

		COP_PREPARE_TRANSPORT,

		COP_CROWD_CONTROL,

		GANG_CROWD_CONTROL,

		COP_TASER,

		COP_NATIVE_ARREST,

		STAGGER,

		FLEE_VEHICLE,

		EXIT_VEHICLE,

		ENTER_VEHICLE,

		RETURN_VEHICLE,

		OUTRO,

		COP_RETURN_VEHICLE,

		PURSUE,

		COP_DRIVE_APPROACH,

		BACK_DOWN,

		INVESTIGATE_SCENE,

		VANDALISM
	}

	public enum AllyRole {
		Observer,

		Agitator,

		Backup
	}

	public enum ArrestState {
		None,

		Tasing,

		Arresting,

		CallingTransport,

		WaitingTransport,

		LoadingVehicle,

		Complete,

		Departing
	}

	public enum CombatStyle {
		Gunfight,

		Melee,

		ShootAndFlee
	}

	public enum MenaceScenario {
		A_Advance_B_Retreat,

		B_Advance_A_Retreat,

		Both_Advance,

		Both_Static
	}

	public enum Phase {
		None,

		Fixation,

		Approach,

		Verbal,

		Menace,

		Aiming,

		Combat,

		Flee,

		/// <summary>Names for the combat-like phases.</summary>
		InCombat = Combat,

		Escalate = Menace,

		Retreat = Flee
	}

	public enum PlayerDownTargetFilter {
		All,

		Faction,

		Hostiles,

		Killer
	}

	public enum Protagonist {
		Unknown,

		Michael,

		Franklin,

		Trevor,

		MPMale,

		MPFemale,

		/// <summary>Names for a model that is none of the protagonists.</summary>
		None = Unknown,

		Other = Unknown
	}
}

namespace InteractV.Configuration {
	public enum FilterMode {
		All,

		Include,

		Exclude
	}
}

namespace InteractV.Models {
	public enum ConquestAssemblePhase {
		Approach,

		Chat,

		Rally,

		Complete
	}
}

namespace InteractV.Features.Interactions {
	public enum DragLimb {
		Auto,

		Feet,

		Arms
	}
}

namespace InteractV.Helpers {
	public enum DebugLevel {
		OFF,

		COMPACT,

		FULL,

		Off = OFF
	}
}

namespace InteractV.Plugin {
	public interface ICustomState {
		String ActionName {
			get;
		}

		Runtime.StateBase Create(Ped actor, Ped target, ActorAction action, StepDefinition step, Runtime.SceneContext context, Configuration.Config config);
	}
}

namespace InteractV.Runtime {
	public interface IContextRule {
		String Name {
			get;
		}

		void Evaluate(Ped actor, Ped target, Models.Interaction interaction);
	}

	public enum LieutenantOperation {
		Reinforce,

		DriveBy,

		Assault,

		RideAlong
	}

	public enum LieutenantPayer {
		Faction,

		Player
	}

	/// <summary>
	/// Handler is a single settable field, so assigning it replaces any previous handler. It stays
	/// null until set, and invoking it unset throws NullReferenceException.
	/// </summary>
	public static class SceneArrivalHandoff {
		public static Func<String, Ped, IReadOnlyList<Ped>, Ped, InteractV.Enums.GangId, Boolean> Handler;
	}
}

namespace InteractV.UI {
	public enum ConquestMethod {
		Assault,

		DriveBy,

		Conquest
	}
}
