namespace Animations
{
    /// <summary>
    /// Hidden labels of the ped action menu.
    /// Their text is missing data, so each is a blank placeholder.
    /// </summary>
    internal static class UiText
    {
        public static readonly string Empty = "";
        public static readonly string Options = "";
        public static readonly string PedMenuBanner = "";
        public static readonly string PedMenuBannerSp = "";
        public static readonly string PedMenuChoicesDone = "";
        public static readonly string PedMenuChoicesDoneSp = "";
        private static readonly string PedMenuNoCallbackFormat = "";
        /// <summary>Formats the notice for a menu item with no callback; text is the item's label.</summary>
        public static string PedMenuNoCallback(string text) { return string.Format(PedMenuNoCallbackFormat, text); }
        public static readonly string PedMenuTitle = "";
    }
}

namespace AmbulanceStates
{
    /// <summary>
    /// Hidden log formats of StepRunner, in zh/en pairs. It lives in AmbulanceStates, which StepRunner
    /// imports and where no file uses System.Text.Encoding, so it shadows nothing.
    /// Their text is missing data, so each is a blank placeholder.
    /// </summary>
    internal static class Encoding
    {
        public static readonly string en0 = "";
        public static readonly string en1 = "";
        public static readonly string en103_ch = "";
        public static readonly string en104_ch = "";
        public static readonly string en108_ch = "";
        public static readonly string en111_ch = "";
        public static readonly string en115_ch = "";
        public static readonly string en116_ch = "";
        public static readonly string en120_ch = "";
        public static readonly string en121_ch = "";
        public static readonly string en123_ch = "";
        public static readonly string en125_ch = "";
        public static readonly string en126_ch = "";
        public static readonly string en130_ch = "";
        public static readonly string en132_ch = "";
        public static readonly string en133_ch = "";
        public static readonly string en135_ch = "";
        public static readonly string en143_ch = "";
        public static readonly string en149_ch = "";
        public static readonly string en151_ch = "";
        public static readonly string en153_ch = "";
        public static readonly string en155_ch = "";
        public static readonly string en157_ch = "";
        public static readonly string en159_ch = "";
        public static readonly string en160_ch = "";
        public static readonly string en161_ch = "";
        public static readonly string en64_ch = "";
        public static readonly string en68_ch = "";
        public static readonly string en70_ch = "";
        public static readonly string en71_ch = "";
        public static readonly string en73_ch = "";
        public static readonly string en74_ch = "";
        public static readonly string en76_ch = "";
        public static readonly string en77_ch = "";
        public static readonly string en78_ch = "";
        public static readonly string en8 = "";
        public static readonly string en80_ch = "";
        public static readonly string en84_ch = "";
        public static readonly string en85_ch = "";
        public static readonly string en87_ch = "";
        public static readonly string en88_ch = "";
        public static readonly string en9 = "";
        public static readonly string en95_ch = "";
        public static readonly string en97_ch = "";
        public static readonly string en99_ch = "";
        public static readonly string zh103_ch = "";
        public static readonly string zh104_ch = "";
        public static readonly string zh107_ch = "";
        public static readonly string zh108_ch = "";
        public static readonly string zh111_ch = "";
        public static readonly string zh113_ch = "";
        public static readonly string zh115_ch = "";
        public static readonly string zh116_ch = "";
        public static readonly string zh118_ch = "";
        public static readonly string zh120 = "";
        public static readonly string zh120_ch = "";
        public static readonly string zh121 = "";
        public static readonly string zh123_ch = "";
        public static readonly string zh125_ch = "";
        public static readonly string zh126_ch = "";
        public static readonly string zh130_ch = "";
        public static readonly string zh133_ch = "";
        public static readonly string zh135_ch = "";
        public static readonly string zh13_ch = "";
        public static readonly string zh143_ch = "";
        public static readonly string zh145_ch = "";
        public static readonly string zh155 = "";
        public static readonly string zh159_ch = "";
        public static readonly string zh160_ch = "";
        public static readonly string zh161_ch = "";
        public static readonly string zh167 = "";
        public static readonly string zh170 = "";
        public static readonly string zh19_ch = "";
        public static readonly string zh2 = "";
        public static readonly string zh21_ch = "";
        public static readonly string zh26 = "";
        public static readonly string zh3 = "";
        public static readonly string zh32_ch = "";
        public static readonly string zh41_ch = "";
        public static readonly string zh43_ch = "";
        public static readonly string zh45_ch = "";
        public static readonly string zh47_ch = "";
        public static readonly string zh49_ch = "";
        public static readonly string zh51_ch = "";
        public static readonly string zh58 = "";
        public static readonly string zh60 = "";
        public static readonly string zh61_ch = "";
        public static readonly string zh64_ch = "";
        public static readonly string zh68_ch = "";
        public static readonly string zh70_ch = "";
        public static readonly string zh71_ch = "";
        public static readonly string zh73_ch = "";
        public static readonly string zh74_ch = "";
        public static readonly string zh76_ch = "";
        public static readonly string zh77_ch = "";
        public static readonly string zh78_ch = "";
        public static readonly string zh80_ch = "";
        public static readonly string zh81_ch = "";
        public static readonly string zh84_ch = "";
        public static readonly string zh85_ch = "";
        public static readonly string zh87_ch = "";
        public static readonly string zh88_ch = "";
        public static readonly string zh91_ch = "";
        public static readonly string zh93_ch = "";
        public static readonly string zh95_ch = "";
        public static readonly string zh97_ch = "";
        public static readonly string zh99_ch = "";
        public static readonly string zhA27_ch = "";
        public static readonly string zhA8_ch = "";
        public static readonly string zhD89_ch = "";
        public static readonly string zhD92_ch = "";
        public static readonly string zhE159_ch = "";
    }
}

