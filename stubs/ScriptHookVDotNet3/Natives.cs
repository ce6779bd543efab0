// Stand-in of the game host's script API (the natives' answers), written from this tree's callers; not the real
// library. Each native the tree needs an answer from is answered from the in-memory world (entities, their
// animations, decorators, weapons, relationship groups, synchronized scenes, blips, controls, the clock); natives
// that only change state the tree reads back change it; every other native does nothing and returns the default.
// TASK_* natives are recorded on the ped like the TaskInvoker tasks (see GivenTask). Entering and leaving a
// vehicle and turning happen at once; go-to and follow tasks are walked (see Movement.cs); there is no other
// movement, no physics and no audio.
// Numbers the tree passes raw (task indices, ped types, animation flags) are read the way the tree's own
// constants and comments name them; natives it calls by raw number (the Raw* constants) are answered like their
// named twins.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using GTA.Math;
using GTA.UI;

namespace GTA
{
    /// <summary>State of an entity that only natives read and write.</summary>
    internal sealed class EntityState
    {
        internal readonly Dictionary<string, AnimState> Anims = new Dictionary<string, AnimState>(StringComparer.OrdinalIgnoreCase);
        internal readonly Dictionary<string, object> Decors = new Dictionary<string, object>(StringComparer.Ordinal);
        internal readonly HashSet<uint> WeaponComponents = new HashSet<uint>();
        internal readonly Dictionary<int, float> DoorRatios = new Dictionary<int, float>();
        internal int RagdollUntil;
        internal bool CanRagdoll = true;
        internal bool Cuffed;
        internal uint RelationshipGroup;
        internal int CombatMovement;
        internal bool Searchlight;

        internal void ClearAnims()
        {
            Anims.Clear();
        }
    }

    /// <summary>An animation an entity plays.</summary>
    internal sealed class AnimState
    {
        internal int Start;
        internal float BasePhase;
        internal float Speed = 1f;
        internal int DurationMs = -1;
        internal bool Loop;
        internal bool Hold;
        internal int SceneId = -1;

        private float RawPhase
        {
            get
            {
                if (SceneId >= 0)
                {
                    return Native.Natives.ScenePhase(SceneId);
                }
                return BasePhase + (Game.GameTime - Start) * Speed / System.Math.Max(1, World.AnimationLengthMs);
            }
        }

        /// <summary>Phase 0..1 (wraps when looped, stays at 1 when finished).</summary>
        internal float Phase
        {
            get
            {
                float raw = RawPhase;
                if (Loop)
                {
                    return raw - (float)System.Math.Floor(raw);
                }
                return System.Math.Min(1f, System.Math.Max(0f, raw));
            }
        }

        /// <summary>Whether it still plays (looped, not finished, or held on its last frame).</summary>
        internal bool IsPlaying
        {
            get
            {
                if (SceneId >= 0)
                {
                    return Native.Natives.SceneRunning(SceneId);
                }
                if (DurationMs > 0 && Game.GameTime - Start >= DurationMs)
                {
                    return false;
                }
                return Loop || Hold || RawPhase < 1f;
            }
        }

        /// <summary>Restarts the clock at the current phase (before a speed or phase change).</summary>
        internal void Rebase()
        {
            BasePhase = RawPhase;
            Start = Game.GameTime;
        }
    }
}

namespace GTA.Native
{
    /// <summary>Runs natives against the in-memory world.</summary>
    internal static class Natives
    {
        /// <summary>Task indices as this tree's own constants name them (GET_IS_TASK_ACTIVE).</summary>
        private static readonly Dictionary<int, string[]> TaskIndexNames = new Dictionary<int, string[]>
        {
            { 1, new[] { "CombatHatedTargetsAroundPed", "TASK_COMBAT_HATED_TARGETS_AROUND_PED" } },
            { 4, new[] { "AimGunAtEntity", "TASK_AIM_GUN_AT_ENTITY" } },
            { 160, new[] { "EnterVehicle", "TASK_ENTER_VEHICLE" } },
            { 162, new[] { "LeaveVehicle", "TASK_LEAVE_VEHICLE", "TASK_ARREST_PED" } },
            { 178, new[] { "FollowToOffsetFromEntity", "TASK_GO_TO_ENTITY", "TASK_FOLLOW_TO_OFFSET_OF_ENTITY" } },
        };

        private const int SynchronizedSceneTaskIndex = 135;

        // Raw native numbers the tree casts to Hash for control and pause-menu queries, answered like the named
        // entries they stand for. Each is read from the tree's own use: DisableControl and DisabledControlJustPressed
        // are the raw calls of ConvoyController.ConvoySeating's TryEnterPlayerVehicle where ConvoyController.Dealing's twin
        // TryStealVehicle names DISABLE_CONTROL_ACTION and IS_DISABLED_CONTROL_JUST_PRESSED; ControlJustPressed
        // pairs with it as Game.IsControlJustPressed does with IS_DISABLED_CONTROL_JUST_PRESSED (InteractVScript.Tick2);
        // RadialMenuManager reads a control it disabled itself (its hold key) through DisabledControlPressed and
        // DisabledControlJustReleased, pairs ControlPressed with DisabledControlPressed, reads the stick axes
        // through ControlNormal, and checks PauseMenuActive beside Game.IsPaused to block the wheel behind the
        // frontend.
        private const Hash RawDisableControl = (Hash)0xFE99B66D079CF6BCUL;
        private const Hash RawControlPressed = (Hash)0xF3A21BCD95725A4AUL;
        private const Hash RawDisabledControlPressed = (Hash)0xE2587F8CBBD87B1DUL;
        private const Hash RawControlJustPressed = (Hash)0x580417101DDB492FUL;
        private const Hash RawDisabledControlJustPressed = (Hash)0x91AEF906BCA88877UL;
        private const Hash RawDisabledControlJustReleased = (Hash)0x305C8DCD79DA8B0FUL;
        private const Hash RawControlNormal = (Hash)0xEC3C9B8D5327B563UL;
        private const Hash RawPauseMenuActive = (Hash)0xB0034A223497FFCBUL;
        // BEGIN_TEXT_COMMAND_DISPLAY_HELP / ADD_TEXT_COMPONENT_SUBSTRING_PLAYER_NAME / END_TEXT_COMMAND_DISPLAY_HELP.
        private const Hash RawBeginHelp = (Hash)0x8509B634FBE7DA11UL;
        private const Hash RawAddTextComponent = (Hash)0x6C188BE134E074AAUL;
        private const Hash RawEndHelp = (Hash)0x238FFE5C7B0498A6UL;
        // TASK_GO_STRAIGHT_TO_COORD / TASK_FOLLOW_NAV_MESH_TO_COORD: recorded under their names, as the named ones are.
        private const Hash RawGoStraightToCoord = (Hash)0xD76B57B44F1E6F8BUL;
        private const Hash RawFollowNavMeshToCoord = (Hash)0x15D3A79D4E44B913UL;

