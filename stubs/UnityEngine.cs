// A plain stand-in for the Unity engine, which does not run here: only the
// members that the BelmeZa scripts call. Where the engine would measure the
// memory of an object, the caller sets it; the totals come from the .NET runtime.
namespace UnityEngine
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// Stand-in for the base of all engine objects. Every object created stays alive.
    /// </summary>
    public class Object
    {
        #region Properties

        /// <summary>
        /// Gets or sets the name of the object.
        /// </summary>
        public String name { get; set; }

        /// <summary>
        /// Gets or sets the memory the object uses, in bytes, where the engine would measure it.
        /// </summary>
        public Int32 runtimeMemorySize { get; set; }
        #endregion

        #region Constructors

        /// <summary>
        /// Creates the object with a unique instance id and registers it as alive.
        /// </summary>
        public Object()
        {
            mInstanceId = ++mLastInstanceId;
            mAlive.Add(this);
        }
        #endregion

        #region Methods

        /// <summary>
        /// Gets the instance id, unique per object.
        /// </summary>
        public Int32 GetInstanceID()
        {
            return mInstanceId;
        }
        #endregion

        #region Fields

        internal static readonly List<Object> mAlive = new List<Object>();
        private static Int32 mLastInstanceId;
        private readonly Int32 mInstanceId;
        #endregion
    }

    /// <summary>
    /// Stand-in for the engine's access to its loaded objects.
    /// </summary>
    public static class Resources
    {
        /// <summary>
        /// Gets the alive objects of <paramref name="aType"/> or of a subtype.
        /// </summary>
        public static Object[] FindObjectsOfTypeAll(Type aType)
        {
            return Object.mAlive.Where(aType.IsInstanceOfType).ToArray();
        }
    }

    /// <summary>
    /// Stand-in for the engine's profiler.
    /// </summary>
    public static class Profiler
    {
        /// <summary>
        /// Gets the memory that <paramref name="aObject"/> was given.
        /// </summary>
        public static Int32 GetRuntimeMemorySize(Object aObject)
        {
            return aObject.runtimeMemorySize;
        }

        /// <summary>
        /// Gets the bytes in use on the managed heap.
        /// </summary>
        public static Int64 GetMonoUsedSize()
        {
            return GC.GetTotalMemory(false);
        }

        /// <summary>
        /// Gets the bytes committed to the managed heap, never less than those in use.
        /// </summary>
        public static Int64 GetMonoHeapSize()
        {
            return Math.Max(GC.GetGCMemoryInfo().TotalCommittedBytes, GetMonoUsedSize());
        }

        /// <summary>
        /// Gets the bytes in use on the managed heap plus those of the alive objects.
        /// </summary>
        public static Int64 GetTotalAllocatedMemory()
        {
            return GetMonoUsedSize() + Object.mAlive.Sum(aObject => (Int64)aObject.runtimeMemorySize);
        }

        /// <summary>
        /// Gets the bytes the process holds.
        /// </summary>
        public static Int64 GetTotalReservedMemory()
        {
            return Environment.WorkingSet;
        }
    }
}
