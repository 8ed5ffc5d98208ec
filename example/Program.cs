/*
 * Creates engine objects and takes two memory snapshots of the Enemy and Bullet types, one before
 * and one after more objects are added, then prints both snapshots and their difference. It then
 * registers RData references and prints an RData snapshot. Last, it configures log4net with a
 * console appender and with renderers for both snapshot types, and logs the snapshots through it.
 */
namespace BelmeZa.Example
{
    using System;
    using System.Collections.Generic;
    using AllalorTools;
    using log4net;
    using log4net.Appender;
    using log4net.Config;
    using log4net.Layout;
    using log4net.Repository;

    /// <summary>
    /// An enemy of the game.
    /// </summary>
    public class Enemy : UnityEngine.Object
    {
    }

    /// <summary>
    /// A bullet of the game.
    /// </summary>
    public class Bullet : UnityEngine.Object
    {
    }

    /// <summary>
    /// Plays the game's part: makes objects and RData references, and reports them.
    /// </summary>
    public static class Program
    {
        #region Methods

        /// <summary>
        /// Runs the example.
        /// </summary>
        public static void Main()
        {
            // The engine Object constructor adds each instance to its alive list, so these objects
            // persist without being stored.
            new Enemy {name = "Orc", runtimeMemorySize = 2048};
            new Bullet {name = "Arrow", runtimeMemorySize = 128};
            var vTypes = new List<Type> {typeof(Enemy), typeof(Bullet)};
            MemorySnapshot vBefore = MemoryMonitor.GetMemorySnapshot(vTypes, SnapshotFlags.FullyDetailed);

            new Enemy {name = "Troll", runtimeMemorySize = 4096};
            // This second "Arrow" has the same name as the first but gets its own instance id.
            new Bullet {name = "Arrow", runtimeMemorySize = 128};
            MemorySnapshot vAfter = MemoryMonitor.GetMemorySnapshot(vTypes, SnapshotFlags.FullyDetailed);

            Console.WriteLine(vBefore);
            Console.WriteLine(vAfter);
            Console.WriteLine(vAfter - vBefore);

            var vBoss = new RData {GUID = "b055", name = "Boss", path = "Enemies/Boss", type = typeof(Enemy)};
            var vBolt = new RData {GUID = "b017", name = "Bolt", path = "Bullets/Bolt", type = typeof(Bullet)};
            RDataDictionary.AddReference(vBoss, new Enemy {name = "Boss", runtimeMemorySize = 8192});
            // The same RData is added a second time, here with a null object.
            RDataDictionary.AddReference(vBoss, null);
            RDataDictionary.AddReference(vBolt, null);
            RDataSnapshot vRDatas = MemoryMonitor.GetRDataSnapshot(SnapshotFlags.FullyDetailed);
            Console.WriteLine(vRDatas);

            var vLayout = new PatternLayout("%message%newline");
            // log4net applies the layout and appender settings only once ActivateOptions is
            // called, so the call must come after the properties are set.
            vLayout.ActivateOptions();
            var vAppender = new ConsoleAppender {Layout = vLayout};
            vAppender.ActivateOptions();
            ILoggerRepository vRepository = LogManager.GetRepository(typeof(Program).Assembly);
            BasicConfigurator.Configure(vRepository, vAppender);
            // log4net uses renderers registered for a type in place of ToString. The Info calls
            // below go through these renderers; the Console calls above do not.
            vRepository.RendererMap.Put(typeof(MemorySnapshot), new MemorySnapshotCsvRenderer());
            vRepository.RendererMap.Put(typeof(RDataSnapshot), new RDataSnapshotCsvRenderer());

            ILog vLog = LogManager.GetLogger(typeof(Program));
            vLog.Info(vAfter);
            vLog.Info(vRDatas);
        }
        #endregion
    }
}
