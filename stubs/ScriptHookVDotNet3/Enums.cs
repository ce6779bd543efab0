// Stand-in of the game host's script API (GTA enums), written from this tree's callers; not the real library.
// Each enum holds the names this tree uses; values are this stand-in's own and need not match the game's
// (model and weapon kinds are the one-at-a-time hash of their own names, as AtHashValue.FromString gives),
// except Control, PedType and WeaponHash.Unarmed: the tree also passes these as the game's raw numbers
// (IS_CONTROL_*(0, 175), GET_PED_TYPE == 6, SET_CURRENT_PED_WEAPON(ped, 0xA2719263)), so they carry the game's values.
using System;

namespace GTA
{
    /// <summary>How an entity came into the world (Mission: created by a script, as every entity here is unless the host says otherwise).</summary>
    public enum EntityPopulationType
    {
        Mission,
        RandomParked,
    }

    /// <summary>A seat of a vehicle; passenger seats count from 0.</summary>
    public enum VehicleSeat
    {
        None = -3,
        Any = -2,
        Driver = -1,
        Passenger = 0,
        RightFront = 0,
        LeftRear = 1,
        RightRear = 2,
        ExtraSeat1 = 3,
    }

    /// <summary>A weapon kind.</summary>
    public enum WeaponHash : uint
    {
        Unarmed = 2725352035U,
        APPistol = 3513313458U,
        AdvancedRifle = 1135223461U,
        AssaultRifle = 1178632497U,
        AssaultRifleMk2 = 3469937213U,
        AssaultSMG = 149773542U,
        AssaultShotgun = 2976165559U,
        BattleAxe = 1904063264U,
        BullpupRifle = 4111161260U,
        BullpupRifleMk2 = 3856257245U,
        BullpupShotgun = 170292434U,
        CarbineRifle = 557283331U,
        CarbineRifleMk2 = 3407855203U,
        CeramicPistol = 23500851U,
        CombatMG = 3546658305U,
        CombatMGMk2 = 988211840U,
        CombatPDW = 2847539595U,
        CombatPistol = 3061977271U,
        CombatShotgun = 434036651U,
        CompactRifle = 2770843496U,
        DoubleActionRevolver = 1874911841U,
        DoubleBarrelShotgun = 1468523165U,
        FireExtinguisher = 1940617049U,
        FlareGun = 3035381800U,
        Flashlight = 1661641873U,
        GolfClub = 547885528U,
        GrenadeLauncher = 286056380U,
        Gusenberg = 2303697464U,
        Hatchet = 3909687070U,
        HeavyPistol = 1472867502U,
        HeavyRifle = 810101239U,
        HeavyShotgun = 2849466460U,
        Knife = 3063972649U,
        MG = 2990172543U,
        Machete = 220443868U,
        MachinePistol = 2933533538U,
        MarksmanPistol = 435187631U,
        MicroSMG = 2884130616U,
        MilitaryRifle = 1195402369U,
        MiniSMG = 391969981U,
        NavyRevolver = 814328531U,
        Nightstick = 76716207U,
        Parachute = 1532858877U,
        PericoPistol = 3279467295U,
        Pistol = 2038363526U,
        Pistol50 = 249987577U,
        PistolMk2 = 2830064038U,
        PistolXM3 = 1706293450U,
        PoolCue = 4071220325U,
        PumpShotgun = 501143634U,
        PumpShotgunMk2 = 2533377680U,
        Revolver = 3716489120U,
        RevolverMk2 = 1447186480U,
        SMG = 3778552555U,
        SMGMk2 = 1188840182U,
        SNSPistol = 612950179U,
        SNSPistolMk2 = 3937821486U,
        SawnOffShotgun = 1185035883U,
        SniperRifle = 2492922634U,
        SpecialCarbine = 142214694U,
        SpecialCarbineMk2 = 824387913U,
        StoneHatchet = 3879828657U,
        StunGun = 2262051788U,
        SweeperShotgun = 3296276902U,
        SwitchBlade = 3342636137U,
        TacticalRifle = 316044530U,
        TecPistol = 1260338091U,
        VintagePistol = 4035455881U,
    }