namespace App.MilitaryPatrols
{
    /// <summary>
    /// Hidden strings of the attack scene enhancements.
    /// Their text is missing data, so each is a blank placeholder.
    /// </summary>
    internal static class InteractionAIConstants
    {
        public static readonly string UnknownPedGroup = "";
    }
}

namespace App.Reporting
{
    /// <summary>
    /// Hidden strings of the step runner.
    /// Their text is missing data, so each is a blank placeholder.
    /// </summary>
    internal static class ValueStrings
    {
        public static readonly string Question = "";
    }
}

namespace InteractV
{
    /// <summary>
    /// Hidden names of the script's law test modes.
    /// Their text is missing data, so each is a blank placeholder.
    /// </summary>
    internal static class CommandNames
    {
        public static readonly string ModeLawCarTwoOne = "";
        public static readonly string ModeLawNow = "";
        public static readonly string ModeLawOne = "";
        public static readonly string ModeLawTwoOne = "";
        public static readonly string ModeLawWanted = "";
        public static readonly string ModeLawWantedCarLoop = "";
        public static readonly string ModeLawWantedCarTwoOne = "";
    }

    /// <summary>
    /// Hidden names of interaction definitions the script looks up.
    /// Their text is missing data, so each is a blank placeholder.
    /// </summary>
    internal static class InteractionRegistry
    {
        public static readonly string PlayerArmedReaction = "";
        public static readonly string PoliceCallout = "";
    }
}

namespace InteractV.ConquestMatch
{
    /// <summary>
    /// Hidden strings of the area conquest.
    /// Their text is missing data, so each is a blank placeholder.
    /// </summary>
    internal static class AreaConquestDefinitions
    {
        public static readonly string ConquestGroupType = "";
    }

    /// <summary>
    /// Hidden messages of the phone operations.
    /// Their text is missing data, so each is a blank placeholder.
    /// </summary>
    internal static class MatchKey
    {
        public static readonly string CannotReachPlayer = "";
        public static readonly string InfantryPlayerLocationBlocked = "";
        public static readonly string UnknownLocation = "";
    }
}

