/*
 * Holds every tunable setting of the mod as public fields with in-code defaults, which
 * ConfigPersistence.LoadConfig and its loaders overwrite and SaveGeneralSettings partly writes
 * back. Besides data, Config derives a few values on demand: phone operation costs through
 * ReinforcementPlanner using the player's first real gang affiliation, per-operation crew profiles
 * from a case-insensitive map with a fallback chain, and whether an hour counts as night, taken
 * from a named event when one defines hours and from a fixed 21-to-5 window otherwise.
 * PhoneCrewProfile is the small record that map returns.
 */
using System;
using System.Windows.Forms;
using GTA;
using GTA.Math;
using GTA.UI;
using InteractAI;
using GTA.Native;
using System.Collections.Generic;
using System.Linq;
using Localization;

namespace InteractV.Configuration
{
    /// <summary>
    /// Crew settings for one phone operation; a new instance has Movement 2 and both flags false,
    /// and that default is what PhoneCrewProfileFor returns when nothing is configured.
    /// </summary>
    public sealed class PhoneCrewProfile
    {
        public int Movement = 2;
        public bool Accuracy;
        public bool Armor;
    }

    /// <summary>
    /// Fields are plain and public, so any holder of the instance can change a setting; each
    /// default below stays in effect whenever no loader assigns the field.
    /// </summary>
    public class Config
    {
        public int MaxInteractions;
        public bool PlayerInvolvement;
        public string[] PlayerInsultSpeeches;
        public bool PhoneConquestProposalAutoDispatch;
        /// <summary>
        /// Starts as an empty FactionProfileConfig from the backing field; LoadConfig replaces it
        /// with whatever FactionConfigLoader.LoadProfile returns.
        /// </summary>
        public Models.FactionProfileConfig FactionProfile
        {
            get => _factionProfile;
            set => _factionProfile = value;
        }

        private Models.FactionProfileConfig _factionProfile = new Models.FactionProfileConfig();
        public bool PlayerCommandEnabled;
        public bool PlayerAffiliationExplicit;
        public bool PlayerAffiliationChosenInGame;
        public bool PlayerGangChangeRespawnAtSamePosition;
        public bool PlayerLoadoutOnFactionChange;
        public bool RequirePlayerLos;
        public bool ConfrontOnFleeEnabled;
        public bool ShowGameplayBlips;
        public bool EnableLogs;
        public bool DeveloperMode;
        public bool ExperimentalFeatures;
        public bool EnableFactionEconomy;
        public bool EnableStreetRanks;
        public bool PoliceCombatDisarm;
        public bool GangWeaponSwap;
        public bool GangAmbientWeaponPickup;
        public bool CopWeaponOffence;
        public bool AllEventsDisabled;
        public bool AllInteractionsDisabled;
        /// <summary>
        /// Alias of MilitaryPatrolsEnabled: reading or writing either name touches the same field.
        /// </summary>
        [Obsolete("Use MilitaryPatrolsEnabled instead")]
        public bool TerroristPatrolsEnabled { get => MilitaryPatrolsEnabled; set => MilitaryPatrolsEnabled = value; }

        /// <summary>
        /// Expression-bodied, so every read recomputes the cost through ReinforcementPlanner;
        /// drive-by and assault share one computation with no per-operation input and so always
        /// return the same value.
        /// </summary>
        public int PhoneOpDriveByCost => OpPhoneCost();

        public int PhoneOpAssaultCost => OpPhoneCost();

        /// <summary>
        /// The conquest costs are not computed: they return PhoneOpManBaseCost and
        /// PhoneOpVehicleFallbackCost directly, 30000 and 45000 by default.
        /// </summary>
        public int PhoneOpConquestCostPerMan => PhoneOpManBaseCost;

        public int PhoneOpConquestCostPerVehicle => PhoneOpVehicleFallbackCost;

