/*
 * Holds one attached prop with its slot index, offset, timeout and retry count behind plain getter
 * and setter pairs, with no checks on the values.
 */
namespace Support
{
    using GTA;
    using GTA.Math;

    internal sealed class PropAttachment
    {
        private Prop attachedProp;
        private int slotIndex;
        private Vector3 offset;
        private int timeoutMs;
        private int retryCount;

        public Prop GetAttachedProp() => attachedProp;
        public void SetAttachedProp(Prop value) => attachedProp = value;

        public int GetSlotIndex() => slotIndex;
        public void SetSlotIndex(int value) => slotIndex = value;

        public Vector3 GetOffset() => offset;
        public void SetOffset(Vector3 value) => offset = value;

        public int GetTimeoutMs() => timeoutMs;
        public void SetTimeoutMs(int value) => timeoutMs = value;

        public int GetRetryCount() => retryCount;
        public void SetRetryCount(int value) => retryCount = value;

        /// <summary>
        /// A timeout of zero or less counts as no timeout; only positive values enable it.
        /// </summary>
        public bool HasTimeout() => this.GetTimeoutMs() > 0;
    }
}
