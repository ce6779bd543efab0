/*
 * Builds a branch option from an XML element, taking the target step from "next" (else a
 * string-table default), the weight from "weight" and the condition from "condition", falling back
 * to "when".
 */
using System.Xml.Linq;
using Localization;

namespace InteractV.Models
{
    /// <summary>
    /// A branch option that can redirect flow to a different step based on a condition.
    /// </summary>
    public class BranchOption
    {
        public string Condition { get; set; }
        public string TargetStepName { get; set; }
        public int Weight { get; set; }

        public static BranchOption FromXml(XElement elem)
        {
            if (elem == null) return null;
            return new BranchOption
            {
                TargetStepName = elem.Attribute("next")?.Value ?? StringTable.DefaultTargetStep(),
                Weight = ParseWeight(elem.Attribute("weight")?.Value),
                Condition = elem.Attribute("condition")?.Value ?? elem.Attribute("when")?.Value
            };
        }

        private static int ParseWeight(string v)
        {
            // A missing or non-numeric weight, such as "high", yields 0; "3" yields 3.
            return int.TryParse(v, out var w) ? w : 0;
        }
    }
}
