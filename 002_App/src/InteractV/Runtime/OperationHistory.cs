/*
 * Keeps a process-wide, newest-first list of operation records in memory and trims the tail on
 * each insert to hold the cap.
 */
using System.Collections.Generic;
using InteractV.Models;

namespace InteractV.Runtime
{
    /// <summary>
    /// 纯内存的最近操作记录缓冲区：最新条目置顶，容量固定，满了就丢最旧的。
    /// </summary>
    public static class OperationHistory
    {
        /// <summary>最多保留的操作记录条数（满则丢弃最旧的）。</summary>
        public const int MaxRecords = 20;

        private static readonly List<OperationRecord> _records = new List<OperationRecord>();

        /// <summary>
        /// 当前记录（最新在前）。只读视图——统一经 Add/Clear 变更。
        /// </summary>
        public static IReadOnlyList<OperationRecord> Records => _records;

        /// <summary>
        /// 追加一条记录（置顶）；超过 <see cref="MaxRecords"/> 时丢弃最旧的。
        /// null 忽略。
        /// </summary>
        public static void Add(OperationRecord record)
        {
            if (record == null) return;
            _records.Insert(0, record);
            if (_records.Count > MaxRecords)
            {
                // Inserting at index 0 pushes the oldest record to the end, so trimming the tail
                // drops it; for example, the 21st add gives 21 items and RemoveRange(20, 1)
                // removes the oldest.
                _records.RemoveRange(MaxRecords, _records.Count - MaxRecords);
            }
        }

        /// <summary>清空全部记录。</summary>
        public static void Clear() => _records.Clear();
    }
}
