using System.Collections.Generic;

namespace InteractV.LLM
{
    /// <summary>
    /// What the model is asked: the NPC's situation, the lines said so far and the player's words.
    /// </summary>
    public class DialogueRequest
    {
        public NpcContext Context { get; set; }
        /// <summary>Earlier lines, oldest first; must not be null when the prompt is built.</summary>
        public List<string> MessageHistory { get; set; } = new List<string>();
        public string PlayerInput { get; set; }
    }

    /// <summary>
    /// The model's answer: the kind of reply, the NPC's line, its mood and the actions to run.
    /// </summary>
    public class DialogueResponse
    {
        public string ResponseType { get; set; }
        public string NpcResponse { get; set; }
        public string Emotion { get; set; }
        public List<ActionSpec> Actions { get; set; } = new List<ActionSpec>();
    }

    /// <summary>
    /// One action the NPC takes after answering: what, on whom, and how long after the previous one.
    /// </summary>
    public class ActionSpec
    {
        public string Action { get; set; }
        public string Target { get; set; }
        /// <summary>Wait in ms, counted from when the previous action was handed out.</summary>
        public int DelayMs { get; set; }
    }

    /// <summary>
    /// The NPC's situation as the prompt describes it.
    /// </summary>
    public class NpcContext
    {
        public string NpcId { get; set; }
        public string Faction { get; set; }
        public string PedType { get; set; }
        /// <summary>0 to 100.</summary>
        public int Tension { get; set; }
        /// <summary>0 to 100, shown as a percentage.</summary>
        public int Confidence { get; set; }
        public bool IsArmed { get; set; }
        public bool IsHomeTurf { get; set; }
        public string CurrentState { get; set; }
        public int StateDuration { get; set; }
        public string Zone { get; set; }
        public int Health { get; set; }
        public float PlayerDistance { get; set; }
        public bool PlayerIsArmed { get; set; }
        public bool PlayerIsAiming { get; set; }
        /// <summary>Display name of the player's vehicle.</summary>
        public string PlayerVehicle { get; set; }
        public int NearbyVehicles { get; set; }
        public int NearbyCivilians { get; set; }
        public int NearbyGangs { get; set; }
        public int NearbyCops { get; set; }
        /// <summary>The action names the NPC may pick from; must not be null when the prompt is built.</summary>
        public List<string> AvailableActions { get; set; } = new List<string>();
    }
}
