using System;

namespace InteractV.ConquestMatch
{
    /// <summary>
    /// Keeps the lieutenant contact at its configured place in the phone's contact list: the
    /// configured start index is read, a place is reserved for the contact before it exists, and
    /// the place is written to the contact once it does and again whenever the contact count
    /// changes. A start index below 0 leaves the place unset.
    /// </summary>
    public sealed class ScheduleHost
    {
        private readonly Func<int> getStartIndex;
        private readonly Action<int> setIndex;
        private readonly Func<int> getContactCount;
        private readonly Action<string> log;
        private int startIndex = -1;
        private int reservedIndex = -1;
        private int appliedCount = -1;

        public ScheduleHost(Func<int> getStartIndex, Action<int> setIndex, Func<int> getContactCount, Action<string> log)
        {
            this.getStartIndex = getStartIndex;
            this.setIndex = setIndex;
            this.getContactCount = getContactCount;
            this.log = log;
        }

        /// <summary>Reads the configured start index.</summary>
        public void Prepare()
        {
            startIndex = getStartIndex?.Invoke() ?? -1;
            log?.Invoke(startIndex >= 0 ? "Contact index starts at " + startIndex : "Contact index left unset");
        }

        /// <summary>Reserves the place after the contacts that already exist.</summary>
        public void Reserve()
        {
            reservedIndex = startIndex >= 0 ? startIndex + Math.Max(0, getContactCount?.Invoke() ?? 0) : -1;
            if (reservedIndex >= 0)
                log?.Invoke("Contact index " + reservedIndex + " reserved");
        }

        /// <summary>Writes the reserved place to the contact.</summary>
        public void Apply()
        {
            if (reservedIndex < 0)
                return;
            setIndex?.Invoke(reservedIndex);
            appliedCount = getContactCount?.Invoke() ?? 0;
            log?.Invoke("Contact index " + reservedIndex + " applied");
        }

        /// <summary>Writes the place again when the contact count changed since the last write.</summary>
        public void Update()
        {
            if (reservedIndex >= 0 && (getContactCount?.Invoke() ?? 0) != appliedCount)
                Apply();
        }
    }
}
