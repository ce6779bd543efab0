/*
 * Builds a multi-line text report of a SceneDefinition, writes it to the file log and posts a
 * short ticker notification. The report holds the name, the description, the actor names when both
 * are given, and one line per step. Each step line takes one of three shapes, chosen by comparing
 * step.Type with localized strings: branch options; RecruitSettings and NextStep; or actor
 * actions, duration and next step. LogXml sends raw XML to the file log, and LogError sends a
 * message to both the debug log and a ticker. All labels come from Localization.StringTable slots.
 */
using System;
using GTA;
using GTA.UI;
using InteractV.Configuration;
using InteractV.Helpers;
using InteractV.Runtime;
using InteractV.Models;
using System.Text;
using System.Collections.Generic;

namespace InteractV.Generator
{
    /// <summary>
    /// Logs generated scenes and XML data for testing and debugging
    /// </summary>
    public static class SceneLogger
    {
        /// <summary>
        /// Log a detailed scene analysis
        /// </summary>
        public static void Log(Config config, SceneDefinition scenario, string pedAName, string pedBName)
        {
            // A null scenario produces neither a report nor a notification; Steps is then read
            // without a null check, so callers must pass a non-null Steps list.
            if (scenario == null) return;

            var sb = new StringBuilder();
            sb.AppendLine(Localization.StringTable.TextSlot9429());
            sb.Append(Localization.StringTable.TextSlot9430());
            sb.AppendLine(scenario.Name ?? Localization.StringTable.TextSlot1103());
            sb.Append(Localization.StringTable.TextSlot9431());
            sb.AppendLine(scenario.Description ?? Localization.StringTable.TextSlot864());
            // Actor names are printed only when both are non-empty; a single name on its own is
            // left out entirely.
            if (!string.IsNullOrEmpty(pedAName) && !string.IsNullOrEmpty(pedBName))
            {
                sb.Append(Localization.StringTable.TextSlot9432());
                sb.Append(pedAName);
                sb.Append(Localization.StringTable.TextSlot9433());
                sb.AppendLine(pedBName);
            }
            sb.Append(Localization.StringTable.TextSlot9434());
            sb.Append(scenario.Steps.Count);
            sb.AppendLine(Localization.StringTable.TextSlot9435());

            for (int i = 0; i < scenario.Steps.Count; i++)
            {
                StepDefinition step = scenario.Steps[i];
                // Steps are numbered from 1 for display, so index 0 prints as step 1.
                string stepNum = Localization.StringTable.TextSlot9436() + (i + 1).ToString() + Localization.StringTable.TextSlot1391();
                sb.Append(stepNum);
                sb.Append(step.Type);

                // A step needs both the matching type and at least one option to be printed as a
                // branch; a branch-typed step with no options falls through to the later checks
                // and prints as a generic step.
                if (step.Type == Localization.StringTable.TextSlot4857() && step.BranchOptions.Count > 0)
                {
                    List<string> parts = new List<string>();
                    foreach (BranchOption opt in step.BranchOptions)
                    {
                        string s = Localization.StringTable.TextSlot9437() + (opt.TargetStepName ?? Localization.StringTable.TextSlot815());
                        // Weight is shown only when positive and Condition only when non-empty, so
                        // a zero weight and a missing condition both leave no trace in the report.
                        if (opt.Weight > 0)
                        {
                            s += Localization.StringTable.TextSlot7446() + opt.Weight.ToString() + Localization.StringTable.TextSlot9438();
                        }
                        if (!string.IsNullOrEmpty(opt.Condition))
                        {
                            s += Localization.StringTable.TextSlot9439() + opt.Condition;
                        }
                        parts.Add(s);
                    }
                    sb.Append(Localization.StringTable.TextSlot1342());
                    sb.Append(string.Join(Localization.StringTable.TextSlot2083(), parts.ToArray()));
                }
                else if (step.Type == Localization.StringTable.TextSlot320())
                {
                    // A null RecruitSettings skips the settings segment, but NextStep is still
                    // checked and printed.
                    if (step.RecruitSettings != null)
                    {
                        sb.Append(Localization.StringTable.TextSlot9440());
                        sb.Append(step.RecruitSettings.Continuous ? Localization.StringTable.TextSlot3448() : Localization.StringTable.TextSlot3449());
                        sb.Append(Localization.StringTable.TextSlot9441());
                        sb.Append(step.RecruitSettings.TeamAMax);
                    }
                    if (!string.IsNullOrEmpty(step.NextStep))
                    {
                        sb.Append(Localization.StringTable.TextSlot9442());
                        sb.Append(step.NextStep);
                    }
                }
                else
                {
                    List<string> parts = new List<string>();
                    // Actions are listed in the dictionary's enumeration order.
                    foreach (KeyValuePair<string, ActorAction> kvp in step.ActorActions)
                    {
                        string part = kvp.Key + Localization.StringTable.TextSlot4918() + kvp.Value.Type;
                        if (!string.IsNullOrEmpty(kvp.Value.Target))
                        {
                            part += Localization.StringTable.TextSlot9443() + kvp.Value.Target;
                        }
                        parts.Add(part);
                    }
                    // The prefix and joined list are added only when at least one action exists,
                    // so a step without actions shows only its type, duration and next step.
                    if (parts.Count > 0)
                    {
                        sb.Append(Localization.StringTable.TextSlot1342());
                        sb.Append(string.Join(Localization.StringTable.TextSlot137(), parts.ToArray()));
                    }
                    if (step.Duration > 0)
                    {
                        sb.Append(Localization.StringTable.TextSlot9444());
                        sb.Append(step.Duration);
                        sb.Append(Localization.StringTable.TextSlot4480());
                    }
                    if (!string.IsNullOrEmpty(step.NextStep))
                    {
                        sb.Append(Localization.StringTable.TextSlot9445());
                        sb.Append(step.NextStep);
                    }
                }

                // Every step ends with exactly one line break, whichever of the three shapes it
                // took.
                sb.AppendLine();
            }

            sb.AppendLine(Localization.StringTable.TextSlot9446());

            string output = sb.ToString();
            // The full report goes to the file log with config passed through, while the ticker
            // below carries only the name and step count.
            DebugUtils.FileLog(config, Localization.StringTable.TextSlot9447() + output);
            // Name is concatenated directly, so a null Name shows as nothing here even though the
            // report substitutes a placeholder for it.
            GTA.UI.Notification.PostTicker(Localization.StringTable.TextSlot9448() + scenario.Name + Localization.StringTable.TextSlot9449() + scenario.Steps.Count.ToString() + Localization.StringTable.TextSlot9450(), false, true);
        }

        /// <summary>
        /// Log XML data
        /// </summary>
        public static void LogXml(Config config, string xml)
        {
            // Null or empty XML writes nothing.
            if (string.IsNullOrEmpty(xml)) return;
            DebugUtils.FileLog(config, Localization.StringTable.TextSlot9451() + xml);
        }

        /// <summary>
        /// Log error
        /// </summary>
        public static void LogError(string message)
        {
            // Takes no Config, so it passes null to DebugUtils.Log, and it also shows the message
            // on screen through the ticker.
            DebugUtils.Log(null, Localization.StringTable.TextSlot9452() + message);
            GTA.UI.Notification.PostTicker(Localization.StringTable.TextSlot9453() + message, false, true);
        }
    }
}
