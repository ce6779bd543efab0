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

		GammaAlt
	}

	internal enum LayerKind {
		Off,

		OffAlt,

		On,

		OnAlt
	}

	internal enum FrameKind {
		Idle,

		IdleAlt,

		Load,

		LoadAlt,

		Draw,

		DrawAlt,

		Release
	}
}

namespace Support {
	internal enum Options {
		Base,

		BaseAlt
	}

	internal enum Preset {
		Tone0,

		Tone0Alt,

		Tone1,

		Tone1Alt,

		Tone2
	}

	internal enum Strategy {
		Small,

		SmallAlt,

		Medium
	}

	internal enum Priority {
		Shade0,

		Shade0Alt,

		Shade1,

		Shade1Alt,

		Shade2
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

		Lane1
	}

	internal enum Seat {
		Slot0,

		Slot0Alt,

		Slot1
	}

	internal enum Pose {
		Zone0,

		Zone0Alt,

		Zone1,

		Zone1Alt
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

		Secondary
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

		High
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

		Step8Alt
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

		Normal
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

		Flee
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

		MPFemale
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

		FULL
	}
}

namespace InteractV.Plugin {
	public interface ICustomState {
		String ActionName {
			get;
		}

		Runtime.StateBase Create(Ped actor, Ped target, Models.ActorAction action, Models.StepDefinition step, Runtime.SceneContext context, Configuration.Config config);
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