        /// <summary>
        /// Keys compare case-insensitively; SetPhoneCrewProfile stores them trimmed.
        /// </summary>
        private readonly Dictionary<string, PhoneCrewProfile> _phoneCrewProfiles = new Dictionary<string, PhoneCrewProfile>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Looks up opToken first, then the entry stored under a fixed fallback key, then returns a
        /// fresh default PhoneCrewProfile that is not added to the map. A null token goes straight
        /// to the fallback key. Example: with only the fallback key configured, every unknown token
        /// returns that same shared fallback instance.
        /// </summary>
        public PhoneCrewProfile PhoneCrewProfileFor(string opToken)
        {
            if (opToken != null && _phoneCrewProfiles.TryGetValue(opToken, out PhoneCrewProfile p))
            {
                return p;
            }

            if (_phoneCrewProfiles.TryGetValue(StringTable.TextSlot28(), out PhoneCrewProfile civ))
            {
                return civ;
            }

            return new PhoneCrewProfile();
        }

        /// <summary>
        /// Blank tokens and null profiles are ignored; an existing entry for the same trimmed key
        /// is overwritten.
        /// </summary>
        internal void SetPhoneCrewProfile(string opToken, PhoneCrewProfile profile)
        {
            if (string.IsNullOrWhiteSpace(opToken) || profile == null)
            {
                return;
            }

            _phoneCrewProfiles[opToken.Trim()] = profile;
        }

        /// <summary>
        /// Takes the first affiliation that is neither None nor Civil as the primary gang, or None
        /// if there is none, and prices an operation sized at PhoneOpReinforceMinMan clamped to at
        /// least 1. Example: with the default affiliations { Family } and minimum 2, the cost is
        /// computed for Family with 2 men; a minimum of 0 or less becomes 1.
        /// </summary>
        private int OpPhoneCost()
        {
            Enums.GangId primary = Enums.GangId.None;
            if (PlayerGangAffiliations != null)
            {
                foreach (Enums.GangId g in PlayerGangAffiliations)
                {
                    if (g != Enums.GangId.None && g != Enums.GangId.Civil)
                    {
                        primary = g;
                        break;
                    }
                }
            }

            return Support.ReinforcementPlanner.CalculateOpCost(this, primary, System.Math.Max(1, PhoneOpReinforceMinMan), null, null, 1, false, false);
        }

        /// <summary>
        /// Returns Language unchanged, so the faction SMS language follows the general language
        /// setting that SaveGeneralSettings writes.
        /// </summary>
        public string EffectiveFactionSmsLanguage => Language;

        /// <summary>
        /// The setters accept null; IsNightHour and the load summary both guard against a null
        /// list.
        /// </summary>
        public List<Models.InteractionDefinition> Interactions { get => _interactions; set => _interactions = value; }
        private List<Models.InteractionDefinition> _interactions = new List<Models.InteractionDefinition>();

        public List<Models.EventDefinition> Events { get => _events; set => _events = value; }
        private List<Models.EventDefinition> _events = new List<Models.EventDefinition>();

        /// <summary>
        /// Returns PlayerInvolvement unchanged.
        /// </summary>
        public bool EffectivePlayerInvolvement => PlayerInvolvement;

        /// <summary>
        /// Returns the answer of the first non-null event whose name matches a fixed event name
        /// case-insensitively and whose start and end hours are both non-negative; a matching event
        /// with a negative bound is passed over, so a later entry with that name can still decide.
        /// Without one, night is 21 through 4: hour 21 or 3 gives true, hour 5 or 20 gives false.
        /// </summary>
        public bool IsNightHour(int hour)
        {
            if (Events != null)
            {
                foreach (Models.EventDefinition ev in Events)
                {
                    if (ev == null)
                    {
                        continue;
                    }

                    if (ev.HourStart < 0 || ev.HourEnd < 0)
                    {
                        continue;
                    }

                    if (string.Equals(ev.Name, StringTable.TextSlot9491(), StringComparison.OrdinalIgnoreCase))
                    {
                        return ev.IsActiveAtHour(hour);
                    }
                }
            }

            return hour >= 21 || hour < 5;
        }
        /// <summary>
        /// Both name sets ignore case on lookup.
        /// </summary>
        public HashSet<string> DisabledEventNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        public HashSet<string> DisabledInteractionNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Keyed by gang id; ApplyGangVoicePools walks its values and the load summary lists its
        /// keys. SpeechBanks, by contrast, uses the default string comparer and is case-sensitive.
        /// </summary>
        public Dictionary<Enums.GangId, Models.GangProfile> GangLoadouts = new Dictionary<Enums.GangId, Models.GangProfile>();
        public Dictionary<string, SpeechBankEntry> SpeechBanks = new Dictionary<string, SpeechBankEntry>();
        public int MaxParallelCombatArrests = 3;
        public int CombatArrestMaxNearbyFighters = 8;

