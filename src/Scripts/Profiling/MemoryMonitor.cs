namespace BelmeZa
{
    using System;
    using System.Collections.Generic;
    using log4net.Util;

    /// <summary>
    /// Facilitates for getting snapshots for memory monitoring.
    /// </summary>
    public static class MemoryMonitor
    {
        #region Methods

        /// <summary>
        /// Gets an instance of MemorySnapshot.
        /// </summary>
        /// <param name="aTypes">
        /// A <see cref="List&lt;Type&gt;"/> to get memory usage for.
        /// </param>
        /// <param name="aFlags">
        /// A <see cref="SnapshotFlags"/> that determines what the object
        /// should include in its snapshot.
        /// </param>
        /// <param name="aInitType">
        /// Determines if the snapshot should initialize itself immediately
        /// or upon request.
        /// </param>
        public static MemorySnapshot GetMemorySnapshot(List<Type> aTypes,
                                                       SnapshotFlags aFlags,
                                                       InitType aInitType = InitType.Eager
            )
        {
            // The list is stored, not copied, so with a Lazy snapshot any change the caller makes
            // to it before Initialize runs changes which types get measured.
            var vSnapshot = new MemorySnapshot(aTypes, aFlags);
            // Eager initialization calls Unity object lookup and profiler functions, so an eager
            // call must come from the main thread. Lazy leaves that to the first property read.
            if (aInitType == InitType.Eager)
            {
                vSnapshot.Initialize();
            }

            return vSnapshot;
        }

        /// <summary>
        /// Gets an instance of RDataSnapshot.
        /// </summary>
        /// <param name="aFlags">
        /// A <see cref="SnapshotFlags"/> that determines what the object
        /// should include in its snapshot.
        /// </param>
        /// <param name="aInitType">
        /// Determines if the snapshot should initialize itself immediately
        /// or upon request.
        /// </param>
        public static RDataSnapshot GetRDataSnapshot(SnapshotFlags aFlags,
                                                     InitType aInitType = InitType.Eager
            )
        {
            // A Lazy snapshot reads the shared RData instance table only when Initialize runs, so
            // it reports the state at first access, not at creation.
            var vSnapshot = new RDataSnapshot(aFlags);
            if (aInitType == InitType.Eager)
            {
                vSnapshot.Initialize();
            }

            return vSnapshot;
        }
        #endregion

        #region Fields

        // Using an own type declaration so the logger name
        // doesn't contain the name of the compiler generated
        // class.
        private static readonly Type mDeclaringType = typeof(MemoryMonitor);
        #endregion
    }

    /// <summary>
    /// Extension to the <see cref="SnapshotFlags"/>.
    /// </summary>
    public static class SnapshotFlagsExt
    {
        #region Methods

        /// <summary>
        /// An extension method for determining whether or not a specific
        /// <see cref="SnapshotFlags"/> is in the self.
        /// </summary>
        /// <param name="aFlags">
        /// The current self.
        /// </param>
        /// <param name="aQuery">
        /// The flags to query for.
        /// </param>
        public static bool HasAllFlags(this SnapshotFlags aFlags, SnapshotFlags aQuery)
        {
            // Every queried bit must be present. With flags FullyDetailed (7) and query
            // ShowInstances | ShowInstancesMemory (6), 7 & 6 = 6, so the result is true. A query
            // of None is always true.
            return (aFlags & aQuery) == aQuery;
        }

        /// <summary>
        /// An extension method for determining whether or not at least one of
        /// a specific <see cref="SnapshotFlags"/> is in the self.
        /// </summary>
        /// <param name="aFlags">
        /// The current self.
        /// </param>
        /// <param name="aQuery">
        /// The flags to query for.
        /// </param>
        public static bool HasOneFlag(this SnapshotFlags aFlags, SnapshotFlags aQuery)
        {
            // True if any queried bit is set. FullyDetailed (7) against Diff (8) gives 0, so the
            // result is false. A query of None is always false.
            return (aFlags & aQuery) > 0;
        }
        #endregion
    }
}