namespace InteractV.Constants
{
    /// <summary>
    /// Hidden actor keys of the curated test scenes.
    /// Their text is missing data, so each is a blank placeholder.
    /// </summary>
    internal static class AT
    {
        public static readonly string ACTION_TALK = "";
        public static readonly string LAWPED = "";
        public static readonly string LAW_PED_C = "";
        public static readonly string LEADER_A = "";
        public static readonly string LEADER_B = "";
    }

    /// <summary>
    /// Hidden step types, parameter names, actor keys and group types.
    /// Their text is missing data, so each is a blank placeholder.
    /// </summary>
    internal static class InteractConstants
    {
        public static readonly string ACTOR_LEADER_A = "";
        public static readonly string ACTOR_LEADER_B = "";
        public static readonly string ACTOR_ROLE_ALLY = "";
        public static readonly string DEFAULT_BEHAVIOR_PROFILE = "";
        public static readonly string GROUP_TYPE_GANG = "";
        public static readonly string GROUP_TYPE_LAW = "";
        public static readonly string LOG_LEADER_REACTION_SKIPPED = "";
        public static readonly string PARAM_BEHAVIOR_PROFILE = "";
        public static readonly string PARAM_VEHICLE_LOCKDOWN = "";
        public static readonly string STEP_TYPE_ARMED_STANDOFF = "";
        public static readonly string STEP_TYPE_AUTO_CHASE_LAW = "";
        public static readonly string STEP_TYPE_AUTO_REACT = "";
        public static readonly string STEP_TYPE_ESCORT = "";
        public static readonly string STEP_TYPE_FULLCHASE = "";
        public static readonly string STEP_TYPE_LAW_GROUP_JOIN = "";
        public static readonly string STEP_TYPE_LAW_PURSUIT = "";
        public static readonly string STEP_TYPE_PERMIT_CONFRONTATION = "";
        public static readonly string STEP_TYPE_PURSUIT = "";
        public static readonly string STEP_TYPE_SHADOW = "";
        public static readonly string STEP_TYPE_STATE_EMERGENCY_DEPLOYMENT_RESPONSE = "";
        public static readonly string STEP_TYPE_VEHICLE_PURSUIT = "";
        public static readonly string STEP_TYPE_WANTED_COMBAT = "";
    }

    /// <summary>
    /// Hidden spawn references of the curated test scenes.
    /// Their text is missing data, so each is a blank placeholder.
    /// </summary>
    internal static class SpawnData
    {
        public static readonly string METRO_POLICE = "";
    }

    /// <summary>
    /// Hidden state keys of the curated test scenes.
    /// Their text is missing data, so each is a blank placeholder.
    /// </summary>
    internal static class ST
    {
        public static readonly string ACAT_ENTERVEHICLE = "";
        public static readonly string ACAT_PUTINVEHICLEVIAPASSENGERSEAT = "";
        public static readonly string LAW_PED_C = "";
        public static readonly string STATE_CURATED_TEST = "";
    }