        // Raw native numbers of the world queries the tree reads, and of the setters whose state those queries read,
        // each the game's native of that number (its arguments checked against the callers); each shares the case
        // of its named twin, or answers from the same world state where the tree names no twin.
        // IS_PED_HUMAN: the nearby ped search of the action, recruiting, seller, hostage and corpse menus.
        private const Hash RawPedIsHuman = (Hash)0xB980061DA992779DUL;
        // GET_VEHICLE_MODEL_NUMBER_OF_SEATS: the chauffeur's and the passengers' seat choice.
        private const Hash RawModelSeatCount = (Hash)0x2AD93716F184EDA4UL;
        // DO_SCREEN_FADE_OUT / DO_SCREEN_FADE_IN / IS_SCREEN_FADED_OUT / IS_SCREEN_FADED_IN: the arrest release.
        private const Hash RawFadeOut = (Hash)0x891B5B39AC6302AFUL;
        private const Hash RawFadeIn = (Hash)0xD4E8E24955024033UL;
        private const Hash RawScreenFadedOut = (Hash)0xB16FCE9DDC7BA182UL;
        private const Hash RawScreenFadedIn = (Hash)0x5A859503B0C08678UL;
        // IS_MESSAGE_BEING_DISPLAYED: the phone reply waits while a printed message shows.
        private const Hash RawMessageDisplayed = (Hash)0x7984C03AA5CC2F41UL;
        // SET_TIME_SCALE: the radial wheel's slow motion, read back through Game.TimeScale.
        private const Hash RawSetTimeScale = (Hash)0x1D408577D440E81EUL;
        // ADD_TO_CLOCK_TIME: the hours the arrest release skips, read back by GET_CLOCK_HOURS.
        private const Hash RawAddToClockTime = (Hash)0xD716F30D8C8980E2UL;
        // REQUEST_ANIM_DICT / REMOVE_ANIM_DICT / HAS_ANIM_DICT_LOADED / DOES_ANIM_DICT_EXIST.
        private const Hash RawRequestAnimDict = (Hash)0xD3BD40951412FEF6UL;
        private const Hash RawRemoveAnimDict = (Hash)0xF66A602F829E2A06UL;
        private const Hash RawAnimDictLoaded = (Hash)0xD031A9162D01088CUL;
        private const Hash RawAnimDictExists = (Hash)0x2DA49C3B79856961UL;
        // REQUEST_ANIM_SET / HAS_ANIM_SET_LOADED.
        private const Hash RawRequestAnimSet = (Hash)0x6EA47DAE7FAD0EEDUL;
        private const Hash RawAnimSetLoaded = (Hash)0xC4EA073D86FB29B0UL;
        // REQUEST_WEAPON_ASSET / REMOVE_WEAPON_ASSET / HAS_WEAPON_ASSET_LOADED.
        private const Hash RawRequestWeaponAsset = (Hash)0x5443438F033E29C3UL;
        private const Hash RawRemoveWeaponAsset = (Hash)0xAA08EF13F341C8FCUL;
        private const Hash RawWeaponAssetLoaded = (Hash)0x36E353271F0E90EEUL;
        // GET_HASH_KEY.
        private const Hash RawHashKey = (Hash)0xD24D37CC275948CCUL;
        // GET_ENTITY_HEALTH / SET_ENTITY_HEALTH.
        private const Hash RawHealth = (Hash)0xEEF059FAD016D209UL;
        private const Hash RawSetHealth = (Hash)0x6B76DC1F3AE6E6A3UL;
        // SET_ENTITY_COORDS_NO_OFFSET / SET_ENTITY_HEADING / SET_ENTITY_VELOCITY / FREEZE_ENTITY_POSITION.
        private const Hash RawSetCoordsNoOffset = (Hash)0x239A3351AC1DA385UL;
        private const Hash RawSetHeading = (Hash)0x8E2530AA8ADA980EUL;
        private const Hash RawSetVelocity = (Hash)0x1C99BB7B6E96D16FUL;
        private const Hash RawFreezePosition = (Hash)0x428CA6DBD1094446UL;
        // GET_ENTITY_SPEED_VECTOR: the velocity, in the entity's own frame when asked relative.
        private const Hash RawSpeedVector = (Hash)0x9A8D700A51CB7B0DUL;
        // SET_ENTITY_INVINCIBLE / SET_ENTITY_VISIBLE / SET_ENTITY_AS_MISSION_ENTITY / SET_ENTITY_AS_NO_LONGER_NEEDED.
        private const Hash RawSetInvincible = (Hash)0x3882114BDE571AD4UL;
        private const Hash RawSetVisible = (Hash)0xEA1C610A04DB6BBBUL;
        private const Hash RawMissionEntity = (Hash)0xAD738C3085FE7E11UL;
        private const Hash RawNoLongerNeeded = (Hash)0xB736A491E64A32CFUL;
        // HAS_ENTITY_BEEN_DAMAGED_BY_ANY_PED / HAS_ENTITY_BEEN_DAMAGED_BY_ENTITY / CLEAR_ENTITY_LAST_DAMAGE_ENTITY
        // (the latter and CLEAR_PED_LAST_WEAPON_DAMAGE, by name too, clear the one damage flag the stand-in keeps).
        private const Hash RawDamagedByAnyPed = (Hash)0x605F5A140F202491UL;
        private const Hash RawDamagedByEntity = (Hash)0xC86D67D52A707CF8UL;
        private const Hash RawClearLastDamage = (Hash)0xA72CD9CA74A5ECBAUL;
        // HAS_ENTITY_CLEAR_LOS_TO_ENTITY / HAS_COLLISION_LOADED_AROUND_ENTITY.
        private const Hash RawClearLineOfSight = (Hash)0xFCDFF7B72D23A1ACUL;
        private const Hash RawCollisionLoaded = (Hash)0xE9676F61BC0B3321UL;
        // GET_OFFSET_FROM_ENTITY_IN_WORLD_COORDS / GET_OFFSET_FROM_ENTITY_GIVEN_WORLD_COORDS.
        private const Hash RawOffsetInWorld = (Hash)0x1899F328B0E12848UL;
        private const Hash RawOffsetGivenWorld = (Hash)0x2274BC1C4885E333UL;
        // ATTACH_ENTITY_TO_ENTITY / DETACH_ENTITY / IS_ENTITY_ATTACHED_TO_ENTITY / GET_ENTITY_ATTACHED_TO.
        private const Hash RawAttach = (Hash)0x6B9BBD38AB0796DFUL;
        private const Hash RawDetach = (Hash)0x961AC54BF0613F5DUL;
        private const Hash RawAttachedToEntity = (Hash)0xEFBE71898A993728UL;
        private const Hash RawEntityAttachedTo = (Hash)0x48C2BED9180FE123UL;
        // ATTACH_ENTITY_TO_ENTITY_PHYSICALLY (two bone indices, then the offset).
        private const Hash RawAttachPhysically = (Hash)0xC3675780C92F90F9UL;
        // TASK_PLAY_ANIM / STOP_ANIM_TASK / IS_ENTITY_PLAYING_ANIM / animation time, speed and duration.
        private const Hash RawPlayAnim = (Hash)0xEA47FE3719165B94UL;
        private const Hash RawStopAnim = (Hash)0x97FF36A1D40EA00AUL;
        private const Hash RawPlayingAnim = (Hash)0x1F0B79228E461EC9UL;
        private const Hash RawAnimTime = (Hash)0x346D81500D088F42UL;
        private const Hash RawSetAnimTime = (Hash)0x4487C259F0F70977UL;
        private const Hash RawSetAnimSpeed = (Hash)0x28D1A16553C51776UL;
        private const Hash RawAnimDuration = (Hash)0xFEDDF04D62B8D790UL;
        // GET_IS_TASK_ACTIVE / CLEAR_PED_TASKS_IMMEDIATELY.
        private const Hash RawTaskActive = (Hash)0xB0760331C7AA4155UL;
        private const Hash RawClearTasksNow = (Hash)0xAAA34F8A7CB32098UL;
        // TASK_ENTER_VEHICLE / TASK_LEAVE_VEHICLE / SET_PED_INTO_VEHICLE / IS_VEHICLE_SEAT_FREE.
        private const Hash RawEnterVehicle = (Hash)0xC20E50AA46D09CA8UL;
        private const Hash RawLeaveVehicle = (Hash)0xD3DBCE61A490BE02UL;
        private const Hash RawSetIntoVehicle = (Hash)0xF75B0D629E1C063DUL;
        private const Hash RawSeatFree = (Hash)0x22AC59A870E6A669UL;
        // TASK_TURN_PED_TO_FACE_ENTITY / TASK_COMBAT_PED / TASK_WRITHE / IS_PED_IN_WRITHE.
        private const Hash RawFaceEntity = (Hash)0x5AD23D40115353ACUL;
        private const Hash RawCombatPed = (Hash)0xF166E48407BAC484UL;
        private const Hash RawWrithe = (Hash)0xCDDC2B77CE54AC6EUL;
        private const Hash RawPedInWrithe = (Hash)0xDEB6D52126E7D640UL;
        // GET_PED_TARGET_FROM_COMBAT_PED / GET_MELEE_TARGET_FOR_PED / IS_PED_IN_COMBAT.
        private const Hash RawCombatTarget = (Hash)0x32C27A11307B01CCUL;
        private const Hash RawMeleeTarget = (Hash)0x18A3E9EE1297FD39UL;
        private const Hash RawPedInCombat = (Hash)0x4859F1FC66A6278EUL;
        // IS_PED_USING_ANY_SCENARIO / IS_PED_USING_SCENARIO (the scenario the ped's current task was given).
        private const Hash RawUsingAnyScenario = (Hash)0x57AB4A3080F85143UL;
        private const Hash RawUsingScenario = (Hash)0x1BF094736DD62C2EUL;
        // IS_PED_MALE / GET_PED_TYPE / IS_PED_SPRINTING / IS_PED_SHOOTING / IS_ANY_PED_SHOOTING_IN_AREA.
        private const Hash RawPedMale = (Hash)0x6D9F5FAA7488BA46UL;
        private const Hash RawPedType = (Hash)0xFF059E1E4C01E63CUL;
        private const Hash RawPedSprinting = (Hash)0x57E457CD2C0FC168UL;
        private const Hash RawPedShooting = (Hash)0x34616828CD07F1A1UL;
        private const Hash RawPedShootingInArea = (Hash)0xA0D3D71EA1086C55UL;
        // IS_PED_RAGDOLL / SET_PED_TO_RAGDOLL / SET_PED_CAN_RAGDOLL.
        private const Hash RawPedRagdoll = (Hash)0x47E4E977581C5B55UL;
        private const Hash RawSetRagdoll = (Hash)0xAE99FB955581844AUL;
        private const Hash RawSetCanRagdoll = (Hash)0xB128377056A54E2AUL;
        // IS_PED_CUFFED / SET_ENABLE_HANDCUFFS.
        private const Hash RawPedCuffed = (Hash)0x74E559B3BC910685UL;
        private const Hash RawEnableHandcuffs = (Hash)0xDF1AF8B5D56542FAUL;
        // GET_PED_CONFIG_FLAG / SET_PED_CONFIG_FLAG / SET_BLOCKING_OF_NON_TEMPORARY_EVENTS.
        private const Hash RawConfigFlag = (Hash)0x7EE53118C892B513UL;
        private const Hash RawSetConfigFlag = (Hash)0x1913FE4CBF41C463UL;
        private const Hash RawBlockEvents = (Hash)0x9F8AA94D6D97DBF4UL;
        // GET_PED_BONE_INDEX / GET_PED_BONE_COORDS.
        private const Hash RawBoneIndex = (Hash)0x3F428D08BE5AAE31UL;
        private const Hash RawBoneCoords = (Hash)0x17C07FC640E86B4EUL;
        // Weapons: GIVE_WEAPON_TO_PED / SET_CURRENT_PED_WEAPON / REMOVE_ALL_PED_WEAPONS / IS_PED_ARMED.
        private const Hash RawGiveWeapon = (Hash)0xBF0FD6E56C964FCBUL;
        private const Hash RawSelectWeapon = (Hash)0xADF692B254977C0CUL;
        private const Hash RawRemoveAllWeapons = (Hash)0xF25DF915FA38C5F3UL;
        private const Hash RawPedArmed = (Hash)0x475768A975D5AD17UL;
        // Ammo: GET_AMMO_IN_PED_WEAPON / SET_PED_AMMO / ADD_AMMO_TO_PED.
        private const Hash RawAmmo = (Hash)0x015A522136D7F951UL;
        private const Hash RawSetAmmo = (Hash)0x14E56BC5B5DB6A19UL;
        private const Hash RawAddAmmo = (Hash)0x78F0424C34306220UL;
        // SHOOT_SINGLE_BULLET_BETWEEN_COORDS: the execution shot.
        private const Hash RawShootBullet = (Hash)0x867654CBC7606F2CUL;
        // Ped headshots: REGISTER_PEDHEADSHOT / IS_PEDHEADSHOT_VALID / IS_PEDHEADSHOT_READY / UNREGISTER_PEDHEADSHOT.
        private const Hash RawRegisterHeadshot = (Hash)0x4462658788425076UL;
        private const Hash RawHeadshotValid = (Hash)0xA0A9668F158129A2UL;
        private const Hash RawHeadshotReady = (Hash)0x7085228842B13A67UL;
        private const Hash RawUnregisterHeadshot = (Hash)0x96B1361D9B24C2FFUL;
        // Shocking events: ADD_SHOCKING_EVENT_FOR_ENTITY / ADD_SHOCKING_EVENT_AT_POSITION / REMOVE_SHOCKING_EVENT.
        private const Hash RawShockingEventForEntity = (Hash)0x7FD8F3BE76F89422UL;
        private const Hash RawShockingEventAtPosition = (Hash)0xD9F8455409B525E9UL;
        private const Hash RawRemoveShockingEvent = (Hash)0x2CDA538C44C6CCE5UL;
        // Vehicle doors: SET_VEHICLE_DOOR_OPEN / SET_VEHICLE_DOOR_SHUT / GET_VEHICLE_DOOR_ANGLE_RATIO / IS_VEHICLE_DOOR_FULLY_OPEN.
        private const Hash RawDoorOpen = (Hash)0x7C65DAC73C35C862UL;
        private const Hash RawDoorShut = (Hash)0x93D9BD300D7789E5UL;
        private const Hash RawDoorRatio = (Hash)0xFE3F9C29F7B32BD5UL;
        private const Hash RawDoorFullyOpen = (Hash)0x3E933CFF7B111C22UL;
        // IS_VEHICLE_STOPPED / GET_IS_VEHICLE_ENGINE_RUNNING / IS_VEHICLE_ON_ALL_WHEELS / BRING_VEHICLE_TO_HALT.
        private const Hash RawVehicleStopped = (Hash)0x5721B434AD84D57AUL;
        private const Hash RawEngineRunning = (Hash)0xAE31E7DF9B5B132EUL;
        private const Hash RawOnAllWheels = (Hash)0xB104CD1BABF302E2UL;
        private const Hash RawHaltVehicle = (Hash)0x260BE8F09E326A20UL;
        // Map: IS_POINT_ON_ROAD / GET_GROUND_Z_FOR_3D_COORD / GET_SAFE_COORD_FOR_PED / road nodes and boundary.
        private const Hash RawPointOnRoad = (Hash)0x125BF4ABFC536B09UL;
        private const Hash RawGroundZ = (Hash)0xC906A7DAB05C8D2BUL;
        private const Hash RawSafeCoordForPed = (Hash)0xB61C8E878A4199CAUL;
        private const Hash RawVehicleNodeWithHeading = (Hash)0xFF071FB798B803B0UL;
        private const Hash RawRoadBoundary = (Hash)0xA0F8A7517A273C05UL;
        // GET_HEADING_FROM_VECTOR_2D.
        private const Hash RawHeadingFromVector = (Hash)0x2FFB6B224F4B2926UL;
        private const int MillisecondsPerGameMinute = 2000;
        private const int ClockStartHour = 12;