    /// <summary>A vehicle model.</summary>
    public enum VehicleHash : uint
    {
        Akuma = 1672195559U,
        Ambulance = 1171614426U,
        Bagger = 2154536131U,
        Barracks = 3471458123U,
        Barracks2 = 1074326203U,
        Barracks3 = 630371791U,
        Bati = 4180675781U,
        Crusader = 321739290U,
        Daemon = 2006142190U,
        FBI = 1127131465U,
        FBI2 = 2647026068U,
        FireTruck = 1433415128U,
        Insurgent = 2434067162U,
        Insurgent2 = 2071877360U,
        Insurgent3 = 2370534026U,
        Police = 2046537925U,
        Police2 = 2667966721U,
        Police3 = 1912215274U,
        Police4 = 2321795001U,
        PoliceOld1 = 2758042359U,
        PoliceOld2 = 2515846680U,
        PoliceT = 456714581U,
        Polmav = 353883353U,
        Pranger = 741586030U,
        Riot = 3089277354U,
        Sanchez = 788045382U,
        Sheriff = 2611638396U,
        Sheriff2 = 1922257928U,
        Valkyrie = 2694714877U,
    }

    /// <summary>A ped model.</summary>
    public enum PedHash : uint
    {
        Armymech01SMY = 3777683985U,
        Cop01SMY = 1044692415U,
        Franklin = 1153582740U,
        Michael = 1435709240U,
        Sheriff01SMY = 14145708U,
        Swat01SMY = 2869270141U,
        Trevor = 657970604U,
    }

    /// <summary>An input control the game reads; each value is the game's control id (INPUT_* in the comment).</summary>
    public enum Control
    {
        LookLeftRight = 1,                  // INPUT_LOOK_LR
        LookUpDown = 2,                     // INPUT_LOOK_UD
        WeaponWheelUpDown = 12,             // INPUT_WEAPON_WHEEL_UD
        WeaponWheelLeftRight = 13,          // INPUT_WEAPON_WHEEL_LR
        SelectNextWeapon = 16,              // INPUT_SELECT_NEXT_WEAPON
        SelectPrevWeapon = 17,              // INPUT_SELECT_PREV_WEAPON
        CharacterWheel = 19,                // INPUT_CHARACTER_WHEEL
        MultiplayerInfo = 20,               // INPUT_MULTIPLAYER_INFO
        Sprint = 21,                        // INPUT_SPRINT
        Jump = 22,                          // INPUT_JUMP
        Enter = 23,                         // INPUT_ENTER
        Attack = 24,                        // INPUT_ATTACK
        Aim = 25,                           // INPUT_AIM
        MoveLeftRight = 30,                 // INPUT_MOVE_LR
        MoveUpDown = 31,                    // INPUT_MOVE_UD
        MoveDownOnly = 33,                  // INPUT_MOVE_DOWN_ONLY
        Duck = 36,                          // INPUT_DUCK
        SelectWeapon = 37,                  // INPUT_SELECT_WEAPON
        VehicleGunLeftRight = 66,           // INPUT_VEH_GUN_LR
        VehicleGunUpDown = 67,              // INPUT_VEH_GUN_UD
        VehicleAim = 68,                    // INPUT_VEH_AIM
        VehicleAttack = 69,                 // INPUT_VEH_ATTACK
        VehicleAttack2 = 70,                // INPUT_VEH_ATTACK2
        VehicleExit = 75,                   // INPUT_VEH_EXIT
        VehicleHorn = 86,                   // INPUT_VEH_HORN
        VehiclePassengerAim = 91,           // INPUT_VEH_PASSENGER_AIM
        VehiclePassengerAttack = 92,        // INPUT_VEH_PASSENGER_ATTACK
        MeleeAttackLight = 140,             // INPUT_MELEE_ATTACK_LIGHT
        MeleeAttackHeavy = 141,             // INPUT_MELEE_ATTACK_HEAVY
        MeleeAttackAlternate = 142,         // INPUT_MELEE_ATTACK_ALTERNATE
        SelectCharacterMultiplayer = 169,   // INPUT_SELECT_CHARACTER_MULTIPLAYER
        PhoneDown = 173,                    // INPUT_CELLPHONE_DOWN
        PhoneLeft = 174,                    // INPUT_CELLPHONE_LEFT
        PhoneRight = 175,                   // INPUT_CELLPHONE_RIGHT
        FrontendDown = 187,                 // INPUT_FRONTEND_DOWN
        FrontendUp = 188,                   // INPUT_FRONTEND_UP
        FrontendLeft = 189,                 // INPUT_FRONTEND_LEFT
        FrontendRight = 190,                // INPUT_FRONTEND_RIGHT
        FrontendAccept = 201,               // INPUT_FRONTEND_ACCEPT
        FrontendCancel = 202,               // INPUT_FRONTEND_CANCEL
        ScriptRightAxisX = 220,             // INPUT_SCRIPT_RIGHT_AXIS_X
        ScriptRightAxisY = 221,             // INPUT_SCRIPT_RIGHT_AXIS_Y
        Attack2 = 257,                      // INPUT_ATTACK2
        MeleeAttack1 = 263,                 // INPUT_MELEE_ATTACK1
        MeleeAttack2 = 264,                 // INPUT_MELEE_ATTACK2
    }

