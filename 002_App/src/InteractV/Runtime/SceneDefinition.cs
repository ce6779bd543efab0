/*
 * Parses scene XML into SceneDefinition objects and keeps a static, case-insensitive cache of
 * parsed scenes. All three loaders follow the same path. ValidateRootElement checks the root,
 * IsSceneRoot decides whether the actor list (and, in two loaders, the actor-profile map) is read,
 * and each direct step child goes through StepDefinition.FromXml in document order. LoadFromXml
 * works from a file path, LoadFromXDocument from a document already in memory, and
 * LoadFromXmlMultiFile also pulls steps from files referenced beside the manifest. The loaders
 * catch exceptions and return null, and none of them writes to the cache; only RegisterInCache
 * fills it.
 */
using GTA;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using App.Reporting;
using InteractV.Helpers;
using InteractV.Models;

namespace InteractV.Runtime
{
    /// <summary>
    /// Parsed definition of a scene, loaded from XML.
    /// </summary>
    public class SceneDefinition
    {
        public string Name { get; set; }
        public string Description { get; set; }
        /// <summary>
        /// Steps keep the order the loader adds them in. For the multi-file loader that means steps
        /// from external files come first, then inline steps.
        /// </summary>
        public List<StepDefinition> Steps { get; set; } = new List<StepDefinition>();
        public List<string> RequiredActors { get; set; } = new List<string>();
        public Dictionary<string, XElement> SharedBlocks { get; set; } = new Dictionary<string, XElement>();
        /// <summary>
        /// Only LoadFromXmlMultiFile sets this, to the manifest's full directory, and uses it to
        /// resolve relative step-file paths.
        /// </summary>
        public string SourceDirectory { get; set; } = "";

        // In-memory registry of scenes already parsed, keyed case-insensitively.
        private static readonly Dictionary<string, SceneDefinition> CachedScenes =
            new Dictionary<string, SceneDefinition>(StringComparer.OrdinalIgnoreCase);

        public static void RegisterInCache(string key, SceneDefinition def)
        {
            // A null definition is ignored. An existing key is overwritten, and keys ignore case,
            // so registering "Intro" and then "INTRO" leaves one entry holding the second
            // definition.
            if (def != null) CachedScenes[key] = def;
        }

        public static void ClearCache() => CachedScenes.Clear();

        /// <summary>
        /// Returns a new list, so callers can enumerate it while the cache changes. Its order
        /// follows dictionary enumeration, not registration order.
        /// </summary>
        public static IReadOnlyList<KeyValuePair<string, SceneDefinition>> GetCachedScenes() =>
            CachedScenes.ToList();

        /// <summary>
        /// When the key is absent, def is null and the result is false.
        /// </summary>
        public static bool TryGetCached(string key, out SceneDefinition def) =>
            CachedScenes.TryGetValue(key, out def);

        public Dictionary<string, string> ActorProfiles { get; set; } = new Dictionary<string, string>();
        public string ArmedEntryStep { get; set; }
        public string StartStep { get; set; }
        /// <summary>
        /// Only LoadFromXml and LoadFromXDocument read these two flags. Scenes from
        /// LoadFromXmlMultiFile keep them false.
        /// </summary>
        public bool AllowActiveCombat { get; set; } = false;
        public bool AllowDeadLeaderB { get; set; } = false;

        internal static readonly string SceneRootName = Names.n17;
        internal static readonly string AlternateRootName = Names.nyy;

        internal static bool IsSceneRoot(XElement element)
        {
            if (element == null) return false;
            string localName = element.Name.LocalName;
            // Only the local name is compared, so any XML namespace is ignored. The alternate root
            // name does not count here, so loaders gated on this method treat an alternate root
            // like an unknown one.
            return localName == SceneRootName;
        }

        // Validates the root element before parsing.
        // On an unrecognized root, logs a warning and still returns the element
        // so the caller can attempt best-effort parsing. Null/empty doc → null.
        internal static XElement ValidateRootElement(XDocument doc, string sourceName)
        {
            XElement root = doc?.Root;
            if (root == null)
            {
                DebugUtils.Log(null, $"Scene '{sourceName}' is empty or missing a root element.");
                return null;
            }
            string localName = root.Name.LocalName;
            // Either recognised name passes silently. Any other name is logged but still returned,
            // so a missing root is the only case that yields null.
            if (localName != SceneRootName && localName != AlternateRootName)
            {
                DebugUtils.Log(null, $"Unrecognised scene root '<{localName}>' in '{sourceName}' — expected '<{SceneRootName}>'. Attempting best-effort parse.");
            }
            return root;
        }