        private sealed class Scene
        {
            internal Vector3 Origin;
            internal Vector3 Rotation;
            internal int Start;
            internal float BasePhase;
            internal float Rate = 1f;
            internal bool Hold;

            internal float Phase => System.Math.Min(1f, BasePhase + (Game.GameTime - Start) * Rate / System.Math.Max(1, World.AnimationLengthMs));

            internal void Rebase()
            {
                BasePhase = Phase;
                Start = Game.GameTime;
            }
        }

        private static readonly Dictionary<int, Scene> Scenes = new Dictionary<int, Scene>();
        private static readonly Dictionary<(uint, uint), int> Relationships = new Dictionary<(uint, uint), int>();
        private static readonly Dictionary<long, long> Stats = new Dictionary<long, long>();
        private static readonly Dictionary<int, RaycastResult> ShapeTests = new Dictionary<int, RaycastResult>();
        private static readonly HashSet<int> Cameras = new HashSet<int>();
        private static readonly HashSet<int> Headshots = new HashSet<int>();
        private static readonly HashSet<int> ShockingEvents = new HashSet<int>();
        private static readonly StringBuilder PendingText = new StringBuilder();
        private static int _nextId = 1;
        private static bool _screenFadedOut;
        private static int _messageUntil;
        private static int _clockMinutesAdded;

        internal static float ScenePhase(int id) => Scenes.TryGetValue(id, out Scene s) ? s.Phase : 0f;

        internal static bool SceneRunning(int id) => Scenes.TryGetValue(id, out Scene s) && (s.Hold || s.Phase < 1f);

        /// <summary>Forgets the state natives keep outside the entities (called by World.Reset).</summary>
        internal static void Reset()
        {
            Scenes.Clear();
            Relationships.Clear();
            Stats.Clear();
            ShapeTests.Clear();
            Cameras.Clear();
            Headshots.Clear();
            ShockingEvents.Clear();
            PendingText.Clear();
            _screenFadedOut = false;
            _messageUntil = 0;
            _clockMinutesAdded = 0;
        }