        public int ArrestReinforceCount = 2;
        public bool ArrestAreaBlock = true;
        public float ArrestAreaBlockRadius = 25f;

        public float ArrestAbandonDistance = 45f;

        public bool ReduceTrafficDuringBeefs = true;
        public float BeefTrafficReductionPercent = 50f;
        public int MaxPlayerInteractions = 1;
        public int MaxEvents = 1;
        public int MaxPendingEvents = 5;
        public int MaxFlyovers = 1;
        public float PedScanRadius = 100f;
        public bool DisableDuringMissions = true;
        public bool SuppressRandomEventsDuringActivity = true;
        public bool PlayerDiveEnabled = true;

        public float EventPlayerMaxDistFoot = 180f;

        public float EventPlayerMaxDistVehicle = 300f;

        public float EventMinDistFromPlayer = 25f;

        public float PursuitReleaseDistance = 100f;
        public float PlayerInvolvementDist = 15f;
        public float PlayerInsultTension = 2f;
        public string PlayerInsultSpeechBank = StringTable.TextSlot3658();
        public bool DownedWritheEnabled = true;
        public bool MilitaryPatrolsEnabled = true;
        public bool MilitaryAttacksEnabled = true;

        public bool RobberyVendorActorEnabled = true;

        public int ArrestExtractionTimeoutMs = 30000;

        /// <summary>
        /// With these defaults the two extraction weights add up to 100.
        /// </summary>
        public int ArrestExtractionNearbyVehicleWeight = 40;
        public int ArrestExtractionFactionRescueWeight = 60;

        public float ArrestExtractionNearbyVehicleRadius = 45f;
        public float ArrestExtractionRescueArrivalDistance = 9f;
        public int BystanderCopCallChance = 25;
        public int GangReinforceChance = 30;
        public bool PhoneReinforceEnabled = true;
        public int PhoneReinforceIfruitStartIndex = -1;
        public int PhoneReinforceDialTimeoutMs = 4000;
        public int PhoneReinforceCooldownMs = 60000;
        public string PhoneReinforceSpeech = StringTable.TextSlot7650();
        public int PhoneDriveByCooldownMs = 120000;
        public float PhoneDriveByTargetRadius = 120f;
        public int PhoneDriveByPickupCooldownMs = 120000;
        public float PhoneDriveByPickupDistance = 7f;
        public int PhoneDriveByPickupWaitMs = 20000;
        public float PhoneDriveByPickupStopDistance = 10f;
        public int PhoneDriveByPickupArrivalBlipDurationMs = 5000;
        public bool PhoneRideAlongPickupBlipEnabled = true;
        /// <summary>
        /// Each SMS text has separate En and Fr fields; this class does not choose between them.
        /// </summary>
        public string PhoneDriveByPickupArrivedSmsEn = StringTable.TextSlot9492();
        public string PhoneDriveByPickupArrivedSmsFr = StringTable.TextSlot9493();
        public string PhoneDriveByPickupFailedSmsEn = StringTable.TextSlot9494();
        public string PhoneDriveByPickupFailedSmsFr = StringTable.TextSlot9495();
        /// <summary>
        /// Event name and fallback event name default to the same string-table entry, as do the
        /// assault and conquest pairs below.
        /// </summary>
        public string PhoneDriveByEventName = StringTable.TextSlot374();
        public string PhoneDriveByFallbackEventName = StringTable.TextSlot374();
        public string PhoneDriveByNoTargetSms = StringTable.TextSlot864();
        /// <summary>
        /// Each array initializer builds its own array, so replacing or editing one dispatch list
        /// leaves the others untouched even where entries repeat.
        /// </summary>
        public string[] PhoneDriveByDispatchSms = new[] { StringTable.TextSlot9496(), StringTable.TextSlot9497(), StringTable.TextSlot9498(), StringTable.TextSlot9499(), StringTable.TextSlot9500() };
        public string[] PhoneDriveByPickupDispatchSms = new[] { StringTable.TextSlot9501(), StringTable.TextSlot9502(), StringTable.TextSlot9503(), StringTable.TextSlot9504(), StringTable.TextSlot9505() };
        public bool PhoneDriveByTargetBlipEnabled = true;
        public bool PhoneDriveByTargetBlipFlashes = true;
        public float DriveByBikeRagdollLowHealthFraction = 0.25f;

