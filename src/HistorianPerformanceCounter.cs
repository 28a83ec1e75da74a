using System;
using System.Threading;

namespace ElleLix.Historian.OData
{
    /// <summary>
    /// Counts requests and adds up their times, in memory.
    /// </summary>
    public static class HistorianPerformanceCounter
    {
        private static long processValueRetrievalRequests;

        private static long processValueRetrievalTicks;

        private static long tagSearchRetrievalRequests;

        private static long tagSearchRetrievalTicks;

        private static long tagSuggestRetrievalRequests;

        private static long tagSuggestRetrievalTicks;

        private static long dataSubscriptionCreationTicks;

        /// <summary>Gets the number of process value retrievals.</summary>
        public static long ProcessValueRetrievalRequests => Interlocked.Read(ref processValueRetrievalRequests);

        /// <summary>Gets the total time of process value retrievals.</summary>
        public static TimeSpan ProcessValueRetrievalTime => TimeSpan.FromTicks(Interlocked.Read(ref processValueRetrievalTicks));

        /// <summary>Gets the number of tag searches.</summary>
        public static long TagSearchRetrievalRequests => Interlocked.Read(ref tagSearchRetrievalRequests);

        /// <summary>Gets the total time of tag searches.</summary>
        public static TimeSpan TagSearchRetrievalTime => TimeSpan.FromTicks(Interlocked.Read(ref tagSearchRetrievalTicks));

        /// <summary>Gets the number of tag suggestions.</summary>
        public static long TagSuggestRetrievalRequests => Interlocked.Read(ref tagSuggestRetrievalRequests);

        /// <summary>Gets the total time of tag suggestions.</summary>
        public static TimeSpan TagSuggestRetrievalTime => TimeSpan.FromTicks(Interlocked.Read(ref tagSuggestRetrievalTicks));

        /// <summary>Gets the total time of data subscription registrations.</summary>
        public static TimeSpan DataSubscriptionCreationTime => TimeSpan.FromTicks(Interlocked.Read(ref dataSubscriptionCreationTicks));

        /// <summary>Counts a process value retrieval.</summary>
        public static void RecordProcessValueRetrievalRequest()
        {
            Interlocked.Increment(ref processValueRetrievalRequests);
        }

        /// <summary>Adds the time of a process value retrieval.</summary>
        /// <param name="elapsed">The time.</param>
        public static void RecordProcessValueRetrievalTime(TimeSpan elapsed)
        {
            Interlocked.Add(ref processValueRetrievalTicks, elapsed.Ticks);
        }

        /// <summary>Counts a tag search.</summary>
        public static void RecordTagSearchRetrievalRequest()
        {
            Interlocked.Increment(ref tagSearchRetrievalRequests);
        }

        /// <summary>Adds the time of a tag search.</summary>
        /// <param name="elapsed">The time.</param>
        public static void RecordTagSearchRetrievalTime(TimeSpan elapsed)
        {
            Interlocked.Add(ref tagSearchRetrievalTicks, elapsed.Ticks);
        }

        /// <summary>Counts a tag suggestion.</summary>
        public static void RecordTagSuggestRetrievalRequest()
        {
            Interlocked.Increment(ref tagSuggestRetrievalRequests);
        }

        /// <summary>Adds the time of a tag suggestion.</summary>
        /// <param name="elapsed">The time.</param>
        public static void RecordTagSuggestRetrievalTime(TimeSpan elapsed)
        {
            Interlocked.Add(ref tagSuggestRetrievalTicks, elapsed.Ticks);
        }

        /// <summary>Adds the time of a data subscription registration.</summary>
        /// <param name="elapsed">The time.</param>
        public static void RecordDataSubscriptionCreationTime(TimeSpan elapsed)
        {
            Interlocked.Add(ref dataSubscriptionCreationTicks, elapsed.Ticks);
        }
    }
}