        internal static object Invoke(Hash hash, InputArgument[] a)
        {
            switch (hash)
            {
                // ---- assets: a requested asset counts as loaded ----
                case Hash.REQUEST_ANIM_DICT:
                case RawRequestAnimDict:
                    World.Assets.Add("dict:" + Str(a, 0));
                    return null;
                case Hash.HAS_ANIM_DICT_LOADED:
                case RawAnimDictLoaded:
                    return World.Assets.Contains("dict:" + Str(a, 0));
                case Hash.DOES_ANIM_DICT_EXIST:
                case RawAnimDictExists:
                    return !string.IsNullOrEmpty(Str(a, 0));
                case Hash.REMOVE_ANIM_DICT:
                case RawRemoveAnimDict:
                    World.Assets.Remove("dict:" + Str(a, 0));
                    return null;
                case Hash.REQUEST_ANIM_SET:
                case RawRequestAnimSet:
                    World.Assets.Add("set:" + Str(a, 0));
                    return null;
                case Hash.HAS_ANIM_SET_LOADED:
                case RawAnimSetLoaded:
                    return World.Assets.Contains("set:" + Str(a, 0));
                case Hash.REMOVE_ANIM_SET:
                    World.Assets.Remove("set:" + Str(a, 0));
                    return null;
                case Hash.REQUEST_MODEL:
                    new Model(Int(a, 0)).Request();
                    return null;
                case Hash.HAS_MODEL_LOADED:
                    return new Model(Int(a, 0)).IsLoaded;
                case Hash.SET_MODEL_AS_NO_LONGER_NEEDED:
                    return null;
                case Hash.REQUEST_WEAPON_ASSET:
                case RawRequestWeaponAsset:
                    World.Assets.Add("weapon:" + UInt(a, 0));
                    return null;
                case Hash.REMOVE_WEAPON_ASSET:
                case RawRemoveWeaponAsset:
                    World.Assets.Remove("weapon:" + UInt(a, 0));
                    return null;
                case RawWeaponAssetLoaded:
                    return World.Assets.Contains("weapon:" + UInt(a, 0));
                case Hash.HAS_COLLISION_LOADED_AROUND_ENTITY:
                case RawCollisionLoaded:
                    return Ent(a, 0) != null;
                case Hash.GET_HASH_KEY:
                case RawHashKey:
                    return unchecked((int)AtHashValue.FromString(Str(a, 0)).Value);

                // ---- entities ----
                case Hash.DOES_ENTITY_EXIST:
                    return Ent(a, 0) != null;
                case Hash.IS_ENTITY_A_PED:
                    return Ent(a, 0) is Ped;
                case Hash.IS_ENTITY_A_VEHICLE:
                    return Ent(a, 0) is Vehicle;
                case Hash.IS_ENTITY_DEAD:
                case Hash.IS_PED_DEAD_OR_DYING:
                case Hash.IS_PED_FATALLY_INJURED:
                    return Ent(a, 0)?.IsDead ?? true;
                case Hash.GET_ENTITY_HEALTH:
                case RawHealth:
                    return Ent(a, 0)?.Health ?? 0;
                case Hash.GET_ENTITY_MAX_HEALTH:
                case Hash.GET_PED_MAX_HEALTH:
                    return Ent(a, 0)?.MaxHealth ?? 0;
                case Hash.SET_ENTITY_HEALTH:
                case RawSetHealth:
                    Do(Ent(a, 0), e => e.Health = Int(a, 1));
                    return null;
                case Hash.RESURRECT_PED:
                    Do(Ent(a, 0), e => e.Health = e.MaxHealth);
                    return null;
                case Hash.GET_ENTITY_MODEL:
                    return Ent(a, 0)?.Model.Hash ?? 0;
                case Hash.GET_ENTITY_SPEED:
                    return Ent(a, 0)?.Speed ?? 0f;
                case RawSpeedVector:
                    return Ent(a, 0) is Entity sv ? (Bool(a, 1) ? sv.GetPositionOffset(sv.Position + sv.Velocity) : sv.Velocity) : Vector3.Zero;
                case Hash.GET_ENTITY_HEIGHT_ABOVE_GROUND:
                    return Ent(a, 0) is Entity h ? h.Position.Z - World.GroundHeight : 0f;
                case Hash.SET_ENTITY_COORDS:
                case Hash.SET_ENTITY_COORDS_NO_OFFSET:
                case RawSetCoordsNoOffset:
                    Do(Ent(a, 0), e => e.Position = Vec(a, 1));
                    return null;
                case Hash.SET_ENTITY_HEADING:
                case Hash.SET_PED_DESIRED_HEADING:
                case RawSetHeading:
                    Do(Ent(a, 0), e => e.Heading = Float(a, 1));
                    return null;
                case Hash.SET_ENTITY_VELOCITY:
                case RawSetVelocity:
                    Do(Ent(a, 0), e => e.Velocity = Vec(a, 1));
                    return null;
                case Hash.FREEZE_ENTITY_POSITION:
                case RawFreezePosition:
                    Do(Ent(a, 0), e => e.IsPositionFrozen = Bool(a, 1));
                    return null;
                case Hash.SET_ENTITY_INVINCIBLE:
                case RawSetInvincible:
                    Do(Ent(a, 0), e => e.IsInvincible = Bool(a, 1));
                    return null;
                case Hash.GET_ENTITY_CAN_BE_DAMAGED:
                    return Ent(a, 0) is Entity d && !d.IsInvincible;
                case Hash.SET_ENTITY_VISIBLE:
                case RawSetVisible:
                    Do(Ent(a, 0), e => e.IsVisible = Bool(a, 1));
                    return null;
                case Hash.SET_ENTITY_AS_MISSION_ENTITY:
                case RawMissionEntity:
                    Do(Ent(a, 0), e => e.IsPersistent = true);
                    return null;
                case Hash.SET_ENTITY_AS_NO_LONGER_NEEDED:
                case RawNoLongerNeeded:
                    Do(Ent(a, 0), e => e.IsPersistent = false);
                    return null;
                case Hash.IS_ENTITY_A_MISSION_ENTITY:
                case Hash.DOES_ENTITY_BELONG_TO_THIS_SCRIPT:
                    return Ent(a, 0)?.IsPersistent ?? false;
                case Hash.HAS_ENTITY_BEEN_DAMAGED_BY_ANY_PED:
                case Hash.HAS_ENTITY_BEEN_DAMAGED_BY_ENTITY:
                case RawDamagedByAnyPed:
                case RawDamagedByEntity:
                    return Ent(a, 0)?.HasBeenDamagedByAnyWeapon() ?? false;
                case Hash.CLEAR_ENTITY_LAST_DAMAGE_ENTITY:
                case Hash.CLEAR_PED_LAST_WEAPON_DAMAGE:
                case RawClearLastDamage:
                    Do(Ent(a, 0), e => e.Damaged = false);
                    return null;
                case Hash.IS_ENTITY_TOUCHING_ENTITY:
                    return Ent(a, 0) is Entity t1 && Ent(a, 1) is Entity t2 && t1.Position.DistanceTo(t2.Position) <= 1.5f;
                case Hash.HAS_ENTITY_CLEAR_LOS_TO_ENTITY:
                case RawClearLineOfSight:
                    return ClearLineOfSight(Ent(a, 0), Ent(a, 1));
                case Hash.IS_SPHERE_VISIBLE:
                    return true;
                case Hash.GET_OFFSET_FROM_ENTITY_IN_WORLD_COORDS:
                case RawOffsetInWorld:
                    return Ent(a, 0)?.GetOffsetPosition(Vec(a, 1)) ?? Vector3.Zero;
                case Hash.GET_OFFSET_FROM_ENTITY_GIVEN_WORLD_COORDS:
                case RawOffsetGivenWorld:
                    return Ent(a, 0)?.GetPositionOffset(Vec(a, 1)) ?? Vector3.Zero;
                case Hash.ATTACH_ENTITY_TO_ENTITY:
                case Hash.ATTACH_ENTITY_TO_ENTITY_PHYSICALLY:
                case RawAttach:
                case RawAttachPhysically:
                    if (Ent(a, 0) is Entity child && Ent(a, 1) is Entity parent)
                    {
                        int o = hash == Hash.ATTACH_ENTITY_TO_ENTITY_PHYSICALLY || hash == RawAttachPhysically ? 4 : 3;
                        child.AttachTo(parent, Vec(a, o), Vec(a, o + 3));
                    }
                    return null;
                case Hash.DETACH_ENTITY:
                case RawDetach:
                    Ent(a, 0)?.Detach();
                    return null;
                case Hash.IS_ENTITY_ATTACHED_TO_ENTITY:
                case RawAttachedToEntity:
                    return Ent(a, 0) is Entity att && att.AttachedTo != null && att.AttachedTo == Ent(a, 1);
                case RawEntityAttachedTo:
                    return Ent(a, 0)?.AttachedTo?.Handle ?? 0;
                case Hash.IS_POSITION_OCCUPIED:
                    {
                        Vector3 p = Vec(a, 0);
                        float r = Float(a, 3);
                        return World.Entities.Any(e => e.Position.DistanceTo(p) <= r);
                    }

                // ---- decorators ----
                case Hash.DECOR_SET_INT:
                case Hash.DECOR_SET_BOOL:
                    Do(Ent(a, 0), e => e.State.Decors[Str(a, 1) ?? string.Empty] = Arg(a, 2));
                    return true;
                case Hash.DECOR_EXIST_ON:
                    return Ent(a, 0) is Entity de && de.State.Decors.ContainsKey(Str(a, 1) ?? string.Empty);
                case Hash.DECOR_GET_INT:
                    return Ent(a, 0) is Entity di && di.State.Decors.TryGetValue(Str(a, 1) ?? string.Empty, out object iv) ? ToInt(iv) : 0;
                case Hash.DECOR_GET_BOOL:
                    return Ent(a, 0) is Entity db && db.State.Decors.TryGetValue(Str(a, 1) ?? string.Empty, out object bv) && ToInt(bv) != 0;
                case Hash.DECOR_REMOVE:
                    return Ent(a, 0) is Entity dr && dr.State.Decors.Remove(Str(a, 1) ?? string.Empty);

                // ---- animations and synchronized scenes ----
                case Hash.TASK_PLAY_ANIM:
                case RawPlayAnim:
                    if (Ped(a, 0) is Ped animPed)
                    {
                        int flags = Int(a, 6);
                        PlayAnim(animPed, Str(a, 1), Str(a, 2), Int(a, 5), (flags & 1) != 0, (flags & 2) != 0);
                        // An upper-body (16) or secondary (32) animation plays beside a running task, not in its place.
                        if ((flags & 48) == 0 || animPed.Task.Current == null)
                        {
                            animPed.Task.Record(nameof(Hash.TASK_PLAY_ANIM), Rest(a, 1));
                        }
                    }
                    return null;
                case Hash.IS_ENTITY_PLAYING_ANIM:
                case RawPlayingAnim:
                    return Anim(Ent(a, 0), Str(a, 1), Str(a, 2))?.IsPlaying ?? false;
                case Hash.GET_ENTITY_ANIM_CURRENT_TIME:
                case RawAnimTime:
                    return Anim(Ent(a, 0), Str(a, 1), Str(a, 2))?.Phase ?? 0f;
                case Hash.SET_ENTITY_ANIM_CURRENT_TIME:
                case RawSetAnimTime:
                    if (Anim(Ent(a, 0), Str(a, 1), Str(a, 2)) is AnimState setTime)
                    {
                        setTime.BasePhase = Float(a, 3);
                        setTime.Start = Game.GameTime;
                    }
                    return null;
                case Hash.SET_ENTITY_ANIM_SPEED:
                case RawSetAnimSpeed:
                    if (Anim(Ent(a, 0), Str(a, 1), Str(a, 2)) is AnimState setSpeed)
                    {
                        setSpeed.Rebase();
                        setSpeed.Speed = Float(a, 3);
                    }
                    return null;
                case Hash.STOP_ANIM_TASK:
                case RawStopAnim:
                    Ent(a, 0)?.State.Anims.Remove(AnimKey(Str(a, 1), Str(a, 2)));
                    return null;
                case Hash.GET_ANIM_DURATION:
                case RawAnimDuration:
                    return World.AnimationLengthMs / 1000f;
                case Hash.GET_ANIM_INITIAL_OFFSET_POSITION:
                    return Vec(a, 2);
                case Hash.GET_ANIM_INITIAL_OFFSET_ROTATION:
                    return Vec(a, 5);
                case Hash.CREATE_SYNCHRONIZED_SCENE:
                    {
                        int id = _nextId++;
                        Scenes[id] = new Scene { Origin = Vec(a, 0), Rotation = Vec(a, 3), Start = Game.GameTime };
                        return id;
                    }
                case Hash.SET_SYNCHRONIZED_SCENE_ORIGIN:
                    if (Scenes.TryGetValue(Int(a, 0), out Scene origin))
                    {
                        origin.Origin = Vec(a, 1);
                        origin.Rotation = Vec(a, 4);
                    }
                    return null;
                case Hash.SET_SYNCHRONIZED_SCENE_PHASE:
                    if (Scenes.TryGetValue(Int(a, 0), out Scene phase))
                    {
                        phase.BasePhase = Float(a, 1);
                        phase.Start = Game.GameTime;
                    }
                    return null;
                case Hash.SET_SYNCHRONIZED_SCENE_RATE:
                    if (Scenes.TryGetValue(Int(a, 0), out Scene rate))
                    {
                        rate.Rebase();
                        rate.Rate = Float(a, 1);
                    }
                    return null;
                case Hash.SET_SYNCHRONIZED_SCENE_HOLD_LAST_FRAME:
                    if (Scenes.TryGetValue(Int(a, 0), out Scene hold))
                    {
                        hold.Hold = Bool(a, 1);
                    }
                    return null;
                case Hash.GET_SYNCHRONIZED_SCENE_PHASE:
                    return ScenePhase(Int(a, 0));
                case Hash.IS_SYNCHRONIZED_SCENE_RUNNING:
                    return SceneRunning(Int(a, 0));
                case Hash.DISPOSE_SYNCHRONIZED_SCENE:
                    Scenes.Remove(Int(a, 0));
                    return null;
                case Hash.DETACH_SYNCHRONIZED_SCENE:
                    return null;
                case Hash.TASK_SYNCHRONIZED_SCENE:
                    if (Ped(a, 0) is Ped scenePed && Scenes.TryGetValue(Int(a, 1), out Scene scene))
                    {
                        scenePed.Position = scene.Origin;
                        scenePed.Heading = scene.Rotation.Z;
                        AnimState s = PlayAnim(scenePed, Str(a, 2), Str(a, 3), -1, false, false);
                        s.SceneId = Int(a, 1);
                        scenePed.Task.Record(hash.ToString(), Rest(a, 1));
                    }
                    return null;

                // ---- tasks ----
                case Hash.CLEAR_PED_TASKS:
                case Hash.CLEAR_PED_TASKS_IMMEDIATELY:
                case RawClearTasksNow:
                    if (Ped(a, 0) is Ped cleared)
                    {
                        cleared.Task.Clear();
                        cleared.State.ClearAnims();
                    }
                    return null;
                case Hash.CLEAR_PED_SECONDARY_TASK:
                    if (Ped(a, 0) is Ped secondary)
                    {
                        foreach (var key in secondary.State.Anims.Where(k => !k.Value.Loop || k.Value.SceneId < 0).Select(k => k.Key).ToList())
                        {
                            secondary.State.Anims.Remove(key);
                        }
                    }
                    return null;
                case Hash.GET_IS_TASK_ACTIVE:
                case RawTaskActive:
                    return IsTaskActive(Ped(a, 0), Int(a, 1));
                case Hash.GET_SCRIPT_TASK_STATUS:
                    {
                        string current = Ped(a, 0)?.Task.CurrentName;
                        bool running = current != null && AtHashValue.FromString(current).Value == UInt(a, 1);
                        // 1: running; 7: any value the tree does not take as running.
                        return running ? 1 : 7;
                    }
                case Hash.TASK_ENTER_VEHICLE:
                case RawEnterVehicle:
                    if (Ped(a, 0) is Ped enter && Veh(a, 1) is Vehicle enterVeh)
                    {
                        enter.Task.Record(nameof(Hash.TASK_ENTER_VEHICLE), Rest(a, 1));
                        VehicleSeat seat = (VehicleSeat)Int(a, 3);
                        if (seat == VehicleSeat.Any || enterVeh.IsSeatFree(seat))
                        {
                            enterVeh.PutInside(enter, seat);
                        }
                        enter.Task.Clear();
                    }
                    return null;
                case Hash.TASK_LEAVE_VEHICLE:
                case RawLeaveVehicle:
                    if (Ped(a, 0) is Ped leave)
                    {
                        leave.Task.Record(nameof(Hash.TASK_LEAVE_VEHICLE), Rest(a, 1));
                        (Veh(a, 1) ?? leave.CurrentVehicle)?.RemoveOccupant(leave);
                        leave.Task.Clear();
                    }
                    return null;
                case Hash.TASK_TURN_PED_TO_FACE_ENTITY:
                case RawFaceEntity:
                    if (Ped(a, 0) is Ped turner && Ent(a, 1) is Entity faced)
                    {
                        turner.Task.Record(nameof(Hash.TASK_TURN_PED_TO_FACE_ENTITY), Rest(a, 1));
                        turner.Heading = (faced.Position - turner.Position).ToHeading();
                    }
                    return null;
                case Hash.TASK_TURN_PED_TO_FACE_COORD:
                    if (Ped(a, 0) is Ped coordTurner)
                    {
                        coordTurner.Task.Record(hash.ToString(), Rest(a, 1));
                        coordTurner.Heading = (Vec(a, 1) - coordTurner.Position).ToHeading();
                    }
                    return null;
                case Hash.TASK_ACHIEVE_HEADING:
                    if (Ped(a, 0) is Ped achiever)
                    {
                        achiever.Task.Record(hash.ToString(), Rest(a, 1));
                        achiever.Heading = Float(a, 1);
                    }
                    return null;
                case Hash.TASK_LOOK_AT_ENTITY:
                case Hash.TASK_CLEAR_LOOK_AT:
                    return null;
                case Hash.TASK_COMBAT_PED:
                case RawCombatPed:
                    if (Ped(a, 0) is Ped fighter)
                    {
                        fighter.Task.Combat(Ped(a, 1));
                    }
                    return null;
                case Hash.GET_PED_TARGET_FROM_COMBAT_PED:
                case Hash.GET_MELEE_TARGET_FOR_PED:
                case RawCombatTarget:
                case RawMeleeTarget:
                    return Ped(a, 0)?.Task.CombatTarget?.Handle ?? 0;
                case Hash.IS_PED_IN_COMBAT:
                case RawPedInCombat:
                    {
                        Ped p = Ped(a, 0);
                        Ped target = Ped(a, 1);
                        return p != null && (target != null ? p.IsInCombatAgainst(target) : p.IsInCombat);
                    }
                case Hash.IS_PED_USING_ANY_SCENARIO:
                case RawUsingAnyScenario:
                    return (Ped(a, 0)?.Task.CurrentName ?? string.Empty).Contains("SCENARIO");
                case RawUsingScenario:
                    return Ped(a, 0)?.Task.Current is GivenTask scenario && scenario.Name.Contains("SCENARIO")
                        && scenario.Arguments.Length > 0 && string.Equals(scenario.Arguments[0] as string, Str(a, 1), StringComparison.OrdinalIgnoreCase);
                case Hash.IS_PED_IN_WRITHE:
                case RawPedInWrithe:
                    return Ped(a, 0)?.Task.CurrentName == "TASK_WRITHE";
                case RawWrithe:
                    Ped(a, 0)?.Task.Record(nameof(Hash.TASK_WRITHE), Rest(a, 1));
                    return null;
                case Hash.IS_PED_IN_COVER:
                    return (Ped(a, 0)?.Task.CurrentName ?? string.Empty).Contains("COVER");
                case Hash.IS_PED_RELOADING:
                    return Ped(a, 0)?.Task.CurrentName == "TASK_RELOAD_WEAPON";

                // ---- peds ----
                case Hash.IS_PED_HUMAN:
                case RawPedIsHuman:
                    return Ped(a, 0)?.IsHuman ?? false;
                case Hash.IS_PED_MALE:
                case RawPedMale:
                    return Ped(a, 0)?.Gender == Gender.Male;
                case Hash.GET_PED_TYPE:
                case RawPedType:
                    return (int)(Ped(a, 0)?.PedType ?? 0);
                case Hash.IS_PED_RAGDOLL:
                case RawPedRagdoll:
                    return Ped(a, 0)?.IsRagdoll ?? false;
                case Hash.SET_PED_TO_RAGDOLL:
                case Hash.SET_PED_TO_RAGDOLL_WITH_FALL:
                case RawSetRagdoll:
                    Do(Ped(a, 0), p =>
                    {
                        if (p.State.CanRagdoll)
                        {
                            p.State.RagdollUntil = Game.GameTime + System.Math.Max(Int(a, 1), Int(a, 2));
                        }
                    });
                    return true;
                case Hash.SET_PED_CAN_RAGDOLL:
                case RawSetCanRagdoll:
                    Do(Ped(a, 0), p => p.State.CanRagdoll = Bool(a, 1));
                    return null;
                case Hash.IS_PED_GETTING_UP:
                    return Ped(a, 0)?.IsGettingUp ?? false;
                case Hash.IS_PED_FALLING:
                    return Ped(a, 0)?.IsFalling ?? false;
                case Hash.IS_PED_FLEEING:
                    return Ped(a, 0)?.IsFleeing ?? false;
                case Hash.IS_PED_RUNNING:
                    return Ped(a, 0)?.IsRunning ?? false;
                case Hash.IS_PED_WALKING:
                    return Ped(a, 0)?.IsWalking ?? false;
                case Hash.IS_PED_SPRINTING:
                case RawPedSprinting:
                    return Ped(a, 0)?.IsSprinting ?? false;
                case Hash.IS_PED_STILL:
                case RawVehicleStopped:
                    return Ent(a, 0) is Entity still && still.Speed < 0.1f;
                case Hash.IS_PED_SHOOTING:
                case RawPedShooting:
                    return Ped(a, 0)?.IsShooting ?? false;
                case Hash.IS_PED_IN_MELEE_COMBAT:
                    return Ped(a, 0)?.IsInMeleeCombat ?? false;
                case Hash.IS_ANY_PED_SHOOTING_IN_AREA:
                case RawPedShootingInArea:
                    {
                        Vector3 min = Vec(a, 0);
                        Vector3 max = Vec(a, 3);
                        return World.GetAllPeds().Any(p => p.IsShooting && Inside(p.Position, min, max));
                    }
                case Hash.IS_PED_IN_VEHICLE:
                    return Ped(a, 0) is Ped inVeh && inVeh.IsInVehicle(Veh(a, 1));
                case Hash.SET_PED_INTO_VEHICLE:
                case RawSetIntoVehicle:
                    Veh(a, 1)?.PutInside(Ped(a, 0), (VehicleSeat)Int(a, 2));
                    return null;
                case Hash.CREATE_PED_INSIDE_VEHICLE:
                    return Veh(a, 0)?.CreatePedOnSeat((VehicleSeat)Int(a, 3), new Model(Int(a, 2)))?.Handle ?? 0;
                case Hash.IS_PED_CUFFED:
                case RawPedCuffed:
                    return Ped(a, 0)?.State.Cuffed ?? false;
                case Hash.SET_ENABLE_HANDCUFFS:
                case RawEnableHandcuffs:
                    Do(Ped(a, 0), p => p.State.Cuffed = Bool(a, 1));
                    return null;
                case Hash.SET_PED_CONFIG_FLAG:
                case RawSetConfigFlag:
                    Do(Ped(a, 0), p => p.SetConfigFlag(Int(a, 1), Bool(a, 2)));
                    return null;
                case Hash.GET_PED_CONFIG_FLAG:
                case RawConfigFlag:
                    return Ped(a, 0)?.GetConfigFlag(Int(a, 1)) ?? false;
                case Hash.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS:
                case RawBlockEvents:
                    Do(Ped(a, 0), p => p.BlockPermanentEvents = Bool(a, 1));
                    return null;
                case Hash.SET_PED_KEEP_TASK:
                    Do(Ped(a, 0), p => p.KeepTaskWhenMarkedAsNoLongerNeeded = Bool(a, 1));
                    return null;
                case Hash.SET_PED_CAN_BE_DRAGGED_OUT:
                    Do(Ped(a, 0), p => p.CanBeDraggedOutOfVehicle = Bool(a, 1));
                    return null;
                case Hash.SET_PED_ACCURACY:
                    Do(Ped(a, 0), p => p.Accuracy = Int(a, 1));
                    return null;
                case Hash.SET_PED_ARMOUR:
                    Do(Ped(a, 0), p => p.Armor = Int(a, 1));
                    return null;
                case Hash.SET_PED_COMBAT_MOVEMENT:
                    Do(Ped(a, 0), p => p.State.CombatMovement = Int(a, 1));
                    return null;
                case Hash.GET_PED_COMBAT_MOVEMENT:
                    return Ped(a, 0)?.State.CombatMovement ?? 0;
                case Hash.GET_PED_SOURCE_OF_DEATH:
                    return Ped(a, 0)?.Killer?.Handle ?? 0;
                case Hash.GET_PED_TIME_OF_DEATH:
                    return Ped(a, 0) is Ped dead && dead.IsDead ? dead.DeathTime : 0;
                case Hash.GET_PED_BONE_COORDS:
                case RawBoneCoords:
                    return Ped(a, 0) is Ped boned ? boned.Bones[(Bone)Int(a, 1)].Position + Vec(a, 2) : Vector3.Zero;
                case Hash.GET_PED_BONE_INDEX:
                case RawBoneIndex:
                    return Int(a, 1);
                case Hash.GET_ENTITY_BONE_INDEX_BY_NAME:
                    return 0;

                // ---- weapons ----
                case Hash.GIVE_WEAPON_TO_PED:
                case RawGiveWeapon:
                    Do(Ped(a, 0), p => p.Weapons.Give((WeaponHash)UInt(a, 1), Int(a, 2), Bool(a, 4), true));
                    return null;
                case Hash.SET_CURRENT_PED_WEAPON:
                case RawSelectWeapon:
                    Do(Ped(a, 0), p => p.Weapons.Select((WeaponHash)UInt(a, 1)));
                    return null;
                case Hash.GET_SELECTED_PED_WEAPON:
                    return (uint)(Ped(a, 0)?.Weapons.Current.Hash ?? WeaponHash.Unarmed);
                case Hash.HAS_PED_GOT_WEAPON:
                case Hash.DOES_PED_HAVE_WEAPON:
                    return Ped(a, 0)?.Weapons.HasWeapon((WeaponHash)UInt(a, 1)) ?? false;
                case Hash.REMOVE_WEAPON_FROM_PED:
                    Do(Ped(a, 0), p => p.Weapons.Remove((WeaponHash)UInt(a, 1)));
                    return null;
                case Hash.REMOVE_ALL_PED_WEAPONS:
                case RawRemoveAllWeapons:
                    Do(Ped(a, 0), p => p.Weapons.RemoveAll());
                    return null;
                case Hash.IS_PED_ARMED:
                case Hash.IS_PED_WEAPON_READY_TO_SHOOT:
                case RawPedArmed:
                    return Ped(a, 0) is Ped armed && armed.Weapons.Current.Hash != WeaponHash.Unarmed;
                case Hash.GET_AMMO_IN_PED_WEAPON:
                case RawAmmo:
                    return Ped(a, 0)?.Weapons[(WeaponHash)UInt(a, 1)].Ammo ?? 0;
                case Hash.SET_PED_AMMO:
                case RawSetAmmo:
                    Do(Ped(a, 0), p =>
                    {
                        Weapon w = p.Weapons[(WeaponHash)UInt(a, 1)];
                        if (w.IsPresent)
                        {
                            w.Ammo = Int(a, 2);
                        }
                    });
                    return null;
                case Hash.ADD_AMMO_TO_PED:
                case RawAddAmmo:
                    Do(Ped(a, 0), p =>
                    {
                        Weapon w = p.Weapons[(WeaponHash)UInt(a, 1)];
                        if (w.IsPresent)
                        {
                            w.Ammo += Int(a, 2);
                        }
                    });
                    return null;
                case Hash.SHOOT_SINGLE_BULLET_BETWEEN_COORDS:
                case RawShootBullet:
                    // The damage goes to the ped nearest the end point within 1 m, the shooter excepted.
                    Do(World.GetNearbyPeds(Vec(a, 3), 1f).FirstOrDefault(p => p != Ent(a, 9)), p => p.Health = System.Math.Max(0, p.Health - Int(a, 6)));
                    return null;
                case Hash.IS_WEAPON_VALID:
                    return Enum.IsDefined(typeof(WeaponHash), UInt(a, 0));
                case Hash.GET_WEAPONTYPE_GROUP:
                    return (uint)WeaponGroups.Of((WeaponHash)UInt(a, 0));
                case Hash.GIVE_WEAPON_COMPONENT_TO_PED:
                    Do(Ped(a, 0), p => p.State.WeaponComponents.Add(UInt(a, 2)));
                    return null;
                case Hash.HAS_PED_GOT_WEAPON_COMPONENT:
                    return Ped(a, 0) is Ped comp && comp.Weapons.HasWeapon((WeaponHash)UInt(a, 1)) && comp.State.WeaponComponents.Contains(UInt(a, 2));
                case Hash.DOES_WEAPON_TAKE_WEAPON_COMPONENT:
                    return Enum.IsDefined(typeof(WeaponHash), UInt(a, 0));

                // ---- relationship groups ----
                case Hash.ADD_RELATIONSHIP_GROUP:
                    Out(a, 1, AtHashValue.FromString(Str(a, 0)).Value);
                    return true;
                case Hash.SET_PED_RELATIONSHIP_GROUP_HASH:
                    Do(Ped(a, 0), p => p.State.RelationshipGroup = UInt(a, 1));
                    return null;
                case Hash.GET_PED_RELATIONSHIP_GROUP_HASH:
                    return Ped(a, 0)?.State.RelationshipGroup ?? 0u;
                case Hash.SET_RELATIONSHIP_BETWEEN_GROUPS:
                    Relationships[(UInt(a, 1), UInt(a, 2))] = Int(a, 0);
                    return null;
                case Hash.GET_RELATIONSHIP_BETWEEN_GROUPS:
                    return Relationship(UInt(a, 0), UInt(a, 1));
                case Hash.GET_RELATIONSHIP_BETWEEN_PEDS:
                    return Relationship(Ped(a, 0)?.State.RelationshipGroup ?? 0u, Ped(a, 1)?.State.RelationshipGroup ?? 0u);

                // ---- vehicles ----
                case Hash.IS_VEHICLE_SEAT_FREE:
                case RawSeatFree:
                    return Veh(a, 0)?.IsSeatFree((VehicleSeat)Int(a, 1)) ?? false;
                case Hash.GET_LAST_PED_IN_VEHICLE_SEAT:
                    return Veh(a, 0)?.GetPedOnSeat((VehicleSeat)Int(a, 1))?.Handle ?? 0;
                case Hash.GET_VEHICLE_MODEL_NUMBER_OF_SEATS:
                case RawModelSeatCount:
                    {
                        Model m = new Model(Int(a, 0));
                        return m.IsBike || VehicleClasses.Of(m) == VehicleClass.Cycles ? 2 : 4;
                    }
                case Hash.IS_THIS_MODEL_A_BICYCLE:
                    return VehicleClasses.Of(new Model(Int(a, 0))) == VehicleClass.Cycles;
                case Hash.SET_VEHICLE_DOOR_OPEN:
                case RawDoorOpen:
                    Do(Veh(a, 0), v => v.State.DoorRatios[Int(a, 1)] = 1f);
                    return null;
                case Hash.SET_VEHICLE_DOOR_SHUT:
                case RawDoorShut:
                    Do(Veh(a, 0), v => v.State.DoorRatios[Int(a, 1)] = 0f);
                    return null;
                case Hash.GET_VEHICLE_DOOR_ANGLE_RATIO:
                case RawDoorRatio:
                    return Veh(a, 0) is Vehicle door && door.State.DoorRatios.TryGetValue(Int(a, 1), out float ratio) ? ratio : 0f;
                case RawDoorFullyOpen:
                    return Veh(a, 0) is Vehicle open && open.State.DoorRatios.TryGetValue(Int(a, 1), out float openRatio) && openRatio >= 1f;
                case Hash.SET_VEHICLE_SEARCHLIGHT:
                    Do(Veh(a, 0), v => v.State.Searchlight = Bool(a, 1));
                    return null;
                case Hash.IS_VEHICLE_SEARCHLIGHT_ON:
                    return Veh(a, 0)?.State.Searchlight ?? false;
                case Hash.IS_VEHICLE_ON_ALL_WHEELS:
                case RawOnAllWheels:
                    return Veh(a, 0) is Vehicle wheels && !wheels.IsUpsideDown;
                case RawEngineRunning:
                    return Veh(a, 0)?.IsEngineRunning ?? false;
                case Hash.SET_VEHICLE_HAS_MUTED_SIRENS:
                    Do(Veh(a, 0), v => v.IsSirenSilent = Bool(a, 1));
                    return null;
                case Hash.SET_VEHICLE_FORWARD_SPEED:
                    Do(Veh(a, 0), v => v.Speed = Float(a, 1));
                    return null;
                case Hash.BRING_VEHICLE_TO_HALT:
                case RawHaltVehicle:
                    Do(Veh(a, 0), v => v.Velocity = Vector3.Zero);
                    return null;

                // ---- blips ----
                case Hash.ADD_BLIP_FOR_ENTITY:
                    return Ent(a, 0)?.AddBlip().Handle ?? 0;
                case Hash.ADD_BLIP_FOR_AREA:
                    return World.CreateBlip(Vec(a, 0)).Handle;
                case Hash.DOES_BLIP_EXIST:
                    return World.BlipState(Int(a, 0)) != null;
                case Hash.SET_BLIP_COORDS:
                    DoBlip(a, b => b.Position = Vec(a, 1));
                    return null;
                case Hash.SET_BLIP_ROUTE:
                    DoBlip(a, b => b.ShowRoute = Bool(a, 1));
                    return null;
                case Hash.SET_BLIP_FLASHES:
                    DoBlip(a, b => b.IsFlashing = Bool(a, 1));
                    return null;
                case Hash.SET_BLIP_ALPHA:
                    DoBlip(a, b => b.Alpha = Int(a, 1));
                    return null;
                case Hash.SET_BLIP_AS_SHORT_RANGE:
                    DoBlip(a, b => b.IsShortRange = Bool(a, 1));
                    return null;
                case Hash.GET_BLIP_INFO_ID_COORD:
                    return World.BlipState(Int(a, 0)) != null ? new Blip(Int(a, 0)).Position : Vector3.Zero;
                case Hash.GET_FIRST_BLIP_INFO_ID:
                    return 0;

                // ---- the player ----
                case Hash.SET_PLAYER_CONTROL:
                    Game.Player.CanControlCharacter = Bool(a, 1);
                    return null;
                case Hash.SET_PLAYER_INVINCIBLE:
                    Game.Player.IsInvincible = Bool(a, 1);
                    return null;
                case Hash.IS_PLAYER_PLAYING:
                    return Game.Player.Character.IsAlive;
                case Hash.IS_PLAYER_FREE_AIMING:
                    return Game.IsControlPressed(Control.Aim);
                case Hash.IS_PLAYER_FREE_AIMING_AT_ENTITY:
                    {
                        if (!Game.IsControlPressed(Control.Aim) || !(Ent(a, 1) is Entity aimed))
                        {
                            return false;
                        }
                        Ped c = Game.Player.Character;
                        RaycastResult hit = World.Raycast(c.Position, c.Position + c.ForwardVector * 100f, IntersectFlags.Peds | IntersectFlags.Vehicles | IntersectFlags.Objects, c);
                        return hit.DidHit && hit.HitEntity == aimed;
                    }
                case Hash.IS_PLAYER_BEING_ARRESTED:
                    return false;
                case Hash.CHANGE_PLAYER_PED:
                    if (Ped(a, 1) is Ped newCharacter)
                    {
                        World.PlayerPed = newCharacter;
                    }
                    return null;
                case Hash.SET_PLAYER_MODEL:
                    Game.Player.ChangeModel(new Model(Int(a, 1)));
                    return null;
                case Hash.CLEAR_PLAYER_WANTED_LEVEL:
                    Game.Player.Wanted.SetWantedLevel(0, false);
                    Game.Player.Wanted.ApplyWantedLevelChangeNow(false);
                    return null;
                case Hash.STAT_SET_INT:
                    Stats[Long(a, 0)] = Int(a, 1);
                    return true;
                case Hash.STAT_GET_INT:
                    Out(a, 1, Stats.TryGetValue(Long(a, 0), out long stat) ? (int)stat : 0);
                    return true;

                // ---- controls ----
                case Hash.DISABLE_CONTROL_ACTION:
                case RawDisableControl:
                    Game.DisableControlThisFrame((Control)Int(a, 1));
                    return null;
                case Hash.IS_CONTROL_JUST_PRESSED:
                case RawControlJustPressed:
                    return Game.IsControlJustPressed((Control)Int(a, 1));
                case Hash.IS_CONTROL_PRESSED:
                case RawControlPressed:
                    return Game.IsControlPressed((Control)Int(a, 1));
                case Hash.IS_DISABLED_CONTROL_JUST_PRESSED:
                case RawDisabledControlJustPressed:
                    return Game.IsControlJustPressedEvenIfDisabled((Control)Int(a, 1));
                case Hash.IS_DISABLED_CONTROL_PRESSED:
                case RawDisabledControlPressed:
                    return Game.IsControlPressedEvenIfDisabled((Control)Int(a, 1));
                case RawDisabledControlJustReleased:
                    return Game.IsControlJustReleasedEvenIfDisabled((Control)Int(a, 1));
                case Hash.GET_CONTROL_NORMAL:
                case RawControlNormal:
                    return Game.ControlNormal((Control)Int(a, 1), false);
                case Hash.GET_DISABLED_CONTROL_NORMAL:
                    return Game.ControlNormal((Control)Int(a, 1), true);

                // ---- screen text: recorded ----
                case Hash.BEGIN_TEXT_COMMAND_DISPLAY_HELP:
                case RawBeginHelp:
                case Hash.BEGIN_TEXT_COMMAND_DISPLAY_TEXT:
                case Hash.BEGIN_TEXT_COMMAND_PRINT:
                case Hash.BEGIN_TEXT_COMMAND_THEFEED_POST:
                    PendingText.Clear();
                    return null;
                case Hash.ADD_TEXT_COMPONENT_SUBSTRING_PLAYER_NAME:
                case RawAddTextComponent:
                    PendingText.Append(Str(a, 0));
                    return null;
                case Hash.END_TEXT_COMMAND_DISPLAY_HELP:
                case RawEndHelp:
                    Screen.Record(ScreenEntryKind.HelpText, TakeText());
                    return null;
                case Hash.END_TEXT_COMMAND_DISPLAY_TEXT:
                    Screen.Record(ScreenEntryKind.Text, TakeText());
                    return null;
                case Hash.END_TEXT_COMMAND_PRINT:
                    _messageUntil = Game.GameTime + Int(a, 0);
                    Screen.Record(ScreenEntryKind.Subtitle, TakeText());
                    return null;
                case Hash.END_TEXT_COMMAND_THEFEED_POST_TICKER:
                    Screen.Record(ScreenEntryKind.Notification, TakeText());
                    return Screen.Entries.Count;
                case Hash.END_TEXT_COMMAND_THEFEED_POST_MESSAGETEXT:
                    Screen.Record(ScreenEntryKind.Notification, Str(a, 4) + " / " + Str(a, 5) + ": " + TakeText());
                    return Screen.Entries.Count;
                case Hash.CLEAR_PRINTS:
                    _messageUntil = 0;
                    return null;
                case Hash.IS_MESSAGE_BEING_DISPLAYED:
                case RawMessageDisplayed:
                    return Game.GameTime < _messageUntil;
                case Hash.DO_SCREEN_FADE_OUT:
                case RawFadeOut:
                    _screenFadedOut = true;
                    return null;
                case Hash.DO_SCREEN_FADE_IN:
                case RawFadeIn:
                    _screenFadedOut = false;
                    return null;
                case Hash.IS_SCREEN_FADED_OUT:
                case RawScreenFadedOut:
                    return _screenFadedOut;
                case Hash.IS_SCREEN_FADED_IN:
                case RawScreenFadedIn:
                    return !_screenFadedOut;
                case Hash.IS_PAUSE_MENU_ACTIVE:
                case RawPauseMenuActive:
                    return Game.IsPaused;
                case Hash.REGISTER_PEDHEADSHOT:
                case RawRegisterHeadshot:
                    {
                        int id = _nextId++;
                        Headshots.Add(id);
                        return id;
                    }
                case Hash.IS_PEDHEADSHOT_VALID:
                case Hash.IS_PEDHEADSHOT_READY:
                case RawHeadshotValid:
                case RawHeadshotReady:
                    return Headshots.Contains(Int(a, 0));
                case Hash.UNREGISTER_PEDHEADSHOT:
                case RawUnregisterHeadshot:
                    Headshots.Remove(Int(a, 0));
                    return null;
                case Hash.CREATE_CAM_WITH_PARAMS:
                    {
                        int id = _nextId++;
                        Cameras.Add(id);
                        return id;
                    }
                case Hash.DOES_CAM_EXIST:
                    return Cameras.Contains(Int(a, 0));
                case Hash.DESTROY_CAM:
                    Cameras.Remove(Int(a, 0));
                    return null;
                case Hash.GET_GAMEPLAY_CAM_ROT:
                    return new Vector3(0f, 0f, GameplayCamera.Direction.ToHeading());

                // ---- map, clock, probes ----
                case Hash.GET_GROUND_Z_FOR_3D_COORD:
                case RawGroundZ:
                    Out(a, 3, World.GroundHeight);
                    return true;
                case Hash.GET_WATER_HEIGHT:
                    return false;
                case Hash.GET_CLOSEST_VEHICLE_NODE:
                    Out(a, 3, OnGround(Vec(a, 0)));
                    return true;
                case Hash.GET_CLOSEST_VEHICLE_NODE_WITH_HEADING:
                case RawVehicleNodeWithHeading:
                    Out(a, 3, OnGround(Vec(a, 0)));
                    Out(a, 4, 0f);
                    return true;
                case Hash.GET_NTH_CLOSEST_VEHICLE_NODE_WITH_HEADING:
                    Out(a, 4, OnGround(Vec(a, 0)));
                    Out(a, 5, 0f);
                    return true;
                case Hash.GET_ROAD_BOUNDARY_USING_HEADING:
                case RawRoadBoundary:
                    Out(a, 4, OnGround(Vec(a, 0)));
                    return true;
                case Hash.GET_SAFE_COORD_FOR_PED:
                case RawSafeCoordForPed:
                    Out(a, 4, OnGround(Vec(a, 0)));
                    return true;
                case Hash.IS_POINT_ON_ROAD:
                case RawPointOnRoad:
                    return true;
                case Hash.GET_HEADING_FROM_VECTOR_2D:
                case RawHeadingFromVector:
                    return new Vector3(Float(a, 0), Float(a, 1), 0f).ToHeading();
                case Hash.GET_NAME_OF_ZONE:
                case Hash.GET_STREET_NAME_FROM_HASH_KEY:
                case Hash.GET_FILENAME_FOR_AUDIO_CONVERSATION:
                case Hash.GET_PEDHEADSHOT_TXD_STRING:
                    return string.Empty;
                case Hash.GET_STREET_NAME_AT_COORD:
                    Out(a, 3, 0);
                    Out(a, 4, 0);
                    return null;
                case RawAddToClockTime:
                    _clockMinutesAdded += Int(a, 0) * 60 + Int(a, 1);
                    return null;
                case RawSetTimeScale:
                    Game.TimeScale = Float(a, 0);
                    return null;
                case Hash.GET_CLOCK_HOURS:
                    return (ClockStartHour + (Game.GameTime / MillisecondsPerGameMinute + _clockMinutesAdded) / 60) % 24;
                case Hash.GET_MILLISECONDS_PER_GAME_MINUTE:
                    return MillisecondsPerGameMinute;
                case Hash.START_EXPENSIVE_SYNCHRONOUS_SHAPE_TEST_LOS_PROBE:
                    {
                        int id = _nextId++;
                        ShapeTests[id] = World.Raycast(Vec(a, 0), Vec(a, 3), (IntersectFlags)Int(a, 6), Ent(a, 7));
                        return id;
                    }
                case Hash.GET_SHAPE_TEST_RESULT:
                    {
                        if (!ShapeTests.TryGetValue(Int(a, 0), out RaycastResult r))
                        {
                            return 0;
                        }
                        ShapeTests.Remove(Int(a, 0));
                        Out(a, 1, r.DidHit);
                        Out(a, 2, r.HitPosition);
                        Out(a, 3, r.SurfaceNormal);
                        Out(a, 4, r.HitEntity?.Handle ?? 0);
                        // 2: the result is ready.
                        return 2;
                    }
                case RawShockingEventForEntity:
                case RawShockingEventAtPosition:
                    {
                        int id = _nextId++;
                        ShockingEvents.Add(id);
                        return id;
                    }
                case RawRemoveShockingEvent:
                    return ShockingEvents.Remove(Int(a, 0));
                case Hash.IS_ANY_SPEECH_PLAYING:
                case Hash.IS_HUD_COMPONENT_ACTIVE:
                case Hash.DOES_CONTEXT_EXIST_FOR_THIS_PED:
                    return false;
                case RawGoStraightToCoord:
                    hash = Hash.TASK_GO_STRAIGHT_TO_COORD;
                    break;
                case RawFollowNavMeshToCoord:
                    hash = Hash.TASK_FOLLOW_NAV_MESH_TO_COORD;
                    break;
            }