    /// <summary>
    /// Hidden messages of the curated test scenes.
    /// Their text is missing data, so each is a blank placeholder.
    /// </summary>
    internal static class StringRes
    {
        public static readonly string Debug_Civil = "";
        public static readonly string Debug_Dead = "";
        public static readonly string Debug_GangNone = "";
        public static readonly string Debug_StateSuffix = "";
        public static readonly string Error_ActorCreation = "";
        public static readonly string Error_BuildBehaviorFailed = "";
        public static readonly string Error_BuildBehaviorFailed_CN = "";
        public static readonly string Error_CuratedTestFailed_Prefix = "";
        public static readonly string Error_CuratedTestFailed_Prefix_CN = "";
        public static readonly string Error_NoCopProfiles = "";
        public static readonly string Error_SceneNotFoundLogPrefix = "";
        public static readonly string Error_SceneNotFoundLogSuffix = "";
        public static readonly string Error_SceneNotFound_Prefix = "";
        public static readonly string Error_SceneNotFound_Prefix_CN = "";
        public static readonly string Error_SceneNotFound_Suffix = "";
        public static readonly string Error_SceneNotFound_Suffix_CN = "";
        public static readonly string Error_SpawnActorsFailed = "";
        public static readonly string Error_SpawnActorsFailed_CN = "";
        public static readonly string Error_SpawnLeaderFailed = "";
        public static readonly string Error_SpawnLeaderFailed_CN = "";
        public static readonly string Interaction_SceneTest_Prefix = "";
        public static readonly string Interaction_TestScene_Name = "";
        public static readonly string Log_ComparisonSetup = "";
        public static readonly string Log_CuratedTestSetup = "";
        public static readonly string Log_CuratedTestSetupFailed = "";
        public static readonly string Log_EnemyArmedWithBat = "";
        public static readonly string Log_MixedScene_MissingPools = "";
        public static readonly string Log_SceneSpawn_Prefix = "";
        public static readonly string Log_SceneSpawn_Suffix1 = "";
        public static readonly string Log_SceneSpawn_Suffix2 = "";
        public static readonly string Log_SceneSpawn_Suffix3 = "";
        public static readonly string Log_SceneTeamSpawn_Prefix = "";
        public static readonly string Log_SceneTeamSpawn_Suffix = "";
        public static readonly string Log_SceneTeamSpawn_Undersized = "";
        public static readonly string Log_XmlSceneSpawn_Prefix = "";
        public static readonly string Log_XmlSceneSpawn_Separator = "";
        public static readonly string Log_XmlSceneSpawn_Suffix1 = "";
        public static readonly string Log_XmlSceneSpawn_Suffix2 = "";
        public static readonly string Log_XmlSceneSpawn_Suffix3 = "";
        public static readonly string Msg_ComparisonSetup = "";
        public static readonly string Msg_PressF1 = "";
        public static readonly string Msg_PressF1_CN = "";
        public static readonly string Msg_SceneActive = "";
        public static readonly string Msg_SceneActive_CN = "";
        public static readonly string Msg_SceneSpawn_Count = "";
        public static readonly string Msg_SceneSpawn_Count_CN = "";
        public static readonly string Msg_TestSetup = "";
        public static readonly string Tuning_DiveProfileId = "";
    }
}

namespace InteractV.Content
{
    /// <summary>
    /// Hidden texts of the convoy interaction menus.
    /// Their text is missing data, so each is a blank placeholder.
    /// </summary>
    internal static class NativeMenuText
    {
        public static readonly string AddToGroupQualiaEntry = "";
        public static readonly string AidFiDeadDesc = "";
        public static readonly string AidFiDeadMenu = "";
        public static readonly string AidFiInteractionMenu = "";
        public static readonly string AnswerCommanderFullDesc = "";
        public static readonly string AnswerCommanderFullDescChinese = "";
        public static readonly string AnswerCommanderFullEntry = "";
        public static readonly string ApprehendTransferCsvEntry = "";
        public static readonly string AssignHoldCommanderHint = "";
        public static readonly string AttackPedDesc = "";
        public static readonly string BreatheDeadAsAppMenu = "";
        public static readonly string BreatheDeadProDesc = "";
        public static readonly string BroadcastBusiness = "";
        public static readonly string CalledHelpText = "";
        public static readonly string CloseMenu = "";
        public static readonly string Closed = "";
        public static readonly string CommanderSearchLimitReached = "";
        public static readonly string CommanderSearchNoTarget = "";
        public static readonly string CommunityIdleSoonDesc = "";
        public static readonly string CommunityIdleSoonEntry = "";
        public static readonly string DeliveryTargetInvalid = "";
        public static readonly string DismissEntry = "";
        public static readonly string DismissGangMemberEntry = "";
        public static readonly string DismissGangMemberHint = "";
        public static readonly string DismissHiredChnDesc = "";
        public static readonly string DismissHiredProDesc = "";
        public static readonly string FireChainMassacreDesc = "";
        public static readonly string FireChainMassacreMenu = "";
        public static readonly string GiftCargoHint = "";
        public static readonly string GiftCargoMenu = "";
        public static readonly string GiveUpTerritoryEntry = "";
        public static readonly string GoAidInfoCall = "";
        public static readonly string GoAidInfoResponse = "";
        public static readonly string HireGangMemberChnDesc = "";
        public static readonly string HireGangMemberProDesc = "";
        public static readonly string InteractionDefaultOwner = "";
        public static readonly string InteractionDefaultReaction = "";
        public static readonly string InteractionMenuAssignability = "";
        public static readonly string InteractionMenuBuilt = "";
        public static readonly string InteractionMenuEntries = "";
        public static readonly string LocalWorkSoonDesc = "";
        public static readonly string LocalWorkSoonEntry = "";
        public static readonly string MarkAsTargetQualiaMenu = "";
        public static readonly string Metas = "";
        public static readonly string NegotiateQualiaEntry = "";
        public static readonly string NotAvailable = "";
        public static readonly string OrderHoldPositionEntry = "";
        public static readonly string RecruitGangMemberEntry = "";
        public static readonly string RecruitGangMemberHint = "";
        public static readonly string RivalEconomyChnDesc = "";
        public static readonly string RivalEconomyProDesc = "";
        public static readonly string SimpleMenuAttackPed = "";
        public static readonly string SpeechEventRecorded = "";
        public static readonly string YugeClothingMenu = "";
    }
}

