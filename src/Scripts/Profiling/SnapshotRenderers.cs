/*
 * Renders MemorySnapshot and RDataSnapshot objects as semicolon-separated text for log4net's
 * object rendering. DoRenderObject casts the object and writes a header line with the flags, then
 * optional totals, then a header row and one row per class, instance or RData. The snapshot's
 * flags choose the columns: ShowTotalMemoryUsage adds the total lines, ShowInstances adds
 * per-instance or per-RData rows, and ShowInstancesMemory adds a memory column. Reading snapshot
 * properties other than Flags calls Initialize, so a lazily created snapshot is taken while it is
 * being rendered.
 */
namespace BelmeZa
{
    using System;
    using System.IO;
    using log4net.ObjectRenderer;

    /// <summary>
    /// A render capability of rendering <see cref="MemorySnapshot"/>s to
    /// a CSV style.
    /// </summary>
    public sealed class MemorySnapshotCsvRenderer : ObjectRendererSkeleton
    {
        /// <summary>
        /// Each format string inserts this between columns through its {0} placeholder.
        /// </summary>
        private readonly Char SEPARATOR = ';';

        #region Methods

        /// <inheritdoc cref="ObjectRendererSkeleton"/>
        protected override Boolean ValidateRenderedType(Object aObj)
        {
            // The cast at the start of DoRenderObject assumes an object that passes this test.
            return aObj is MemorySnapshot;
        }

        /// <inheritdoc cref="ObjectRendererSkeleton"/>
        protected override void DoRenderObject(RendererMap aRendererMap, Object aObj, TextWriter aWriter)
        {
            var vSnapshot = (MemorySnapshot)aObj;
            // Flags does not call Initialize. {0:G} prints flag names, e.g. 3 gives
            // "ShowTotalMemoryUsage, ShowInstances" and 7 gives "FullyDetailed".
            aWriter.WriteLine("MEMORY SNAPSHOT ({0:G})", vSnapshot.Flags);

            // These getters call Initialize. A null total, for example after a failed Initialize,
            // is written as an empty cell.
            if (vSnapshot.Flags.HasAllFlags(SnapshotFlags.ShowTotalMemoryUsage))
            {
                // Display stats on Mono engine.
                aWriter.WriteLine("Mono Used Size{0}{1}", SEPARATOR, vSnapshot.MonoUsedSize);
                aWriter.WriteLine("Mono Heap Size{0}{1}", SEPARATOR, vSnapshot.MonoHeapSize);

                // Display global usage stats.
                aWriter.WriteLine("Total Allocated Memory{0}{1}", SEPARATOR, vSnapshot.TotalAllocatedMemory);
                aWriter.WriteLine("Total Reserved Memory{0}{1}", SEPARATOR, vSnapshot.TotalReservedMemory);

                aWriter.WriteLine();
            }

            // ClassDetails.Memory is set only when ShowInstances is also present. With
            // ShowInstancesMemory alone, the MEMORY column stays empty.
            if (vSnapshot.Flags.HasAllFlags(SnapshotFlags.ShowInstancesMemory))
            { // Show everyting

                aWriter.WriteLine("TYPE{0}COUNT{0}MEMORY", SEPARATOR);
                foreach (ClassDetails vDetails in vSnapshot.ClassDetails)
                {
                    aWriter.WriteLine("{1}{0}{2}{0}{3}", SEPARATOR, vDetails.Type, vDetails.Count, vDetails.Memory);
                }

                aWriter.WriteLine();

                // Without ShowInstances, each Instances is null, so returning here keeps the loop
                // below from enumerating null.
                if (!vSnapshot.Flags.HasAllFlags(SnapshotFlags.ShowInstances))
                    return;

                // SUPERCLASS is the queried type and TYPE is the runtime type, which can be a
                // subclass found by FindObjectsOfTypeAll.
                aWriter.WriteLine("SUPERCLASS{0}TYPE{0}NAME{0}INSTANCE ID{0}MEMORY", SEPARATOR);
                foreach (ClassDetails vDetails in vSnapshot.ClassDetails)
                {
                    foreach (ObjectDetails vInstance in vDetails.Instances)
                    {
                        // X8 writes the id as eight hex digits: 255 gives 0x000000FF, and -1 gives
                        // 0xFFFFFFFF.
                        aWriter.WriteLine(
                            "{1}{0}{2}{0}{3}{0}0x{4:X8}{0}{5}", SEPARATOR, vDetails.Type, vInstance.Type, vInstance.Name, vInstance.InstanceId, vInstance.Memory
                            );
                    }
                }
            }
            else
            {

                // This has the same layout as the branch above, with the memory columns left out.
                aWriter.WriteLine("TYPE{0}COUNT", SEPARATOR);
                foreach (ClassDetails vDetails in vSnapshot.ClassDetails)
                {
                    aWriter.WriteLine("{1}{0}{2}", SEPARATOR, vDetails.Type, vDetails.Count);
                }

                aWriter.WriteLine();

                if (!vSnapshot.Flags.HasAllFlags(SnapshotFlags.ShowInstances))
                    return;

                aWriter.WriteLine("SUPERCLASS{0}TYPE{0}NAME{0}INSTANCE ID", SEPARATOR);
                foreach (ClassDetails vDetails in vSnapshot.ClassDetails)
                {
                    foreach (ObjectDetails vInstance in vDetails.Instances)
                    {
                        aWriter.WriteLine(
                            "{1}{0}{2}{0}{3}{0}0x{4:X8}", SEPARATOR, vDetails.Type, vInstance.Type, vInstance.Name, vInstance.InstanceId
                            );
                    }
                }
            }
        }