            if (hash.ToString().StartsWith("TASK_", StringComparison.Ordinal) && Ped(a, 0) is Ped tasked)
            {
                tasked.Task.Record(hash.ToString(), Rest(a, 1));
            }
            return null;
        }

        private static bool IsTaskActive(Ped ped, int index)
        {
            if (ped == null)
            {
                return false;
            }
            if (index == SynchronizedSceneTaskIndex)
            {
                return ped.State.Anims.Values.Any(s => s.SceneId >= 0 && s.IsPlaying);
            }
            string current = ped.Task.CurrentName;
            return current != null && TaskIndexNames.TryGetValue(index, out string[] names) && names.Contains(current);
        }

        private static int Relationship(uint first, uint second)
        {
            // 3 when nothing was set between the two groups.
            return Relationships.TryGetValue((first, second), out int value) ? value : 3;
        }

        private static bool ClearLineOfSight(Entity from, Entity to)
        {
            if (from == null || to == null)
            {
                return false;
            }
            RaycastResult hit = World.Raycast(from.Position, to.Position, IntersectFlags.Vehicles | IntersectFlags.Objects, from);
            return !hit.DidHit || hit.HitEntity == to;
        }

        internal static AnimState PlayAnim(Entity entity, string dict, string name, int duration, bool loop, bool hold)
        {
            var state = new AnimState { Start = Game.GameTime, DurationMs = duration, Loop = loop, Hold = hold };
            entity.State.Anims[AnimKey(dict, name)] = state;
            return state;
        }