namespace InteractV.Helpers
{
    /// <summary>
    /// Hidden strings of the trunk and weapon drop helpers.
    /// Their text is missing data, so each is a blank placeholder.
    /// </summary>
    internal static class InteractVStrings
    {
        public static readonly string ConfigKeyTrunkCloseLead = "";
        public static readonly string ConfigKeyTrunkOpenLead = "";
        public static readonly string TrunkStowedWeaponPruned = "";
        public static readonly string WeaponDropRegistryNoPickupFound = "";
    }

    /// <summary>
    /// Hidden names read by the scene definitions and the state reaction log.
    /// Their text is missing data, so each is a blank placeholder.
    /// </summary>
    internal static class Names
    {
        public static readonly string n103 = "";
        public static readonly string n107 = "";
        public static readonly string n112 = "";
        public static readonly string n13 = "";
        public static readonly string n17 = "";
        public static readonly string n175 = "";
        public static readonly string n18 = "";
        public static readonly string n20 = "";
        public static readonly string n218 = "";
        public static readonly string n240 = "";
        public static readonly string n273 = "";
        public static readonly string n276 = "";
        public static readonly string n279 = "";
        public static readonly string n296 = "";
        public static readonly string n30 = "";
        public static readonly string n308 = "";
        public static readonly string n31 = "";
        public static readonly string n315 = "";
        public static readonly string n339 = "";
        public static readonly string n48 = "";
        public static readonly string n57 = "";
        public static readonly string n83 = "";
        public static readonly string n84 = "";
        public static readonly string n85 = "";
        public static readonly string n92 = "";
        public static readonly string n97 = "";
        public static readonly string n98 = "";
        public static readonly string nyy = "";
    }

    /// <summary>
    /// Hidden texts of the tick profiler's reports.
    /// Their text is missing data, so each is a blank placeholder.
    /// </summary>
    internal static class Strings
    {
        public static readonly string TickProfilerAvg = "";
        public static readonly string TickProfilerDominant = "";
        public static readonly string TickProfilerMetrics = "";
        public static readonly string TickProfilerModeOff = "";
        public static readonly string TickProfilerModeOn = "";
        public static readonly string TickProfilerMs = "";
        public static readonly string TickProfilerMsSuffix = "";
        public static readonly string TickProfilerRanked = "";
        public static readonly string TickProfilerSeparator = "";
        public static readonly string TickProfilerSpikeCritical = "";
        public static readonly string TickProfilerSpikeHard = "";
        public static readonly string TickProfilerSpikeIdle = "";
        public static readonly string TickProfilerSpikeSlowFrame = "";
        public static readonly string TickProfilerSpikeSoft = "";
        public static readonly string TickProfilerWorst = "";
    }

