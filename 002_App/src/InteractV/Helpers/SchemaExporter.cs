/*
 * Builds a text schema for an external editor by reflecting over the running assembly, then writes
 * it to disk in one call. Concrete classes deriving from StateBase become action entries with
 * their parameters, and concrete IContextRule implementations become rule entries. GangId.Known
 * and a fixed vest list follow as name lines. The whole text is assembled in a StringBuilder and
 * written only at the end, so a failure while building leaves the target file untouched. Any
 * exception is caught and logged rather than thrown.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using InteractV.Enums;
using InteractV.Runtime;

namespace InteractV.Helpers
{
    public static class SchemaExporter
    {
        // Exporta as definições do jogo para um ficheiro texto compatível com o Editor Externo
        public static void ExportSchema(string outputPath)
        {
            // Reflection, attribute reads and the file write all sit in this block; the catch only
            // logs ex.Message, so callers get no signal of failure.
            try
            {
                var sb = new StringBuilder();
                sb.AppendLine("# ==========================================");
                sb.AppendLine("# INTERACTV EDITOR SCHEMA (VERSION 1.0)");
                // The header stamp uses local time formatted as day/month/year.
                sb.AppendLine($"# production-date: {DateTime.Now:dd/MM/yyyy}");
                sb.AppendLine("# ==========================================\n");

                // 1. Actions
                var actionTypes = Assembly.GetExecutingAssembly().GetTypes()
                    .Where(t => t.IsClass && !t.IsAbstract && typeof(StateBase).IsAssignableFrom(t))
                    .ToList();

                for (int i = 0; i < actionTypes.Count; i++)
                {
                    var type = actionTypes[i];
                    var attr = type.GetCustomAttribute<StateActionAttribute>();
                    var editorInfo = type.GetCustomAttribute<EditorInfoAttribute>();
                    var parameters = type.GetCustomAttributes<StateParameterAttribute>().ToList();

                    // Without StateActionAttribute, the name is the type name with every "State"
                    // substring removed and upper-cased, e.g. "IdleState" becomes "IDLE".
                    string actionName = attr?.Name ?? type.Name.Replace("State", "").ToUpper();
                    string friendlyName = editorInfo?.Name ?? actionName;
                    // The friendly name falls back to the action name, and the category to
                    // "General", when EditorInfoAttribute is absent.
                    string category = editorInfo?.Category ?? "General";

                    sb.AppendLine("  {");
                    sb.AppendLine($"    action: {actionName}");
                    sb.AppendLine($"    friendly_name: {friendlyName}");
                    sb.AppendLine($"    category: {category}");
                    sb.AppendLine($"    system_class: {type.FullName}");
                    sb.AppendLine("    parameters: [");

                    for (int p = 0; p < parameters.Count; p++)
                    {
                        var param = parameters[p];
                        sb.AppendLine("      {");
                        sb.AppendLine($"        name: {param.Name}");
                        sb.AppendLine($"        type: {param.Type}");
                        sb.AppendLine($"        default: {param.DefaultValue}");
                        sb.AppendLine($"        description: {param.Description}");
                        sb.Append("      }");
                        // A comma follows every parameter block except the last, so no separator
                        // trails the final entry.
                        if (p < parameters.Count - 1) sb.AppendLine(",");
                        else sb.AppendLine();
                    }

                    sb.AppendLine("    ]");
                    sb.Append("  }");
                    if (i < actionTypes.Count - 1) sb.AppendLine(",");
                    else sb.AppendLine();
                }
                sb.AppendLine("]\n");

                // 2. Rules (Context)
                sb.AppendLine("[RULES]");
                // Rules are found the same way but through IContextRule, which also admits classes
                // that implement it through a base class.
                var ruleTypes = Assembly.GetExecutingAssembly().GetTypes()
                    .Where(t => t.IsClass && !t.IsAbstract && typeof(IContextRule).IsAssignableFrom(t))
                    .ToList();

                for (int i = 0; i < ruleTypes.Count; i++)
                {
                    var type = ruleTypes[i];
                    var editorInfo = type.GetCustomAttribute<EditorInfoAttribute>();
                    // Rule names strip every "Rule" substring, e.g. "ZoneRule" becomes "Zone", and
                    // unlike action names they are not upper-cased.
                    string ruleName = type.Name.Replace("Rule", "");
                    string friendlyName = editorInfo?.Name ?? ruleName;

                    sb.AppendLine("  {");
                    sb.AppendLine($"    action: {ruleName}");
                    sb.AppendLine($"    friendly_name: {friendlyName}");
                    sb.Append("  }");
                    if (i < ruleTypes.Count - 1) sb.AppendLine(",");
                    else sb.AppendLine();
                }
                sb.AppendLine("]\n");

                // 3. Gangs
                sb.AppendLine("[GANGS]");
                var knownGangs = GangId.Known;
                for (int i = 0; i < knownGangs.Length; i++)
                {
                    var gang = knownGangs[i];
                    var name = gang.ToString();
                    sb.AppendLine($"    name: {name}");
                    if (i < knownGangs.Length - 1) sb.Append(",");
                }
                sb.AppendLine("]\n");

                // 3.1 Vests (body armor presets)
                sb.AppendLine("[VESTS]");
                // Vest names come from this fixed list in this order, not from the game.
                string[] vests = new[]
                {
                    "None","Light","Standard","Full","Heavy","Military",
                    "BlackForce","GhostOps","Delivery","BulletOps","CanvasDeco"
                };
                for (int i = 0; i < vests.Length; i++)
                {
                    sb.AppendLine($"    name: {vests[i]}");
                    if (i < vests.Length - 1) sb.Append(",");
                }
                sb.AppendLine("]");
                sb.AppendLine("[POSES]");

                // Written in one call after the full text is built; an existing file at outputPath
                // is replaced.
                File.WriteAllText(outputPath, sb.ToString());
                DebugUtils.Log(null, $"[SchemaExporter] Schema exportado com sucesso: {outputPath}");
            }
            catch (Exception ex)
            {
                DebugUtils.Log(null, $"[SchemaExporter] Falha ao exportar schema: {ex.Message}");
            }
        }
    }
}
