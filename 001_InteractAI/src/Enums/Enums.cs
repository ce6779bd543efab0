/*
 * Lists the reactions an ally can be told to carry out and the roles an ally can hold. As plain
 * enums, each value's number is its position in its list, starting at zero.
 */
namespace InteractAI.Enums
{
    public enum AllyReactionType
    {
        IDLE, HOLD, APPROACH, AIM, FLANK, COVER, RUSH, FLEE, KIDNAP_GUARD, AMBUSH, SCENARIO, WANDER, AUTO_REACT,
        MENACE, THREATEN, ARGUE, STARE, SHOVE, SUSPECT_KNEEL, SUSPECT_PRONE, SUSPECT_KNEEL_LOOP, SUSPECT_STANDUP,
        COP_APPROACH, COP_TACTICAL, COP_ENTER_TRANSPORT, COP_CROWD_CONTROL, COP_TASER, COP_NATIVE_ARREST,
        STAGGER, FLEE_VEHICLE, ENTER_VEHICLE, OUTRO, COP_RETURN_VEHICLE, BACK_DOWN,
        // Reactions the script's scenes also name; added after the others so existing values keep
        // their numbers.
        RACKET, HEADBUTT, HANDSHAKE, HIGHFIVE, INSULT_GESTURE, COP_PREPARE_TRANSPORT, GANG_CROWD_CONTROL,
        EXIT_VEHICLE, RETURN_VEHICLE, PURSUE, COP_DRIVE_APPROACH, INVESTIGATE_SCENE, VANDALISM, SPEAK
    }

    /// <summary>
    /// Observer comes first, so it is the value of a default or uninitialised AllyRole.
    /// </summary>
    public enum AllyRole
    {
        Observer,
        Agitator,
        Backup
    }
}
