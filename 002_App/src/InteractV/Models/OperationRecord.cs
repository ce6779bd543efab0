using InteractV.Enums;

namespace InteractV.Models
{
    /// <summary>
    /// A record of a single operation: when and where it happened, its type, cost and faction.
    /// </summary>
    public sealed class OperationRecord
    {
        public long Timestamp;
        public string Street;
        public string Zone;
        public string OpType;
        public int Cost;
        /// <summary>
        /// The faction the operation is attributed to.
        /// </summary>
        public InteractV.Enums.GangId Faction;
    }
}