        public static SceneDefinition LoadFromXml(string xmlPath)
        {
            try
            {
                if (!System.IO.File.Exists(xmlPath))
                {
                    DebugUtils.Log(null, $"SceneDefinition: XML file not found: {xmlPath}");
                    return null;
                }

                var root = ValidateRootElement(XDocument.Load(xmlPath), xmlPath);
                // This loader goes on only for the primary root name. An alternate or unknown
                // root, or a missing one (IsSceneRoot(null) is false), returns null.
                if (!IsSceneRoot(root)) return null;

                // A missing name attribute falls back to a fixed default. Each flag is true only
                // when its attribute equals a fixed value ignoring case; an absent attribute
                // leaves it false.
                var def = new SceneDefinition
                {
                    Name = root.Attribute(Names.n107)?.Value ?? Names.n308,
                    Description = root.Attribute(Names.n339)?.Value ?? "",
                    StartStep = root.Attribute(Names.n112)?.Value,
                    // Participation opt-ins, off by default.
                    AllowActiveCombat = string.Equals(root.Attribute(Names.n103)?.Value, Names.n57, StringComparison.OrdinalIgnoreCase),
                    AllowDeadLeaderB = string.Equals(root.Attribute(Names.n98)?.Value, Names.n57, StringComparison.OrdinalIgnoreCase)
                };

                var actorsEl = root.Element(Names.n18);
                if (actorsEl != null)
                {
                    // An actor element without the expected attribute makes .Value throw on null.
                    // The catch below then returns null for the whole scene rather than skipping
                    // that actor.
                    foreach (var actor in actorsEl.Elements(Names.n13))
                        def.RequiredActors.Add(actor.Attribute(Names.n20).Value);
                }

                // Only direct children of the root are read; step elements nested deeper are not
                // collected.
                foreach (var stepEl in root.Elements(Names.n31))
                    def.Steps.Add(StepDefinition.FromXml(stepEl));

                return def;
            }
            catch (Exception ex)
            {
                DebugUtils.Log(null, $"SceneDefinition: Error loading XML: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Loads a scene directly from a XDocument (e.g., from an archive).
        /// References to external step files are not followed here;
        /// every step must be declared inline.
        /// </summary>
        public static SceneDefinition LoadFromXDocument(XDocument doc, string sourceName)
        {
            try
            {
                var root = ValidateRootElement(doc, sourceName);
                // Unlike LoadFromXml, any non-null root continues here, including alternate and
                // unrecognised names.
                if (root == null) return null;

                // Name falls back to the caller's sourceName instead of the fixed default.
                // Description is not read, so it stays null.
                var def = new SceneDefinition
                {
                    Name = root.Attribute(Names.n107)?.Value ?? sourceName,
                    StartStep = root.Attribute(Names.n112)?.Value,
                    AllowActiveCombat = string.Equals(root.Attribute(Names.n103)?.Value, Names.n57, StringComparison.OrdinalIgnoreCase),
                    AllowDeadLeaderB = string.Equals(root.Attribute(Names.n98)?.Value, Names.n57, StringComparison.OrdinalIgnoreCase),
                    SourceDirectory = ""
                };

                // Actors and profiles are read only under the primary root name, while steps below
                // are collected under any root.
                if (IsSceneRoot(root))
                {
                    var actorsEl = root.Element(Names.n18);
                    if (actorsEl != null)
                    {
                        foreach (var actor in actorsEl.Elements(Names.n13))
                            def.RequiredActors.Add(actor.Attribute(Names.n20).Value);
                    }

                    // Scene-level actor profile map.
                    var profilesEl = root.Element(Names.n83);
                    if (profilesEl != null)
                    {
                        foreach (var map in profilesEl.Elements(Names.n84))
                        {
                            string mapActor = map.Attribute(Names.n92)?.Value;
                            string mapProfile = map.Attribute(Names.n107)?.Value;
                            // Entries missing either attribute are skipped. If one actor is mapped
                            // twice, the later entry wins: mapping A to P1 and then A to P2 leaves
                            // A mapped to P2.
                            if (!string.IsNullOrEmpty(mapActor) && !string.IsNullOrEmpty(mapProfile))
                                def.ActorProfiles[mapActor] = mapProfile;
                        }
                    }
                }

                foreach (var stepEl in root.Elements(Names.n31))
                    def.Steps.Add(StepDefinition.FromXml(stepEl));

                return def;
            }
            catch (Exception ex)
            {
                // The message and stack trace go to the file log, stamped with the current game
                // time.
                FileLogger.Write("SceneDefinition: Error loading '" + sourceName + "': " + ex.Message + "\n" + ex.StackTrace, Game.GameTime);
                return null;
            }
        }

        /// <summary>
        /// Loads a scene from the XML manifest with support for external step files.
        /// File paths are relative to the manifest directory.
        /// </summary>
        public static SceneDefinition LoadFromXmlMultiFile(string xmlPath)
        {
            try
            {
                if (!System.IO.File.Exists(xmlPath))
                {
                    return null;
                }

                var root = ValidateRootElement(XDocument.Load(xmlPath), xmlPath);
                // Like LoadFromXDocument, this loader accepts any non-null root.
                if (root == null) return null;

                // GetFullPath makes a relative manifest path absolute before its directory is
                // taken. The "" fallback covers GetDirectoryName returning null, as it does for a
                // filesystem root.
                var def = new SceneDefinition
                {
                    Name = root.Attribute(Names.n107)?.Value ?? Names.n308,
                    StartStep = root.Attribute(Names.n112)?.Value,
                    SourceDirectory = System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(xmlPath)) ?? ""
                };

                if (IsSceneRoot(root))
                {
                    var actorsEl = root.Element(Names.n18);
                    if (actorsEl != null)
                    {
                        foreach (var actor in actorsEl.Elements(Names.n13))
                            def.RequiredActors.Add(actor.Attribute(Names.n20).Value);
                    }

                    // Scene-level actor profile map.
                    var profilesEl = root.Element(Names.n83);
                    if (profilesEl != null)
                    {
                        foreach (var map in profilesEl.Elements(Names.n84))
                        {
                            string mapActor = map.Attribute(Names.n92)?.Value;
                            string mapProfile = map.Attribute(Names.n107)?.Value;
                            if (!string.IsNullOrEmpty(mapActor) && !string.IsNullOrEmpty(mapProfile))
                                def.ActorProfiles[mapActor] = mapProfile;
                        }
                    }
                }

                // REFERENCES TO EXTERNAL STEP FILES
                foreach (var sceneRef in root.Elements(Names.n30))
                {
                    string src = sceneRef.Attribute(Names.n48)?.Value;
                    // A reference without a source value is skipped without logging.
                    if (string.IsNullOrEmpty(src)) continue;

                    // Path.Combine returns src unchanged when src is already an absolute path, so
                    // references are not confined to the manifest directory.
                    string fullPath = System.IO.Path.Combine(def.SourceDirectory, src);
                    if (System.IO.File.Exists(fullPath))
                    {
                        // The external file's root is accepted under any name, and only its direct
                        // step children are read. Actors and profiles in that file are ignored.
                        XElement stepsRoot = ValidateRootElement(XDocument.Load(fullPath), fullPath);
                        if (stepsRoot != null)
                        {
                            DebugUtils.Log(null, $"SceneDefinition: Loaded external step file: {src} (root: {stepsRoot.Name})");
                            foreach (var stepEl in stepsRoot.Elements(Names.n31))
                            {
                                var step = StepDefinition.FromXml(stepEl);
                                def.Steps.Add(step);
                                DebugUtils.Log(null, $"SceneDefinition:  -> Added step: {step.Name}");
                            }
                        }
                    }
                    else
                    {
                        // A missing file is logged and skipped; the remaining references and
                        // inline steps still load.
                        DebugUtils.Log(null, $"SceneDefinition: External step file not found: {fullPath}");
                    }
                }

                // STEPS DECLARED INLINE IN THE MANIFEST
                foreach (var stepEl in root.Elements(Names.n31))
                {
                    // These are appended after every referenced file's steps. With references to
                    // a.xml (two steps) and one inline step, Steps ends up in the order a1, a2,
                    // inline.
                    def.Steps.Add(StepDefinition.FromXml(stepEl));
                }

                DebugUtils.Log(null, $"SceneDefinition: Total steps loaded: {def.Steps.Count}");
                return def;
            }
            catch (Exception ex)
            {
                // Any exception, including a malformed external step file, discards the whole
                // scene, not just the failing reference.
                DebugUtils.Log(null, $"SceneDefinition: Error loading multi-file XML: {ex.Message}\n{ex.StackTrace}");
                return null;
            }
        }
    }
}
