using System;
using System.Collections.Generic;
using System.Linq;

namespace InteractV.Runtime
{
    /// <summary>
    /// Metadata for one runtime-tunable value exposed through the StateTuning API.
    /// Ranges are inclusive.
    /// </summary>
    public sealed class TuningKnob
    {
        /// <summary>Panel section heading this knob appears under.</summary>
        public readonly string Group;
        /// <summary>The StateTuning key this knob maps to.</summary>
        public readonly string Key;
        public readonly string LabelEn;
        public readonly string LabelFr;
        public readonly float Default;
        public readonly float Min;
        public readonly float Max;
        public readonly float Step;
        /// <summary>Display suffix, e.g. &quot;s&quot; or &quot;ms&quot;.</summary>
        public readonly string Unit;

        public TuningKnob(string group, string key, string labelEn, string labelFr,
                          float defaultValue, float min, float max, float step, string unit)
        {
            Group = group;
            Key = key;
            LabelEn = labelEn;
            LabelFr = labelFr;
            Default = defaultValue;
            Min = min;
            Max = max;
            Step = step;
            Unit = unit;
        }

        /// <summary>
        /// This knob's selectable values from <see cref="Min"/> to <see cref="Max"/> inclusive, advancing
        /// by <see cref="Step"/>, each rounded to 2 decimal places to keep floating-point
        /// accumulation error out of the values (e.g. &quot;0.3&quot;, not &quot;0.30000001&quot;).
        /// </summary>
        public float[] Range()
        {
            List<float> values = new List<float>();
            // The half-step slack keeps Max in the list despite float drift; e.g. 0 to 1 by 0.1
            // yields eleven values. A Step of zero or less never ends this loop.
            for (float v = Min; v <= Max + Step * 0.5f; v += Step)
                values.Add((float)Math.Round(v, 2));
            return values.ToArray();
        }
    }
}
