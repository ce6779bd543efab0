/*
 * Loads XML documents from encrypted resources embedded in the running assembly or from files on
 * disk, keyed by a short name taken from the resource or file name. Embedded resources are chosen
 * by a case-insensitive keyword match plus a name suffix. Each is decrypted through an AES stream
 * from AesFactory and parsed as an XmlDocument or XDocument. The merge methods start from the
 * embedded set and let local files with the same short name replace entries, but local loading is
 * switched off by a constant, so only embedded documents come back. Each stored document bumps a
 * static per-category counter through Count, and load errors are logged per item and skipped.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Xml;
using System.Xml.Linq;
using InteractV.Configuration;
using Localization;
using Support;

namespace InteractV.Helpers
{
    /// <summary>
    /// Unified resource loader that supports both encrypted embedded resources (from DLL) and
    /// local file system files.
    /// </summary>
    public static class ResourceLoader
    {
        /// <summary>
        /// Running tallies of loaded documents by category and source, shared by all calls. Nothing
        /// here resets them, so repeated loads keep adding to them.
        /// </summary>
        public static int EmbeddedScenarios, LocalScenarios, EmbeddedGroups, LocalGroups;
        public static int EmbeddedBehaviors, LocalBehaviors, EmbeddedInteractions, LocalInteractions;
        public static int EmbeddedEvents, LocalEvents;

        /// <summary>
        /// Fixed to true, so the early returns on this flag never fire.
        /// </summary>
        private static bool UseEmbeddedResources => true;

        /// <summary>
        /// Fixed to false: the local-file branches in both GetMergedXmls overloads are skipped, and
        /// CanUseLocalFiles reports false.
        /// </summary>
        private static bool UseLocalFiles => false;

        internal static bool CanUseLocalFiles() => UseLocalFiles;

        /// <summary>
        /// Picks the counter by the first category text the keyword contains, tested in the order
        /// below; a keyword that matches none is not counted.
        /// </summary>
        private static void Count(string folderKeyword, bool local)
        {
            if (folderKeyword.Contains(StringTable.TextSlot1451()))
            {
                if (local) LocalScenarios++; else EmbeddedScenarios++;
            }
            else if (folderKeyword.Contains(StringTable.TextSlot4364()))
            {
                if (local) LocalGroups++; else EmbeddedGroups++;
            }
            else if (folderKeyword.Contains(StringTable.TextSlot4365()))
            {
                if (local) LocalBehaviors++; else EmbeddedBehaviors++;
            }
            else if (folderKeyword.Contains(StringTable.TextSlot805()))
            {
                if (local) LocalInteractions++; else EmbeddedInteractions++;
            }
            else if (folderKeyword.Contains(StringTable.TextSlot808()))
            {
                if (local) LocalEvents++; else EmbeddedEvents++;
            }
        }

        /// <summary>
        /// Gets embedded XML documents matching the specified folder pattern from assembly resources.
        /// </summary>
        public static Dictionary<string, XmlDocument> GetEmbeddedXmls(string folderKeyword, Config config = null)
        {
            // Keys are case-insensitive, so names differing only in case collide and the later
            // resource wins.
            var documents = new Dictionary<string, XmlDocument>(StringComparer.OrdinalIgnoreCase);

            if (!UseEmbeddedResources)
            {
                return documents;
            }

            try
            {
                Assembly assembly = Assembly.GetExecutingAssembly();
                var resourceNames = assembly.GetManifestResourceNames();
                
                // A resource matches when its name contains the keyword anywhere, ignoring case,
                // and ends with the TextSlot4366 suffix. A keyword that is part of another
                // folder's name therefore matches that folder too.
                foreach (string resourceName in resourceNames)
                {
                    // Check if this resource belongs to the requested folder
                    if (resourceName.IndexOf(folderKeyword, StringComparison.OrdinalIgnoreCase) >= 0 && 
                        resourceName.EndsWith(StringTable.TextSlot4366(), StringComparison.OrdinalIgnoreCase))
                    {
                        try
                        {
                            using (Stream stream = assembly.GetManifestResourceStream(resourceName))
                            {
                                if (stream != null)
                                {
                                    // Each resource gets its own AES instance and decryptor. The
                                    // XML is parsed while the stream decrypts, so unreadable data
                                    // surfaces as an exception from Load and is caught below.
                                    using (Aes aes = AesFactory.CreateAes())
                                    using (ICryptoTransform decryptor = aes.CreateDecryptor())
                                    using (var cryptoStream = new CryptoStream(stream, decryptor, CryptoStreamMode.Read))
                                    {
                                        XmlDocument doc = new XmlDocument();
                                        doc.Load(cryptoStream);

                                        // Extract a simple filename from the resource name
                                        string[] parts = resourceName.Split('.');
                                        // Takes the second-to-last dot-separated part, so
                                        // A.B.Folder.name.ext is keyed as name. Two resources with
                                        // the same such part in different folders overwrite each
                                        // other.
                                        string simpleName = parts.Length >= 2 ? parts[parts.Length - 2] : resourceName;

                                        documents[simpleName] = doc;
                                        // Counted only after the document has parsed and been
                                        // stored.
                                        Count(folderKeyword, false);
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // One bad resource is logged and skipped; the rest still load.
                            DebugUtils.Log(config, StringTable.TextSlot4367() + resourceName + StringTable.TextSlot763() + ex.Message);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure outside the per-resource handler, such as listing the resources, ends
                // the scan and returns what was gathered so far.
                DebugUtils.Log(config, StringTable.TextSlot4368() + ex.Message);
            }

            if (documents.Count > 0)
            {
                DebugUtils.Log(config, string.Format(StringTable.TextSlot4369(), folderKeyword, documents.Count));
            }

            return documents;
        }

        /// <summary>
        /// Gets merged XML documents from both embedded resources and local file system.
        /// Local files take precedence when local loading is enabled.
        /// </summary>
        public static Dictionary<string, XmlDocument> GetMergedXmls(string folderKeyword, string[] localFilePaths, Config config = null)
        {
            // Start with embedded resources (base)
            var documents = GetEmbeddedXmls(folderKeyword, config);

            // Counts every local file loaded, whether it replaced an embedded entry or added a new
            // one.
            int localReplaced = 0;

            // Override/Add with local files
            if (UseLocalFiles && localFilePaths != null)
            {
                foreach (string filePath in localFilePaths)
                {
                    // Missing paths are skipped without a log.
                    if (File.Exists(filePath))
                    {
                        try
                        {
                            var doc = new XmlDocument();
                            doc.Load(filePath);
                            string simpleName = Path.GetFileNameWithoutExtension(filePath);
                            // Keyed by file name without extension, so a local file replaces an
                            // embedded document with the same short name.
                            documents[simpleName] = doc;
                            DebugUtils.LogDetailed(config, StringTable.TextSlot4370() + simpleName);
                            Count(folderKeyword, true);

                            localReplaced++;
                        }
                        catch (Exception ex)
                        {
                            DebugUtils.Log(config, StringTable.TextSlot4371() + filePath + StringTable.TextSlot763() + ex.Message);
                        }
                    }
                }
            }

            if (localReplaced > 0)
            {
                DebugUtils.Log(config, string.Format(StringTable.TextSlot4372(), folderKeyword, localReplaced));
            }

            return documents;
        }

        /// <summary>
        /// Gets merged XML documents from multiple folder keywords and local file paths.
        /// </summary>
        public static Dictionary<string, XmlDocument> GetMergedXmls(IEnumerable<string> folderKeywords, IEnumerable<string[]> localFileSets, Config config = null)
        {
            var documents = new Dictionary<string, XmlDocument>(StringComparer.OrdinalIgnoreCase);

            // Load embedded from all keywords
            if (folderKeywords != null)
            {
                foreach (string keyword in folderKeywords)
                {
                    if (string.IsNullOrWhiteSpace(keyword)) continue;
                    var embedded = GetEmbeddedXmls(keyword, config);
                    // Later keywords overwrite earlier ones that share a short name.
                    foreach (var kvp in embedded) documents[kvp.Key] = kvp.Value;
                }
            }

            // Merge local files
            string firstEmbeddedKeyword = folderKeywords?.FirstOrDefault(k => !string.IsNullOrWhiteSpace(k)) ?? StringTable.TextSlot864();
            // Local files from every set are counted under the first non-blank keyword, so they
            // all land in that keyword's category whatever their folder.
            if (UseLocalFiles && localFileSets != null)
            {
                foreach (var set in localFileSets)
                {
                    if (set == null) continue;
                    foreach (string filePath in set)
                    {
                        if (File.Exists(filePath))
                        {
                            try
                            {
                                var doc = new XmlDocument();
                                doc.Load(filePath);
                                string name = Path.GetFileNameWithoutExtension(filePath);
                                // Replaces any embedded document with the same name, and later
                                // sets override earlier ones.
                                documents[name] = doc;
                                DebugUtils.LogDetailed(config, StringTable.TextSlot4370() + name);
                                Count(firstEmbeddedKeyword, true);
                            }
                            catch (Exception ex)
                            {
                                DebugUtils.Log(config, StringTable.TextSlot4371() + filePath + StringTable.TextSlot763() + ex.Message);
                            }
                        }
                    }
                }
            }
            return documents;
        }

        /// <summary>
        /// Gets embedded XDocument objects matching the specified folder pattern from assembly resources.
        /// </summary>
        public static Dictionary<string, XDocument> GetEmbeddedXDocuments(string folderKeyword, Config config = null)
        {
            var documents = new Dictionary<string, XDocument>(StringComparer.OrdinalIgnoreCase);

            if (!UseEmbeddedResources)
            {
                return documents;
            }

            try
            {
                Assembly assembly = Assembly.GetExecutingAssembly();
                var resourceNames = assembly.GetManifestResourceNames();

                foreach (string resourceName in resourceNames)
                {
                    if (resourceName.IndexOf(folderKeyword, StringComparison.OrdinalIgnoreCase) >= 0 &&
                        resourceName.EndsWith(StringTable.TextSlot4366(), StringComparison.OrdinalIgnoreCase))
                    {
                        try
                        {
                            using (Stream stream = assembly.GetManifestResourceStream(resourceName))
                            {
                                if (stream != null)
                                {
                                    using (Aes aes = AesFactory.CreateAes())
                                    using (ICryptoTransform decryptor = aes.CreateDecryptor())
                                    using (var cryptoStream = new CryptoStream(stream, decryptor, CryptoStreamMode.Read))
                                    {
                                        // Uses the same matching, decryption and naming as
                                        // GetEmbeddedXmls, but parses into an XDocument and writes
                                        // no summary log.
                                        XDocument doc = XDocument.Load(cryptoStream);

                                        string[] parts = resourceName.Split('.');
                                        string simpleName = parts.Length >= 2 ? parts[parts.Length - 2] : resourceName;

                                        documents[simpleName] = doc;

                                        Count(folderKeyword, false);
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // The failure is logged with its own prefix, then the next resource is
                            // tried.
                            DebugUtils.Log(config, StringTable.TextSlot4373() + resourceName + StringTable.TextSlot763() + ex.Message);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                DebugUtils.Log(config, StringTable.TextSlot4368() + ex.Message);
            }

            return documents;
        }
    }
}
