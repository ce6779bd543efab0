using Localization;

namespace InteractV.Models
{
    /// <summary>
    /// A file-based or TTS speech scheduled to play at a specific tick offset.
    /// </summary>
    public class ScheduledFileSpeech
    {
        public string FileName { get; set; }
        /// <summary>
        /// The default comes from the string table when the object is constructed.
        /// </summary>
        public string FileType { get; set; } = StringTable.DefaultFileType();
        public int Delay { get; set; }
        public int Chance { get; set; } = 100;
        public string AnimDict { get; set; }
        public string AnimName { get; set; }
        public bool IsTts { get; set; }
        public string TtsText { get; set; }
        /// <summary>
        /// Defaults to true. Chance also defaults to 100, unlike ScheduledSpeech, where it defaults
        /// to 0.
        /// </summary>
        public bool Cached { get; set; } = true;
        public string Voice { get; set; }
        public string Fallback { get; set; }
    }
}