        /// <summary>
        /// Read by the cost properties above: the conquest per-man and per-vehicle costs return
        /// these two fields, and PhoneOpReinforceMinMan sizes the drive-by and assault cost.
        /// </summary>
        public int PhoneOpManBaseCost = 30000;
        public int PhoneOpVehicleFallbackCost = 45000;
        public int PhoneOpReinforceMinMan = 2;
        public int PhoneOpReinforceMaxMan = 6;
        public int PhoneAssaultCooldownMs = 120000;

        public string PhoneAssaultEventName = StringTable.TextSlot374();
        public string PhoneAssaultFallbackEventName = StringTable.TextSlot374();
        public string PhoneAssaultNoTargetSms = StringTable.TextSlot864();

        public string[] PhoneAssaultDispatchSms = new[]
        {
            StringTable.TextSlot9506(), StringTable.TextSlot9507(), StringTable.TextSlot9508(), StringTable.TextSlot9509(), StringTable.TextSlot9510(), StringTable.TextSlot9511(),
        };

        public int PhoneConquestProposalStartupDelayMs = 300000;
        public int PhoneConquestProposalCooldownMs = 240000;
        public int PhoneOpConquestMinMan = 4;
        public int PhoneOpConquestMaxMan = 20;
        public int PhoneOpConquestMaxVehicles = 3;

        public int PhoneConquestProposalScanIntervalMs = 8000;
        public float PhoneConquestProposalEnemyRadius = 90f;

        public float PhoneConquestProposalRivalSpotRadius = 220f;
        public int PhoneConquestProposalAnswerTimeoutMs = 20000;

        public string PhoneConquestEventName = StringTable.TextSlot374();
        public string PhoneConquestFallbackEventName = StringTable.TextSlot374();
        public string PhoneConquestNoTargetSms = StringTable.TextSlot864();

        public string[] PhoneConquestDispatchSms = new[]
        {
            StringTable.TextSlot9512(), StringTable.TextSlot9513(), StringTable.TextSlot9514(), StringTable.TextSlot9515(), StringTable.TextSlot9516(), StringTable.TextSlot9517(), StringTable.TextSlot9518(),
        };

        /// <summary>
        /// By default the approach, chat and rally values add to 26000, below the 28000 set here
        /// for the whole assembly.
        /// </summary>
        public int ConquestAssembleMs = 28000;
        public int ConquestAssembleApproachMaxMs = 12000;
        public int ConquestAssembleChatMs = 10000;
        public int ConquestAssembleRallyMs = 4000;
        public int ConquestMarchTimeoutMs = 120000;
        public float ConquestEngageRadius = 25f;
        public int ConquestRivalScanIntervalMs = 1000;
        public float ConquestLateSettleSlack = 5f;

        public int ConquestMaxMarchers = 8;

        /// <summary>
        /// The defaults keep the minimum march distance (40) below the maximum (200); nothing in
        /// this class enforces that order.
        /// </summary>
        public float ConquestMinMarchDistance = 40f;

        public float ConquestMaxMarchDistance = 200f;

        public int ConquestRequireRecentAttackMs = 300000;

        public float ConquestRequireRivalSpotRadius = 300f;

        public int ConquestVehicleSpawnAttemptsPerVehicle = 3;

        public string ConquestVehicleFallbackSmsEn = StringTable.TextSlot9519();
        public string ConquestVehicleFallbackSmsFr = StringTable.TextSlot9520();

        public string ConquestVehiclePartialDepartureSmsEn = StringTable.TextSlot9521();

        public string ConquestVehiclePartialDepartureSmsFr = StringTable.TextSlot9522();

        public int ConquestVehicleLeaderCallMs = 10000;

        public int ConquestVehiclePickupTimeoutMs = 30000;

        public float ConquestNearbyVehicleSearchRadius = 20f;