        private static AnimState Anim(Entity entity, string dict, string name)
        {
            return entity != null && entity.State.Anims.TryGetValue(AnimKey(dict, name), out AnimState s) ? s : null;
        }

        private static string AnimKey(string dict, string name) => (dict ?? string.Empty) + "/" + (name ?? string.Empty);

        private static string TakeText()
        {
            string text = PendingText.ToString();
            PendingText.Clear();
            return text;
        }

        private static Vector3 OnGround(Vector3 p) => new Vector3(p.X, p.Y, World.GroundHeight);

        private static bool Inside(Vector3 p, Vector3 min, Vector3 max)
        {
            return p.X >= System.Math.Min(min.X, max.X) && p.X <= System.Math.Max(min.X, max.X)
                && p.Y >= System.Math.Min(min.Y, max.Y) && p.Y <= System.Math.Max(min.Y, max.Y)
                && p.Z >= System.Math.Min(min.Z, max.Z) && p.Z <= System.Math.Max(min.Z, max.Z);
        }

        private static void Do<T>(T target, Action<T> action) where T : class
        {
            if (target != null)
            {
                action(target);
            }
        }

        private static void DoBlip(InputArgument[] a, Action<BlipData> action)
        {
            BlipData data = World.BlipState(Int(a, 0));
            if (data != null)
            {
                action(data);
            }
        }

