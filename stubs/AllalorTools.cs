// A small working replacement for AllalorTools, its maker's library, which no
// registry serves: only what RDataSnapshot calls, and the call a game makes
// to take a reference on an RData.
namespace AllalorTools
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// A read-only view of a dictionary.
    /// </summary>
    public class ReadOnlyDictionary<TKey, TValue> : System.Collections.ObjectModel.ReadOnlyDictionary<TKey, TValue>
    {
        /// <summary>
        /// Creates a read-only view of <paramref name="aDictionary"/>.
        /// </summary>
        public ReadOnlyDictionary(IDictionary<TKey, TValue> aDictionary)
            : base(aDictionary)
        {
        }
    }

    /// <summary>
    /// Describes a resource that the game loads.
    /// </summary>
    public class RData
    {
        /// <summary>
        /// Gets or sets the GUID of the resource.
        /// </summary>
        public String GUID { get; set; }

        /// <summary>
        /// Gets or sets the name of the resource.
        /// </summary>
        public String name { get; set; }

        /// <summary>
        /// Gets or sets the path of the resource from the root.
        /// </summary>
        public String path { get; set; }

        /// <summary>
        /// Gets or sets the type of the resource's instance.
        /// </summary>
        public Type type { get; set; }
    }

    /// <summary>
    /// Keeps the references taken on RDatas and their instances.
    /// </summary>
    public static class RDataDictionary
    {
        #region Properties

        /// <summary>
        /// Gets the referenced RDatas with their instances.
        /// </summary>
        public static ReadOnlyDictionary<RData, InstanceCount> ReadOnlyRDataInstances
        {
            get
            {
                return new ReadOnlyDictionary<RData, InstanceCount>(mInstances);
            }
        }
        #endregion

        #region Methods

        /// <summary>
        /// Takes a reference on <paramref name="aRData"/>, whose instance is
        /// <paramref name="aInstance"/>, or null while it loads.
        /// </summary>
        public static void AddReference(RData aRData, UnityEngine.Object aInstance)
        {
            InstanceCount vCount;
            if (!mInstances.TryGetValue(aRData, out vCount))
            {
                vCount = new InstanceCount();
                mInstances.Add(aRData, vCount);
            }

            vCount.Count += 1;
            vCount.Instance = aInstance ?? vCount.Instance;
        }
        #endregion

        #region Nested types

        /// <summary>
        /// The references taken on one RData and its instance.
        /// </summary>
        public sealed class InstanceCount
        {
            /// <summary>
            /// Gets how many references were taken.
            /// </summary>
            public Int32 Count { get; internal set; }

            /// <summary>
            /// Gets the loaded instance, or null while it loads.
            /// </summary>
            public UnityEngine.Object Instance { get; internal set; }

            /// <summary>
            /// Gets whether the instance was loaded yet.
            /// </summary>
            public Boolean Loaded
            {
                get
                {
                    return Instance != null;
                }
            }
        }
        #endregion

        #region Fields

        private static readonly Dictionary<RData, InstanceCount> mInstances = new Dictionary<RData, InstanceCount>();
        #endregion
    }
}