    /// <summary>
    /// Hidden formats of the tick profiler.
    /// Their text is missing data, so each is a blank placeholder.
    /// </summary>
    internal static class TickProfilePhases
    {
        public static readonly string FrameWatchdog = "";
        public static readonly string MsFormat = "";
        public static readonly string OpenPhaseFormat = "";
        public static readonly string RankedPhaseFormat = "";
        public static readonly string WindowExtremesFormat = "";
        public static readonly string WindowFrameSkippedFormat = "";
        public static readonly string WindowHeaderFormat = "";
    }
}

namespace InteractV.Helpers.Ignite
{
    /// <summary>
    /// Hidden strings of the vehicle arson helpers.
    /// Their text is missing data, so each is a blank placeholder.
    /// </summary>
    internal static class ArsonConstants
    {
        public static readonly string DefaultMolotovWeaponName = "";
    }
}

namespace InteractV.LLM
{
    /// <summary>
    /// Hidden strings of the LLM dialogue. GROQ_API_KEY is blank like the rest: no key is shipped.
    /// Their text is missing data, so each is a blank placeholder.
    /// </summary>
    internal static class ProtectedStrings
    {
        public static readonly string FACTION_GANG = "";
        public static readonly string GANG_GROUP_TYPE = "";
        public static readonly string GROQ_API_KEY = "";
        public static readonly string GROQ_API_URL = "";
        public static readonly string GROQ_MODEL_KIMI_K2 = "";
        public static readonly string GROQ_MODEL_LLAMA3_70B = "";
        public static readonly string GROQ_MODEL_LLAMA3_8B = "";
        public static readonly string GROQ_MODEL_LLAMA4_MAVERICK = "";
        public static readonly string GROQ_MODEL_LLAMA4_SCOUT = "";
        public static readonly string NCL_RESPECTFUL = "";
        public static readonly string NPC_SAYS_MSG = "";
        public static readonly string PED_TYPE_HUMAN = "";
        public static readonly string PED_TYPE_NPC = "";
        public static readonly string PLAYER_SAYS_MSG = "";
        public static readonly string STATE_IDLE = "";
        public static readonly string THINKING_ERROR = "";
    }
}

namespace InteractV.Runtime
{
    /// <summary>
    /// Hidden score and event keys of the territory rules.
    /// Their text is missing data, so each is a blank placeholder.
    /// </summary>
    internal static class ScoreKey
    {
        public static readonly string EventTerritoryControlledA = "";
        public static readonly string EventTerritoryControlledB = "";
        public static readonly string S5DogExists = "";
        public static readonly string ScoreATerritory = "";
        public static readonly string ScoreBTerritory = "";
    }
}