        // ---- arguments ----

        private static object Arg(InputArgument[] a, int i) => i < a.Length ? a[i]?.Value : null;

        private static object[] Rest(InputArgument[] a, int from) => a.Skip(from).Select(x => x?.Value).ToArray();

        private static string Str(InputArgument[] a, int i) => Arg(a, i) as string;

        private static int Int(InputArgument[] a, int i) => ToInt(Arg(a, i));

        private static uint UInt(InputArgument[] a, int i) => unchecked((uint)ToLong(Arg(a, i)));

        private static long Long(InputArgument[] a, int i) => ToLong(Arg(a, i));

        private static int ToInt(object v) => unchecked((int)ToLong(v));

        private static long ToLong(object v)
        {
            switch (v)
            {
                case null: return 0;
                case int i: return i;
                case uint u: return u;
                case long l: return l;
                case ulong ul: return unchecked((long)ul);
                case float f: return (long)f;
                case double d: return (long)d;
                case bool b: return b ? 1 : 0;
                case Entity e: return e.Handle;
                default: return 0;
            }
        }

        private static float Float(InputArgument[] a, int i)
        {
            switch (Arg(a, i))
            {
                case float f: return f;
                case double d: return (float)d;
                case int n: return n;
                case uint u: return u;
                case long l: return l;
                default: return 0f;
            }
        }

