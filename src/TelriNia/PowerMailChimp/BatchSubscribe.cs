/*
 * Collects the totals of a batch operation (added, updated and failed entries) with a list of
 * BatchError details. The empty constructor leaves Errors null until it is assigned.
 */
using System.Collections.Generic;

namespace TelriNia.PowerMailChimp
{
    public sealed class BatchSubscribe
    {
        public BatchSubscribe(int addCount, int errorCount, int updateCount, List<BatchError> errors)
        {
            AddCount = addCount;
            ErrorCount = errorCount;
            UpdateCount = updateCount;
            Errors = errors;
        }

        public BatchSubscribe()
        {

        }

        public int AddCount { get; set; }
        public int ErrorCount { get; set; }
        public List<BatchError> Errors { get; set; }
        public int UpdateCount { get; set; }
    }
}