        #endregion
    }

    /// <summary>
    /// A render capability of rendering <see cref="RDataSnapshot"/>s to
    /// a CSV style.
    /// </summary>
    public sealed class RDataSnapshotCsvRenderer : ObjectRendererSkeleton
    {
        private readonly Char SEPARATOR = ';';
        #region Methods

        /// <inheritdoc cref="ObjectRendererSkeleton"/>
        protected override Boolean ValidateRenderedType(Object aObj)
        {
            return aObj is RDataSnapshot;
        }

        /// <inheritdoc cref="ObjectRendererSkeleton"/>
        protected override void DoRenderObject(RendererMap aRendererMap, Object aObj, TextWriter aWriter)
        {
            var vSnapshot = (RDataSnapshot)aObj;
            aWriter.WriteLine("RDATA SNAPSHOT ({0:G})", vSnapshot.Flags);
            // This getter runs Initialize, which takes a lazy RData snapshot. N0 adds
            // culture-dependent group separators, e.g. 12345 becomes "12,345" in en-US.
            aWriter.WriteLine("Total References on RDatas{0}{1:N0}", SEPARATOR, vSnapshot.RefCountTotal);

            if (vSnapshot.Flags.HasAllFlags(SnapshotFlags.ShowTotalMemoryUsage))
            {
                // A null total is written as 0 here, which differs from the empty cells in the
                // MemorySnapshot renderer.
                aWriter.WriteLine("Total RData Memory{0}{1:N0}", SEPARATOR, vSnapshot.TotalRDataMemory ?? 0);

                aWriter.WriteLine();
            }

            // Without ShowInstances, the details list is empty, so no table is written.
            if (vSnapshot.Flags.HasAllFlags(SnapshotFlags.ShowInstances))
            {
                if (vSnapshot.Flags.HasAllFlags(SnapshotFlags.ShowInstancesMemory))
                {
                    aWriter.WriteLine("TYPE{0}NAME{0}PATH{0}COUNT{0}MEMORY{0}LOADED", SEPARATOR);
                    foreach (RDataDetails vDetails in vSnapshot.RDataDetails)
                    {
                        // Memory is null unless ShowTotalMemoryUsage or ShowInstancesMemory was
                        // set. It is written as 0 in that case.
                        aWriter.WriteLine(
                            "{1}{0}{2}{0}{3}{0}{4}{0}{5}{0}{6}", SEPARATOR, vDetails.Type, vDetails.Name, vDetails.Path, vDetails.Count, vDetails.Memory ?? 0, vDetails.Loaded
                            );
                    }
                }
                else
                {
                    aWriter.WriteLine("TYPE{0}NAME{0}PATH{0}COUNT{0}LOADED", SEPARATOR);
                    foreach (RDataDetails vDetails in vSnapshot.RDataDetails)
                    {
                        aWriter.WriteLine(
                            "{1}{0}{2}{0}{3}{0}{4}{0}{5}", SEPARATOR, vDetails.Type, vDetails.Name, vDetails.Path, vDetails.Count, vDetails.Loaded
                            );
                    }
                }
            }
        }

        #endregion
    }
}