namespace InteractV.Trace
{
    /// <summary>
    /// Hidden trace and message texts of the gang registry.
    /// Their text is missing data, so each is a blank placeholder.
    /// </summary>
    internal static class TraceTokens
    {
        public static readonly string BackupCalloutArea = "";
        public static readonly string BackupCalloutAreaMissing = "";
        public static readonly string BackupCalloutClock = "";
        public static readonly string BackupCalloutCoordFormat = "";
        public static readonly string BackupCalloutIncludeTime = "";
        public static readonly string BackupDispatchCallsoutFranklin = "";
        public static readonly string BackupDispatchCallsoutGoTime = "";
        public static readonly string BackupDispatchCallsoutHere = "";
        public static readonly string BackupSmsGroupaArea = "";
        public static readonly string BackupSmsGroupaStreet = "";
        public static readonly string BackupSmsGroupbArea = "";
        public static readonly string BackupSmsGroupbStreet = "";
        public static readonly string BackupSmsGroupcArea = "";
        public static readonly string BackupSmsGroupcStreet = "";
        public static readonly string BackupSmsGroupdArea = "";
        public static readonly string BackupSmsGroupdStreet = "";
        public static readonly string BackupSmsGroupeArea = "";
        public static readonly string BackupSmsGroupeStreet = "";
        public static readonly string BackupSmsGroupfArea = "";
        public static readonly string BackupSmsGroupfStreet = "";
        public static readonly string BackupUnknownArea = "";
        public static readonly string BackupUnknownTarget = "";
        public static readonly string LanguageSpanish = "";
        public static readonly string LeavingVehicle = "";
        public static readonly string MissionAmbientClaimLeaveAlone = "";
        public static readonly string MissionBackupDriverSpeakContextEnRoute = "";
        public static readonly string MissionBackupWhereArea = "";
        public static readonly string MissionBackupWhereStreet = "";
        public static readonly string MissionEvacuationCruise = "";
        public static readonly string MissionEvacuationInspect = "";
        public static readonly string MissionEvacuationNotDriverSkip = "";
        public static readonly string MissionEvacuationWander = "";
        public static readonly string MissionObjectiveNoSailbyTargetShort = "";
        public static readonly string MissionStreetMemberBusyLeaveAlone = "";
        public static readonly string PhoneCallerComplete = "";
        public static readonly string PhoneSailStart = "";
        public static readonly string PickupBlipSailVehicle = "";
        public static readonly string PrefixClockAm = "";
        public static readonly string PrefixClockAmAlt = "";
        public static readonly string PrefixClockPm = "";
        public static readonly string PrefixClockPmAlt = "";
        public static readonly string PrefixTimeline00 = "";
        public static readonly string PrefixTimeline00Full = "";
        public static readonly string PrefixTimeline00FullSpace = "";
        public static readonly string PrefixTimeline00Space = "";
        public static readonly string RoleLeaderA = "";
        public static readonly string RoleLeaderB = "";
        public static readonly string SailAbortPrefix = "";
        public static readonly string SailAbortReturnBase = "";
        public static readonly string SailDriveStart = "";
        public static readonly string SailFallbackMissionVehicle = "";
        public static readonly string SailFallbackPickupTimeout = "";
        public static readonly string SailPickupForceEntry = "";
        public static readonly string SigningRecruitTag = "";
        public static readonly string SigningRosterSummary = "";
        public static readonly string SmsColonTail = "";
        public static readonly string SmsMissionStartEnglish = "";
        public static readonly string SmsMissionStartSpanish = "";
    }
}

namespace Support
{
    /// <summary>
    /// Hidden texts of the territory config file.
    /// Their text is missing data, so each is a blank placeholder.
    /// </summary>
    internal static class LoreConstants
    {
        public static readonly string DefaultTerritoryIniContent = "";
        public static class LogMessages
        {
            public static readonly string BecauseAlliance = "";
            public static readonly string BusinessThresholdRaised = "";
            public static readonly string ColonSep = "";
            public static readonly string DefaultTerritoryCreated = "";
            public static readonly string DefaultTerritoryFailed = "";
            public static readonly string HyphenSep = "";
            public static readonly string LoadedTerritory = "";
            public static readonly string RaisedTo = "";
            public static readonly string UniqueKeys = "";
        }
        public static class Notifications
        {
            public static readonly string ConfigError = "";
        }
    }
}

namespace VehicleStates
{
    /// <summary>
    /// Hidden texts of the torch and tow vehicle states.
    /// Their text is missing data, so each is a blank placeholder.
    /// </summary>
    internal static class Config_en
    {
        public static readonly string TorchVehicleDefaultColorHex = "";
        public static readonly string TorchVehicleMolotoowSuffix = "";
        public static readonly string TorchVehicleMolotovTarget = "";
        public static readonly string TorchVehicleMolotovThrownLog = "";
        public static readonly string TorchVehicleMolotovThrownSuffix = "";
        public static readonly string TorchVehicleNoTargetLog = "";
        public static readonly string TorchVehicleNoTargetLogSuffix = "";
        public static readonly string TorchVehicleSpeechParam = "";
        public static readonly string TorchVehicleStateName = "";
        public static readonly string TorchVehicleStatus_Approaching = "";
        public static readonly string TorchVehicleStatus_Standing = "";
        public static readonly string TorchVehicleTargetSelectedLog = "";
        public static readonly string TorchVehicleTargetSuffix = "";
        public static readonly string TowVehicleStatusRetryFront = "";
        public static readonly string TowVehicleStatusRetryRear = "";
    }
}