        public int ConquestNearbyVehicleMinSeats = 4;

        public float ConquestVehiclePickupSpacing = 10f;

        public float ConquestVehiclePickupMaxRoadDistance = 40f;

        /// <summary>
        /// The wait scenarios repeat the first two idle scenarios, and the call scenarios match the
        /// default PlayerCommandIdleScenarios; they share string-table entries but not array
        /// instances.
        /// </summary>
        public string[] ConquestVehicleWaitScenarios =
        {
            StringTable.TextSlot4405(),
            StringTable.TextSlot4406(),
        };

        public string[] ConquestVehicleCallScenarios =
        {
            StringTable.TextSlot1728(),
            StringTable.TextSlot4317(),
        };

        public float ConquestLeaderMarchSpeed = 1.5f;

        /// <summary>
        /// Follow speeds rise from near to very far (1.0, 1.5, 2.0), and the near and far distances
        /// default to 6 and 25.
        /// </summary>
        public float ConquestFollowSpeedNear = 1.0f;
        public float ConquestFollowSpeedFar = 1.5f;
        public float ConquestFollowSpeedVeryFar = 2.0f;
        public float ConquestFollowDistNear = 6.0f;
        public float ConquestFollowDistFar = 25.0f;

        /// <summary>
        /// Stored as a cast from the integer 4, the same value SquadFormation uses.
        /// </summary>
        public Formation ConquestFormation = (Formation)4;
        public float ConquestFormationSeparation = 3.0f;

        /// <summary>
        /// The march list holds the four chat speeches plus one more entry, reusing the same
        /// string-table calls.
        /// </summary>
        public string[] ConquestMarchSpeeches = new[]
        {
            StringTable.TextSlot4605(),
            StringTable.TextSlot3975(),
            StringTable.TextSlot4619(),
            StringTable.TextSlot3874(),
            StringTable.TextSlot3860(),
        };

        public string[] ConquestIdleScenarios =
        {
            StringTable.TextSlot4405(),
            StringTable.TextSlot4406(),
            StringTable.TextSlot1728(),
            StringTable.TextSlot4317(),
            StringTable.TextSlot4404(),
            StringTable.TextSlot1726(),
            StringTable.TextSlot9523(),
            StringTable.TextSlot4408(),
        };

        public string[] ConquestRallyScenarios =
        {
            StringTable.TextSlot4405(),
        };

        public string[] ConquestGreetSpeeches =
        {
            StringTable.TextSlot3860(), StringTable.TextSlot4618(),
        };

        public string[] ConquestChatSpeeches =
        {
            StringTable.TextSlot3874(),
            StringTable.TextSlot4619(),
            StringTable.TextSlot3975(),
            StringTable.TextSlot3860(),
        };

        public string[] ConquestRallySpeeches =
        {
            StringTable.TextSlot3975(),
            StringTable.TextSlot4605(),
        };

        public string[] ConquestLeaderRallySpeeches =
        {
            StringTable.TextSlot4605(),
        };

        public int GreetChancePct = 55;
        public int FarewellChancePct = 40;

        public string[] GreetGenericPool =
        {
            StringTable.TextSlot3860(), StringTable.TextSlot4618(), StringTable.TextSlot9524(), StringTable.TextSlot9525(), StringTable.TextSlot9526(), StringTable.TextSlot3865(),
        };

        public int AutoRideAlongChancePct = 3;
        public int AutoRideAlongOnFightEndChancePct = 33;
        public int AutoRideAlongCooldownMs = 900000;
        public int AutoRideAlongRollIntervalMs = 60000;
        public int AutoRideAlongHourStart = 22;
        public int AutoRideAlongHourEnd = 5;
        public string AutoRideAlongInviteSmsEn = StringTable.TextSlot9527();
        public string AutoRideAlongInviteSmsFr = StringTable.TextSlot9528();
        public string AutoRideAlongDeclinedSmsEn = StringTable.TextSlot9529();
        public string AutoRideAlongDeclinedSmsFr = StringTable.TextSlot9530();

        public int GetawayBackupActorsPerVehicle = 3;