    /// <summary>Class of a vehicle model (Sedans: every model this stand-in does not class otherwise).</summary>
    public enum VehicleClass
    {
        Sedans,
        Boats,
        Commercial,
        Cycles,
        Emergency,
        Helicopters,
        Industrial,
        Military,
        Motorcycles,
        Planes,
        Service,
        Trains,
        Utility,
    }

    /// <summary>Group of a weapon (Other: every weapon not in a named group).</summary>
    public enum WeaponGroup : uint
    {
        Other,
        Melee,
        Thrown,
        Unarmed,
    }

    /// <summary>Colour of a blip.</summary>
    public enum BlipColor
    {
        White,
        Red,
        Green,
        Blue,
        Yellow,
        Yellow2,
    }

    /// <summary>Flags of driving tasks.</summary>
    [Flags]
    public enum VehicleDrivingFlags : uint
    {
        None = 0,
        StopForVehicles = 1,
        StopForPeds = 2,
        SteerAroundObjects = 4,
        YieldToPeds = 8,
        AllowGoingWrongWay = 16,
        FollowTraffic = 32,
    }

    /// <summary>Door lock state of a vehicle.</summary>
    public enum VehicleLockStatus
    {
        Unlocked,
        Locked,
        LockedForPlayer,
    }

    /// <summary>What a ray can hit.</summary>
    [Flags]
    public enum IntersectFlags
    {
        Map = 1,
        Vehicles = 2,
        Peds = 4,
        Objects = 8,
        MissionEntities = 16,
        Everything = -1,
    }

    /// <summary>How a ped leaves a vehicle.</summary>
    [Flags]
    public enum LeaveVehicleFlags
    {
        None = 0,
        WarpOut = 16,
    }

    /// <summary>How a ped enters a vehicle.</summary>
    [Flags]
    public enum EnterVehicleFlags
    {
        None = 0,
    }

    /// <summary>How the ground height is probed.</summary>
    public enum GetGroundHeightMode
    {
        Normal,
    }

    /// <summary>Icon of a blip.</summary>
    public enum BlipSprite
    {
        Standard,
        Friend,
        Helicopter,
        Jet,
    }

    /// <summary>Shape of a drawn marker.</summary>
    public enum MarkerType
    {
        VerticalCylinder,
        HorizontalCircleSkinny,
    }

    /// <summary>A ped bone.</summary>
    public enum Bone
    {
        SKEL_R_Hand = 57005,
        PH_R_Hand = 28422,
        SkelLeftHand = 18905,
        SkelRightHand = 57005,
    }

    /// <summary>Gender of a ped.</summary>
    public enum Gender
    {
        Male,
        Female,
    }

    /// <summary>How a fighting ped answers threats.</summary>
    [Flags]
    public enum TaskThreatResponseFlags
    {
        None = 0,
        AlwaysFightTarget = 1,
    }

    /// <summary>Flags of combat tasks.</summary>
    [Flags]
    public enum TaskCombatFlags
    {
        None = 0,
    }

    /// <summary>Title of the on-screen keyboard.</summary>
    public enum WindowTitle
    {
        CellEmashSod,
    }

    /// <summary>Formation of a ped group.</summary>
    public enum Formation
    {
        Diamond,
    }

    /// <summary>Driving style of a ped.</summary>
    public enum DrivingStyle
    {
        Normal = 786603,
        AvoidTraffic = 786468,
    }

    /// <summary>Flags of an animation.</summary>
    [Flags]
    public enum AnimationFlags
    {
        None = 0,
        Loop = 1,
        UpperBodyOnly = 16,
        Secondary = 32,
    }

    /// <summary>Kind of ped; each value is the game's ped type (PED_TYPE_* in the comment), as GET_PED_TYPE returns it.</summary>
    public enum PedType
    {
        Player0 = 0,                        // PED_TYPE_PLAYER_0: Michael
        Player1 = 1,                        // PED_TYPE_PLAYER_1: Franklin
        Player2 = 3,                        // PED_TYPE_PLAYER_2: Trevor
        CivMale = 4,                        // PED_TYPE_CIVMALE
        CivFemale = 5,                      // PED_TYPE_CIVFEMALE
        Cop = 6,                            // PED_TYPE_COP
        Swat = 27,                          // PED_TYPE_SWAT
        Army = 29,                          // PED_TYPE_ARMY
    }
}

namespace GTA.NaturalMotion
{
    // This tree imports GTA.NaturalMotion (InteractV/Helpers/PedUtils.cs) but calls nothing in it; this internal
    // type only makes the namespace exist for that using directive.
    internal static class NamespaceMarker
    {
    }
}
