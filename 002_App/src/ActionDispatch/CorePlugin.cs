using Localization;

namespace ActionDispatch
{
    /// <summary>
    /// Keywords and shared values of the scripted conditions that InteractionConditions2 evaluates.
    /// </summary>
    internal static class CorePlugin
    {
        /// <summary>
        /// Condition keywords, matched against the upper-cased condition text, and the score
        /// comparison operators, matched against the lower-cased operator.
        /// </summary>
        public static class Conditions
        {
            public const string FreeVehicleNearLeader = "FREE_VEHICLE_NEAR_LEADER";
            public const string LeaderBInDriveableVehicle = "LEADER_B_IN_DRIVEABLE_VEHICLE";
            public const string LeaderBOnFoot = "LEADER_B_ON_FOOT";
            public const string LeaderAInVehicle = "LEADER_A_IN_VEHICLE";
            public const string LeaderANotInVehicle = "LEADER_A_NOT_IN_VEHICLE";
            public const string LeadersApart = "LEADERS_APART";
            public const string LeadersClose = "LEADERS_CLOSE";
            public const string LeadersNotApart = "LEADERS_NOT_APART";
            public const string LeaderBHasDriveableVehicle = "LEADER_B_HAS_DRIVEABLE_VEHICLE";
            public const string NeedsMoreVehicles = "NEEDS_MORE_VEHICLES";
            public const string LeaderBStateMatched = "LEADER_B_STATE_MATCHED";
            public const string LeaderBInPrimaryGroup = "LEADER_B_IN_PRIMARY_GROUP";
            public const string LeaderBInSecondaryGroup = "LEADER_B_IN_SECONDARY_GROUP";
            public const string TargetDead = "TARGET_DEAD";
            public const string TargetAlive = "TARGET_ALIVE";
            public const string GangTargetNearby = "GANG_TARGET_NEARBY";
            public const string NoGangTargetNearby = "NO_GANG_TARGET_NEARBY";
            public const string ArsonNearLeader = "ARSON_NEAR_LEADER";
            public const string NoArsonNearLeader = "NO_ARSON_NEAR_LEADER";
            public const string ActorAInSeat = "ACTOR_A_IN_SEAT";
            public const string ActorBInSeat = "ACTOR_B_IN_SEAT";
            public const string AllyAdvantageA = "ALLY_ADVANTAGE_A";
            public const string AllyAdvantageB = "ALLY_ADVANTAGE_B";
            public const string EqualAllies = "EQUAL_ALLIES";
            public const string NoAlliesA = "NO_ALLIES_A";
            public const string FewerAlliesA = "FEWER_ALLIES_A";
            public const string Conflict = "CONFLICT";
            public const string Ambush = "AMBUSH";
            public const string Trade = "TRADE";
            public const string Night = "NIGHT";
            public const string Day = "DAY";
            public const string ArrestingCriticalCriminal = "ARRESTING_CRITICAL_CRIMINAL";
            public const string NotArrestingCriticalCriminal = "NOT_ARRESTING_CRITICAL_CRIMINAL";

            public const string GreaterThan = ">";
            public const string LessThan = "<";
            public new const string Equals = "=";
            public const string GreaterThanOrEqual = ">=";
            public const string LessThanOrEqual = "<=";
        }

        /// <summary>
        /// Values shared by several conditions: the two sides (the scene's leader keys) and the
        /// two group types a leader can be checked against.
        /// </summary>
        public static class Shared
        {
            public const string EmptyString = "";
            public static string SideA => StringTable.LeaderAKey();
            public static string SideB => StringTable.LeaderBKey();
            public static string PrimaryGroup => StringTable.PrimaryGroupType();
            public static string SecondaryGroup => StringTable.LawGroupType();
        }

        /// <summary>
        /// Names of the arrival strategies a betrayal entry can select.
        /// </summary>
        public static class Strategies
        {
            public const string Conflict = "Conflict";
            public const string Ambush = "Ambush";
            public const string Trade = "Trade";
        }

        /// <summary>
        /// Keys of the gang profile's strategy lists.
        /// </summary>
        public static class StrategyJsonFields
        {
            public const string BetrayalsJsonField = "betrayals";
        }
    }
}