        public bool PlayerCommandBlipsEnabled = true;
        public bool PlayerCommandDestinationBlipEnabled = true;
        public bool PlayerCommandHudEnabled = true;
        public bool PlayerCommandInteractIndicators = true;
        public string PlayerCommandDefaultEngagementMode = StringTable.TextSlot3738();
        /// <summary>
        /// The parsed Control and its string form are independent fields with separate defaults;
        /// nothing in this class keeps them in step.
        /// </summary>
        public GTA.Control PlayerCommandRecruitControlParsed = GTA.Control.PhoneRight;
        public string PlayerCommandRecruitControl = StringTable.TextSlot3741();
        public string[] PlayerCommandIdleScenarios =
        {
            StringTable.TextSlot1728(),
            StringTable.TextSlot4317(),
        };

        public int SquadRecruitCostPerMember = 6000;
        public Formation SquadFormation = (Formation)4;
        public float SquadFormationSeparation = 2.5f;
        /// <summary>
        /// Written back by SaveGeneralSettings together with the language, blip, HUD and help-text
        /// fields.
        /// </summary>
        public bool FactionSmsEnabled = true;
        public bool FactionIntelAbortEnabled = true;

        public string Language = StringTable.TextSlot1210();
        public int FactionSmsTerritoryBatchWindowMs = 8000;

        public string PlayerGroupType = StringTable.TextSlot711();
        /// <summary>
        /// Defaults to Family only; OpPhoneCost uses the first entry that is neither None nor
        /// Civil.
        /// </summary>
        public List<Enums.GangId> PlayerGangAffiliations = new List<Enums.GangId> { Enums.GangId.Family };
        public Dictionary<Enums.Protagonist, CharacterAffiliation> CharacterAffiliations = new Dictionary<Enums.Protagonist, CharacterAffiliation>();
        public bool ModEnabled = true;
        public bool AutoClearCorpses = true;
        public bool PlayerDownEnabled = true;
        /// <summary>
        /// Filled by LoadHospitalSpawns, which clears it first and adds only finite, uniquely
        /// aliased entries.
        /// </summary>
        public List<Models.HospitalSpawnDefinition> PlayerDownHospitals = new List<Models.HospitalSpawnDefinition>();
        public bool RecruitsJoinInteractions = true;
        public Keys MenuKey = Keys.F5;
        public bool ShowInteractionBlips = true;
        public bool StreetCashHudEnabled = true;
        public bool StreetCashFactionTreasuryEnabled = true;
        public bool HelpTextEnabled = true;
        public bool RpMessagesEnabled = true;
        public float PoliceCombatDisarmRadius = 60.0f;
        public int PoliceCombatDisarmScanIntervalMs = 1000;
        public int PoliceCombatFleeVehicleDurationMs = 60000;
        public int PoliceCombatFleeCrewWaitMs = 25000;
        public int PoliceCombatFleeHornMinIntervalMs = 2000;
        public int PoliceCombatFleeHornMaxIntervalMs = 5000;
        public int GangWeaponDisarmChancePct = 25;
        public bool BugReportEnabled = true;
        public string BugReportWebhookUrl = StringTable.TextSlot864();
        public Keys BugReportKey = Keys.F11;
        public int ArrestCrewRescueChancePercent = 40;
        public bool NotifyEditionOnLoad = true;
        public bool EnableTerritory = true;
        /// <summary>
        /// Starts as a default TerritoryConfig; LoadConfig always replaces it, with the loaded file
        /// or another default, and the setter accepts null, which SaveGeneralSettings checks before
        /// writing.
        /// </summary>
        private TerritoryConfig _territory = new TerritoryConfig();
        public TerritoryConfig Territory
        {
            get => _territory;
            set => _territory = value;
        }

        /// <summary>
        /// LoadConfig passes the finished Config, including these voice fields, to
        /// ElevenLabsTTS.ApplyFromConfig after every loader has run.
        /// </summary>
        public string ElevenLabsApiKey = StringTable.TextSlot864();
        public string ElevenLabsModelId = StringTable.TextSlot3751();
        public string ElevenLabsDefaultVoiceId = StringTable.TextSlot864();
        public float ElevenLabsStability = 0.5f;
        public float ElevenLabsSimilarityBoost = 0.75f;
        public bool Mp3SpeechEnabled = true;
    }
}