        private static bool Bool(InputArgument[] a, int i) => ToLong(Arg(a, i)) != 0;

        private static Vector3 Vec(InputArgument[] a, int i) => new Vector3(Float(a, i), Float(a, i + 1), Float(a, i + 2));

        private static Entity Ent(InputArgument[] a, int i)
        {
            object v = Arg(a, i);
            if (v is Entity e)
            {
                return e.Exists() ? e : null;
            }
            return v is int || v is uint || v is long ? World.Find(ToInt(v)) : null;
        }

        private static Ped Ped(InputArgument[] a, int i) => Ent(a, i) as Ped;

        private static Vehicle Veh(InputArgument[] a, int i) => Ent(a, i) as Vehicle;

        private static void Out(InputArgument[] a, int i, object value)
        {
            if (i < a.Length && a[i] is OutputArgument o)
            {
                o.SetResult(value);
            }
        }

        /// <summary>Converts a native's answer to the asked type (entity handles to entities).</summary>
        internal static T Convert<T>(object value)
        {
            if (value == null)
            {
                return default(T);
            }
            if (value is T t)
            {
                return t;
            }
            Type type = typeof(T);
            if (typeof(Entity).IsAssignableFrom(type))
            {
                return World.Find(ToInt(value)) is T found ? found : default(T);
            }
            if (type == typeof(bool))
            {
                return (T)(object)(ToLong(value) != 0);
            }
            if (type == typeof(int))
            {
                return (T)(object)ToInt(value);
            }
            if (type == typeof(uint))
            {
                return (T)(object)unchecked((uint)ToLong(value));
            }
            if (type == typeof(long))
            {
                return (T)(object)ToLong(value);
            }
            if (type == typeof(ulong))
            {
                return (T)(object)unchecked((ulong)ToLong(value));
            }
            if (type == typeof(float))
            {
                return (T)(object)(value is double d ? (float)d : (float)ToLong(value));
            }
            if (type == typeof(string))
            {
                return (T)(object)value.ToString();
            }
            return default(T);
        }
    }
}
