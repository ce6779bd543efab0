/*
 * Reads interaction rules from interaction_rules.xml and from any *.xml files directly in the
 * rules directory. Each <InteractionRule> becomes an InteractionDefinition appended to
 * config.Interactions. LoadInteractions walks each merged document, applies
 * ShouldSkipExperimentalEntry per rule, and uses ParseCondition, ParseConditionGroup and
 * ParseFilter for the nested sections. ReadMatchFlag reads the boolean flags of each <Match> and
 * logs values it cannot read. After all documents are read, the list is sorted by descending
 * priority.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using GTA.Native;
using App.PhoneSettings;
using InteractV.Configuration;
using InteractV.Helpers;
using InteractV.Models;

namespace Animations
{
    internal static class InteractionLoader
    {
        /// <summary>
        /// Reads one boolean attribute of a &lt;Match&gt; node; interactionName only labels the log
        /// line.
        /// </summary>
        private static bool ReadMatchFlag(Config config, XmlNode node, string attributeName, bool defaultValue, string interactionName)
        {
            string error;
            bool value = XmlAttributeReader.ReadBool(node, attributeName, defaultValue, out error);
            // A non-null error means the attribute was present but unreadable, so value already
            // holds defaultValue.
            if (error != null)
            {
                DebugUtils.Log(config, "[Interactions] '" + interactionName + "': " + attributeName + " " + error + " - falling back to default " + string.Format("({0})", defaultValue));
            }
            return value;
        }

        /// <summary>
        /// Files are taken only from the top level of the rules directory, not from subfolders.
        /// Rules are appended to config.Interactions, which this method does not clear first.
        /// </summary>
        public static void LoadInteractions(Config config)
        {
            string interactionRulesDirectory = PathConfig.GetInteractionRulesDirectory();
            string[] files = Directory.Exists(interactionRulesDirectory) ? Directory.GetFiles(interactionRulesDirectory, "*.xml") : null;
            Dictionary<string, XmlDocument> mergedXmls = ResourceLoader.GetMergedXmls(new string[] { "interaction_rules.xml" }, new string[][] { files }, config);
            // With no documents the method returns before sorting, counting and logging.
            if (mergedXmls.Count == 0)
            {
                GTA.UI.Notification.PostTicker("~o~[Interactions]~w~ interaction_rules.xml not found. Interactions disabled.", true, true);
                return;
            }
            foreach (KeyValuePair<string, XmlDocument> entry in mergedXmls)
            {
                string key = entry.Key;
                try
                {
                    XmlNode rootNode = entry.Value.SelectSingleNode("//InteractionRules");
                    if (rootNode != null)
                    {
                        List<XmlNode> ruleNodes = new List<XmlNode>();
                        // Only direct element children named exactly InteractionRule count; rules
                        // nested deeper or with other names are ignored.
                        foreach (XmlNode childNode in rootNode.ChildNodes)
                        {
                            if (childNode.NodeType == XmlNodeType.Element && childNode.Name == "InteractionRule")
                            {
                                ruleNodes.Add(childNode);
                            }
                        }
                        if (ruleNodes.Count == 0)
                        {
                            DebugUtils.Log(config, "[InteractionRuleLoader] '" + key + "' has <" + rootNode.Name + "> but no <InteractionRule> children \u2014 check the root element");
                        }
                        else
                        {
                            // The root's debug flag goes to ShouldSkipExperimentalEntry for every rule in
                            // this document.
                            bool debug = XmlAttributeReader.ReadBool(rootNode, "debug", false);
                            foreach (XmlNode ruleNode in ruleNodes)
                            {
                                // A rule is built only when ShouldSkipExperimentalEntry returns false, and
                                // the name given here is only used for that check.
                                if (ruleNode.NodeType == XmlNodeType.Element && !ConfigPersistence.ShouldSkipExperimentalEntry(config, ruleNode, debug, "interaction", XmlAttributeReader.ReadString(ruleNode, "name", "(unnamed)")))
                                {
                                    InteractionDefinition interactionDefinition = new InteractionDefinition();
                                    // The name is read again with the same (unnamed) default, so
                                    // every rule without a name shares that text.
                                    interactionDefinition.Name = XmlAttributeReader.ReadString(ruleNode, "name", "(unnamed)");
                                    interactionDefinition.Description = XmlAttributeReader.ReadString(ruleNode, "description", "");
                                    interactionDefinition.DescriptionFr = XmlAttributeReader.ReadString(ruleNode, "descriptionFr", "");
                                    interactionDefinition.Priority = XmlAttributeReader.ReadInt(ruleNode, "priority", 0);
                                    // Cooldown defaults to 60000 and max to 1; both hours default
                                    // to -1.
                                    interactionDefinition.Cooldown = XmlAttributeReader.ReadInt(ruleNode, "cooldown", 60000);
                                    // Chance is clamped to 0..100; for example, 140 gives 100 and
                                    // -10 gives 0.
                                    interactionDefinition.Chance = Math.Max(0, Math.Min(100, XmlAttributeReader.ReadInt(ruleNode, "chance", 100)));
                                    interactionDefinition.Max = XmlAttributeReader.ReadInt(ruleNode, "max", 1);
                                    interactionDefinition.HourStart = XmlAttributeReader.ReadInt(ruleNode, "hourStart", -1);
                                    interactionDefinition.HourEnd = XmlAttributeReader.ReadInt(ruleNode, "hourEnd", -1);
                                    // Negative reaction distances become 0, which is also the
                                    // default; the other distances and delays are not clamped.
                                    interactionDefinition.PlayerArmedReactionDistance = Math.Max(0f, XmlAttributeReader.ReadFloat(ruleNode, "playerArmedReactionDist", 0f));
                                    interactionDefinition.EarlyCancelDistance = XmlAttributeReader.ReadFloat(ruleNode, "earlyCancelDist", 10f);
                                    interactionDefinition.PlayerBackDownDistance = XmlAttributeReader.ReadFloat(ruleNode, "playerBackDownDist", 18f);
                                    interactionDefinition.PlayerBackDownDelay = XmlAttributeReader.ReadInt(ruleNode, "playerBackDownDelay", 4000);
                                    interactionDefinition.PlayerBackDownRunDelay = XmlAttributeReader.ReadInt(ruleNode, "playerBackDownRunDelay", 1500);
                                    interactionDefinition.PlayerBackDownRetargetRadius = XmlAttributeReader.ReadFloat(ruleNode, "playerBackDownRetargetRadius", 12f);
                                    interactionDefinition.RequireLos = XmlAttributeReader.ReadBool(ruleNode, "requireLos", false);
                                    interactionDefinition.RequireOnFoot = XmlAttributeReader.ReadBool(ruleNode, "requireOnFoot", false);
                                    interactionDefinition.CountsTowardCap = XmlAttributeReader.ReadBool(ruleNode, "countsTowardCap", true);
                                    interactionDefinition.AllowActiveCombat = XmlAttributeReader.ReadBool(ruleNode, "allowActiveCombat", false);
                                    interactionDefinition.AllowDeadLeaderB = XmlAttributeReader.ReadBool(ruleNode, "allowDeadLeaderB", false);
                                    XmlNode scenarioNode = ruleNode.SelectSingleNode("Scenario");
                                    if (scenarioNode != null)
                                    {
                                        interactionDefinition.ScenarioFile = XmlAttributeReader.ReadString(scenarioNode, "file", "");
                                    }
                                    // Each <Match> adds one MatchRule, so a rule may carry
                                    // several. The four flags go through ReadMatchFlag, so
                                    // unreadable values are logged with the rule name.
                                    foreach (XmlNode matchNode in ruleNode.SelectNodes("Match"))
                                    {
                                        interactionDefinition.Matches.Add(new MatchRule
                                        {
                                            TypeA = XmlAttributeReader.ReadString(matchNode, "typeA"),
                                            TypeB = XmlAttributeReader.ReadString(matchNode, "typeB"),
                                            GroupA = XmlAttributeReader.ReadString(matchNode, "groupA"),
                                            GroupB = XmlAttributeReader.ReadString(matchNode, "groupB"),
                                            DifferentGroup = ReadMatchFlag(config, matchNode, "differentGroup", false, interactionDefinition.Name),
                                            SameGroup = ReadMatchFlag(config, matchNode, "sameGroup", false, interactionDefinition.Name),
                                            GenderA = XmlAttributeReader.ReadString(matchNode, "genderA"),
                                            GenderB = XmlAttributeReader.ReadString(matchNode, "genderB"),
                                            SameGender = ReadMatchFlag(config, matchNode, "sameGender", false, interactionDefinition.Name),
                                            AllowDead = ReadMatchFlag(config, matchNode, "allowDead", false, interactionDefinition.Name)
                                        });
                                    }
                                    XmlNode startConditionsNode = ruleNode.SelectSingleNode("StartConditions");
                                    if (startConditionsNode != null)
                                    {
                                        // Child elements are read in order: Condition goes to
                                        // StartConditions and ConditionGroup to
                                        // StartConditionGroups; any other element name is ignored.
                                        foreach (XmlNode conditionNode in startConditionsNode.ChildNodes)
                                        {
                                            if (conditionNode.NodeType == XmlNodeType.Element)
                                            {
                                                if (conditionNode.Name == "Condition")
                                                {
                                                    interactionDefinition.StartConditions.Add(ParseCondition(conditionNode));
                                                }
                                                else if (conditionNode.Name == "ConditionGroup")
                                                {
                                                    interactionDefinition.StartConditionGroups.Add(ParseConditionGroup(conditionNode));
                                                }
                                            }
                                        }
                                    }
                                    XmlNode cancelConditionsNode = ruleNode.SelectSingleNode("CancelConditions");
                                    if (cancelConditionsNode != null)
                                    {
                                        // Cancel conditions accept only flat <Condition> elements;
                                        // a <ConditionGroup> here is ignored.
                                        foreach (XmlNode conditionNode in cancelConditionsNode.ChildNodes)
                                        {
                                            if (conditionNode.NodeType == XmlNodeType.Element)
                                            {
                                                if (conditionNode.Name == "Condition")
                                                {
                                                    interactionDefinition.CancelConditions.Add(ParseCondition(conditionNode));
                                                }
                                            }
                                        }
                                    }
                                    XmlNode filterNode = ruleNode.SelectSingleNode("Filter");
                                    if (filterNode != null)
                                    {
                                        // Without a <Filter> element, the definition keeps its own
                                        // initial Filter value.
                                        interactionDefinition.Filter = ParseFilter(filterNode);
                                    }
                                    config.Interactions.Add(interactionDefinition);
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // The document's exception is logged with its key; rules from that document
                    // already added to the list stay there.
                    DebugUtils.Log(null, "[Interactions] Error reading '" + key + "': " + ex.Message);
                }
            }
            // Sorted descending, so priorities 0, 10, 5 end up 10, 5, 0. List.Sort is not stable,
            // so rules of equal priority may not keep their file order.
            config.Interactions.Sort((InteractionDefinition left, InteractionDefinition right) => right.Priority.CompareTo(left.Priority));
            // Counts every rule in the list, including any present before this call.
            if (config.Interactions.Count == 0)
            {
                GTA.UI.Notification.PostTicker("~o~[Interactions]~w~ No interaction rules loaded. Check interaction_rules.xml.", true, true);
            }
            DebugUtils.Log(config, string.Format("[Interactions] Loaded {0} interaction(s) from {1} file(s).", config.Interactions.Count, mergedXmls.Count));
        }

        /// <summary>
        /// Copies every attribute except type into Params by name, values as raw strings. For
        /// example, &lt;Condition type="distance" max="5"/&gt; gives Type distance and Params[max]
        /// = "5". Type defaults to none.
        /// </summary>
        private static ConditionDef ParseCondition(XmlNode node)
        {
            ConditionDef conditionDef = new ConditionDef{Type = XmlAttributeReader.ReadString(node, "type", "none")};
            if (node.Attributes != null)
            {
                foreach (XmlAttribute xmlAttribute in node.Attributes)
                {
                    if (!(xmlAttribute.Name == "type"))
                    {
                        conditionDef.Params[xmlAttribute.Name] = xmlAttribute.Value;
                    }
                }
            }
            return conditionDef;
        }

        /// <summary>
        /// Builds a tree: nested ConditionGroup elements recurse, limited only by the XML's own
        /// nesting. Any defaults to false, and other element names are ignored.
        /// </summary>
        private static ConditionGroup ParseConditionGroup(XmlNode node)
        {
            ConditionGroup conditionGroup = new ConditionGroup{Any = XmlAttributeReader.ReadBool(node, "any", false)};
            if (node.ChildNodes != null)
            {
                foreach (XmlNode childNode in node.ChildNodes)
                {
                    if (childNode.NodeType == XmlNodeType.Element)
                    {
                        if (childNode.Name == "Condition")
                        {
                            conditionGroup.Conditions.Add(ParseCondition(childNode));
                        }
                        else if (childNode.Name == "ConditionGroup")
                        {
                            conditionGroup.Groups.Add(ParseConditionGroup(childNode));
                        }
                    }
                }
            }
            return conditionGroup;
        }

        private static PedModelFilter ParseFilter(XmlNode node)
        {
            PedModelFilter pedModelFilter = new PedModelFilter();
            // Mode is compared in lower case, so Include and INCLUDE both work; no mode, or
            // anything other than include or exclude, gives All.
            string mode = XmlAttributeReader.ReadString(node, "mode", "all").ToLower();
            if (mode == "include")
            {
                pedModelFilter.Mode = FilterMode.Include;
            }
            else if (mode == "exclude")
            {
                pedModelFilter.Mode = FilterMode.Exclude;
            }
            else
            {
                pedModelFilter.Mode = FilterMode.All;
            }
            pedModelFilter.ExcludeFemales = XmlAttributeReader.ReadBool(node, "excludeFemales", false);
            XmlNodeList modelNodes = node.SelectNodes("Model");
            if (modelNodes != null)
            {
                foreach (object modelNode in modelNodes)
                {
                    string modelName = ((XmlNode)modelNode).InnerText?.Trim();
                    if (!string.IsNullOrEmpty(modelName))
                    {
                        // Each <Model> element's trimmed text is hashed in game with GET_HASH_KEY;
                        // empty text and a zero hash are skipped.
                        int modelHash = Function.Call<int>(Hash.GET_HASH_KEY, new InputArgument[] { modelName });
                        if (modelHash != 0)
                        {
                            pedModelFilter.ModelHashes.Add(modelHash);
                        }
                    }
                }
            }
            return pedModelFilter;
        }
    }
}
