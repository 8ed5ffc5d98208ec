/*
 * Tests MemoryMonitor's memory and RData snapshots, their diffs, and their text and CSV rendering.
 * The engine objects these tests create are never released, so every later snapshot of the same
 * type still sees them. RDataDictionary is static and shared between tests, so RData assertions
 * compare against a baseline taken first. Tests build snapshots with MemoryMonitor, then check
 * their counts, their totals and the lines that ToString or a log4net RendererMap produces.
 */
namespace BelmeZa.Tests
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using AllalorTools;
    using log4net.ObjectRenderer;
    using Xunit;

    /// <summary>
    /// One test a job, through <see cref="MemoryMonitor"/> as a game joins it,
    /// then the cases that the jobs rest on. Each test has object types of its
    /// own, as the engine's objects stay alive; one class, so none runs beside another.
    /// </summary>
    public class MemoryMonitorTests
    {
        #region Object types

        /// <summary>
        /// Each nested type only narrows what FindObjectsOfTypeAll returns, because it matches
        /// alive objects by type.
        /// </summary>
        public class Knight : UnityEngine.Object
        {
        }

        public class Horse : UnityEngine.Object
        {
        }

        public class Arrow : UnityEngine.Object
        {
        }

        public class Shield : UnityEngine.Object
        {
        }

        public class Potion : UnityEngine.Object
        {
        }

        public class Castle : UnityEngine.Object
        {
        }

        public class Dragon : UnityEngine.Object
        {
        }
        #endregion

        #region Memory snapshot

        [Fact]
        public void MemorySnapshotCountsTypesAndInstances()
        {
            var vKnight = new Knight {name = "Lancelot", runtimeMemorySize = 100};
            new Knight {name = "Galahad", runtimeMemorySize = 200};
            new Horse {name = "Bucephalus", runtimeMemorySize = 50};
            // The Dragon's type is not in the list, but it is still alive, so its Int32.MaxValue
            // bytes count toward the Int64 total allocated memory, which lets the assertion below
            // expect more than Int32.MaxValue.
            new Dragon {name = "Smaug", runtimeMemorySize = Int32.MaxValue};
            var vTypes = new List<Type> {typeof(Knight), typeof(Horse)};

            // The lazy snapshot is taken first and is only checked at the end, to show it fills
            // itself on first access rather than when created.
            MemorySnapshot vLazy = MemoryMonitor.GetMemorySnapshot(vTypes, SnapshotFlags.ShowInstances, InitType.Lazy);
            MemorySnapshot vSnapshot = MemoryMonitor.GetMemorySnapshot(vTypes, SnapshotFlags.FullyDetailed);

            Assert.True(vSnapshot.Initialized);
            // The indexes assume ClassDetails follows the order of vTypes: Knight gives 2
            // instances and 100 + 200 = 300 bytes, Horse gives 1 instance and 50 bytes.
            Assert.Equal(new[] {2, 1}, new[] {vSnapshot.ClassDetails[0].Count, vSnapshot.ClassDetails[1].Count});
            Assert.Equal(new Int32?[] {300, 50}, new[] {vSnapshot.ClassDetails[0].Memory, vSnapshot.ClassDetails[1].Memory});
            Assert.True(vSnapshot.MonoUsedSize > 0 && vSnapshot.TotalAllocatedMemory > Int32.MaxValue && vSnapshot.TotalReservedMemory > 0);
            String vText = vSnapshot.ToString();
            Assert.StartsWith("MEMORY SNAPSHOT (FullyDetailed)", vText);
            // An instance line is indented four spaces and shows the id as eight hex digits, so id
            // 5 reads 0x00000005; a class line is indented two spaces.
            Assert.Contains(String.Format("    {0}: Lancelot, 0x{1:X8}, 100 bytes", typeof(Knight), vKnight.GetInstanceID()), vText);
            Assert.Contains(String.Format("  {0}: 1 instance(s), 50 bytes", typeof(Horse)), vText);

            // Reading ClassDetails.Instances is what initializes the lazy snapshot, so Initialized
            // flips between these two asserts.
            Assert.False(vLazy.Initialized);
            Assert.Equal(2, vLazy.ClassDetails[0].Instances.Count);
            Assert.True(vLazy.Initialized);
            // With only ShowInstances set, memory per class and the Mono totals stay null instead
            // of zero.
            Assert.Null(vLazy.ClassDetails[0].Memory);
            Assert.Null(vLazy.MonoUsedSize);
        }
        #endregion

        #region Diff

        [Fact]
        public void DiffKeepsOnlyNewInstances()
        {
            // Old exists before both snapshots and New only before the second, so the diff must
            // drop Old and keep New.
            new Arrow {name = "Old", runtimeMemorySize = 10};
            var vTypes = new List<Type> {typeof(Arrow), typeof(Shield)};
            MemorySnapshot vBefore = MemoryMonitor.GetMemorySnapshot(vTypes, SnapshotFlags.FullyDetailed);
            new Arrow {name = "New", runtimeMemorySize = 20};
            MemorySnapshot vAfter = MemoryMonitor.GetMemorySnapshot(vTypes, SnapshotFlags.FullyDetailed);

            MemorySnapshot vDiff = vAfter - vBefore;

            Assert.Equal(SnapshotFlags.FullyDetailed | SnapshotFlags.Diff, vDiff.Flags);
            // Shield has no instances in either snapshot and is left out of the diff, so only
            // Arrow remains.
            ClassDetails vArrows = Assert.Single(vDiff.ClassDetails);
            Assert.Equal(typeof(Arrow), vArrows.Type);
            Assert.Equal("New", Assert.Single(vArrows.Instances).Name);
            Assert.Equal(1, vArrows.Count);
            Assert.Equal(20, vArrows.Memory);
            // Totals in a diff are the plain difference of the two snapshots' totals.
            Assert.Equal(vAfter.MonoUsedSize - vBefore.MonoUsedSize, vDiff.MonoUsedSize);
        }

        [Fact]
        public void DiffThatCannotBeMadeIsEmptyAndOneWithoutInstancesKeepsTotals()
        {
            var vTypes = new List<Type> {typeof(Shield)};
            MemorySnapshot vDetailed = MemoryMonitor.GetMemorySnapshot(vTypes, SnapshotFlags.FullyDetailed);
            MemorySnapshot vInstances = MemoryMonitor.GetMemorySnapshot(vTypes, SnapshotFlags.ShowInstances);
            MemorySnapshot vOtherTypes = MemoryMonitor.GetMemorySnapshot(new List<Type> {typeof(Arrow)}, SnapshotFlags.FullyDetailed);
            String vEmpty = "MEMORY SNAPSHOT (None)" + Environment.NewLine;

            // Subtracting snapshots with different flags, or with different type lists, yields an
            // empty snapshot whose flags read None.
            Assert.Equal(vEmpty, (vDetailed - vInstances).ToString());
            Assert.Equal(vEmpty, (vDetailed - vOtherTypes).ToString());

            new Shield {name = "Round", runtimeMemorySize = 30};
            // Both snapshots come after Round is created, so nothing differs; with only
            // ShowTotalMemoryUsage the diff has no class details.
            MemorySnapshot vBefore = MemoryMonitor.GetMemorySnapshot(vTypes, SnapshotFlags.ShowTotalMemoryUsage);
            MemorySnapshot vAfter = MemoryMonitor.GetMemorySnapshot(vTypes, SnapshotFlags.ShowTotalMemoryUsage);
            MemorySnapshot vDiff = vAfter - vBefore;

            Assert.Empty(vDiff.ClassDetails);
            // Subtracting class details directly still keeps the type, and the null Instances
            // carries through subtraction and the copy constructor.
            ClassDetails vShields = vAfter.ClassDetails[0] - vBefore.ClassDetails[0];
            Assert.Equal(typeof(Shield), vShields.Type);
            Assert.Null(vShields.Instances);
            Assert.Null(new ClassDetails(vAfter.ClassDetails[0]).Instances);
            Assert.Equal(vAfter.TotalReservedMemory - vBefore.TotalReservedMemory, vDiff.TotalReservedMemory);
        }
        #endregion

        #region RData snapshot

        [Fact]
        public void RDataSnapshotTotalsReferencesAndMemory()
        {
            // The baseline absorbs references that other tests added to the shared dictionary.
            RDataSnapshot vBefore = MemoryMonitor.GetRDataSnapshot(SnapshotFlags.FullyDetailed);
            var vKeep = new RData {GUID = "1", name = "Keep", path = "Castles/Keep", type = typeof(Castle)};
            var vTower = new RData {GUID = "2", name = "Tower", path = "Castles/Tower", type = typeof(Castle)};
            RDataDictionary.AddReference(vKeep, new Castle {name = "Keep", runtimeMemorySize = 300});
            // A null instance adds a reference without replacing Keep's loaded Castle, so Keep
            // ends with r:2 and 300 bytes.
            RDataDictionary.AddReference(vKeep, null);
            RDataDictionary.AddReference(vTower, null);

            RDataSnapshot vSnapshot = MemoryMonitor.GetRDataSnapshot(SnapshotFlags.FullyDetailed);

            // Keep's two references plus Tower's one give +3, while memory grows only by Keep's
            // 300 because Tower has no instance.
            Assert.Equal(vBefore.RefCountTotal + 3, vSnapshot.RefCountTotal);
            Assert.Equal(vBefore.TotalRDataMemory + 300, vSnapshot.TotalRDataMemory);
            String vText = vSnapshot.ToString();
            Assert.StartsWith("RDATA SNAPSHOT (FullyDetailed)", vText);
            // The trailing space stands where Tower's line carries its loading note.
            Assert.Contains(String.Format("    {0}: Keep [Castles/Keep], r:2, 300 bytes ", typeof(Castle)), vText);
            Assert.Contains(String.Format("    {0}: Tower [Castles/Tower], r:1, 0 bytes (loading...)", typeof(Castle)), vText);
        }
        #endregion

        #region CSV

        [Fact]
        public void MemorySnapshotCsvThroughRendererMap()
        {
            var vPotion = new Potion {name = "Healing", runtimeMemorySize = 40};
            var vTypes = new List<Type> {typeof(Potion)};
            var vMap = new RendererMap();
            // The map picks this renderer by the runtime type of the object it is asked to render.
            vMap.Put(typeof(MemorySnapshot), new MemorySnapshotCsvRenderer());

            String vCsv = vMap.FindAndRender(MemoryMonitor.GetMemorySnapshot(vTypes, SnapshotFlags.FullyDetailed));
            String vTotals = vMap.FindAndRender(MemoryMonitor.GetMemorySnapshot(vTypes, SnapshotFlags.ShowTotalMemoryUsage));

            Assert.StartsWith("MEMORY SNAPSHOT (FullyDetailed)", vCsv);
            Assert.Contains(String.Format("{0};1;40", typeof(Potion)), vCsv);
            Assert.Contains(String.Format("{0};{0};Healing;0x{1:X8};40", typeof(Potion), vPotion.GetInstanceID()), vCsv);
            // Without instance or memory flags, a class row holds just type and count, and no
            // SUPERCLASS section or exception text may appear.
            Assert.Contains(String.Format("{0};1", typeof(Potion)), vTotals);
            Assert.Contains("Total Reserved Memory;", vTotals);
            Assert.DoesNotContain("SUPERCLASS", vTotals);
            Assert.DoesNotContain("Exception", vTotals);
        }

        [Fact]
        public void RDataSnapshotCsvThroughRendererMap()
        {
            var vGate = new RData {GUID = "3", name = "Gate", path = "Castles/Gate", type = typeof(Castle)};
            RDataDictionary.AddReference(vGate, null);
            var vMap = new RendererMap();
            vMap.Put(typeof(RDataSnapshot), new RDataSnapshotCsvRenderer());

            String vCsv = vMap.FindAndRender(MemoryMonitor.GetRDataSnapshot(SnapshotFlags.FullyDetailed));

            Assert.StartsWith("RDATA SNAPSHOT (FullyDetailed)", vCsv);
            Assert.Contains("TYPE;NAME;PATH;COUNT;MEMORY;LOADED", vCsv);
            // Gate has no instance, so its memory is 0 and LOADED is False.
            Assert.Contains(String.Format("{0};Gate;Castles/Gate;1;0;False", typeof(Castle)), vCsv);
        }

        [Fact]
        public void RendererRefusesAnotherType()
        {
            var vRenderer = new RDataSnapshotCsvRenderer();

            // A string fails ValidateRenderedType, so RenderObject throws before anything reaches
            // the writer.
            Assert.Throws<ArgumentException>(() => vRenderer.RenderObject(new RendererMap(), "text", TextWriter.Null));
        }
        #endregion
    }
}
