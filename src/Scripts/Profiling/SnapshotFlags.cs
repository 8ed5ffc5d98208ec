namespace BelmeZa
{
    using System;

    /// <summary>
    /// A flag type to be used in <see cref="MemorySnapshot"/>.
    /// </summary>
    [Flags]
    public enum SnapshotFlags
    {
        /// <summary>
        /// No flags. Don't use this...
        /// </summary>
        None = 0,

        /// <summary>
        /// Show the total memory allocated by this scene.
        /// </summary>
        ShowTotalMemoryUsage = 1,

        /// <summary>
        /// Show instances residing in all classes discovered in this scene.
        /// </summary>
        ShowInstances = 2,

        /// <summary>
        /// Show the memory used by all instances residing in all classes
        /// discovered in this scene.
        /// </summary>
        ShowInstancesMemory = 4,

        /// <summary>
        /// Tells if this snapshot represents a diff between two other snapshots.
        /// </summary>
        Diff = 8,

        /// <summary>
        /// Show absolutely everything.
        /// </summary>
        FullyDetailed = ShowTotalMemoryUsage | ShowInstances | ShowInstancesMemory
    }

    /// <summary>
    /// Used to determine if a snapshot should be auto-initialized, that is when
    /// created, or plain instantiated and manually initialized later on.
    /// </summary>
    public enum InitType
    {
        /// <summary>
        /// Upon instantiation, <see cref="MemorySnapshot.Initialize"/> is automatically called
        /// resulting in instant load of the snapshot.
        /// </summary>
        Eager,

        /// <summary>
        /// The snapshot does not initialize itself upon instantiation. This is useful if
        /// the snapshot is instantiated on non-main threads.
        /// </summary>
        Lazy
    }
}
