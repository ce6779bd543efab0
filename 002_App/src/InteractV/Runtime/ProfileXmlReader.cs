using System.IO;
using System.Xml.Linq;
using InteractAI.Models;

namespace InteractV.Runtime
{
    /// <summary>
    /// Reads a behaviour profile from a file or a parsed document; the profile's own reading is
    /// <see cref="BehaviorProfile.FromXml"/>.
    /// </summary>
    public static class ProfileXmlReader
    {
        /// <summary>Reads the file; a profile without a name takes the file's name. Parse errors throw.</summary>
        public static BehaviorProfile Load(string xmlPath)
        {
            return Load(XDocument.Load(xmlPath), Path.GetFileNameWithoutExtension(xmlPath));
        }

        /// <summary>
        /// Reads the document's root; null when there is none. A profile without a name takes
        /// sourceName without its extension.
        /// </summary>
        public static BehaviorProfile Load(XDocument doc, string sourceName)
        {
            if (doc?.Root == null)
                return null;
            var profile = BehaviorProfile.FromXml(doc.Root);
            if (string.IsNullOrWhiteSpace(profile.Name) && !string.IsNullOrWhiteSpace(sourceName))
                profile.Name = Path.GetFileNameWithoutExtension(sourceName);
            return profile;
        }
    }
}
