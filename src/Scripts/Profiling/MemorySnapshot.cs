namespace BelmeZa
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Text;
    using log4net.Util;
    using UnityEngine;

    /// <summary>
    /// A class for keeping an instance of an memory monitoring snapshot.
    /// </summary>
    /// <remarks>
    /// This object cannot be initialized in a plain constructor, as it uses
    /// frame-locked functions that must be called on the main thread.
    /// The constructor of MemorySnapshot only saves the requested parameters,
    /// it does not initialize yet. <see cref="Initialize"/> takes the actual
    /// snapshot; the property getters call it when needed.
    /// </remarks>
    public sealed class MemorySnapshot
    {
        #region Properties

        /// <summary>
        /// Set only by a complete Initialize pass or by the subtraction operator. Reading it never
        /// triggers initialization.
        /// </summary>
        public Boolean Initialized
        {
            get
            {
                return mInitialized;
            }
        }

        /// <summary>
        /// Gets or sets the types that this memory snapshot should contain
        /// information about.
        /// </summary>
        public List<Type> Types
        {
            get
            {
                return mTypes;
            }
            set
            {
                mTypes = value;
            }
        }

        /// <summary>
        /// Gets the <see cref="SnapshotFlags"/> that were used when creating this
        /// instance.
        /// </summary>
        public SnapshotFlags Flags
        {
            get
            {
                return mFlags;
            }
            internal set
            {
                mFlags = value;
            }
        }

        /// <summary>
        /// Gets the memory that is currently being used by the Mono
        /// scripting backend engine. Will return null if this snapshot
        /// doesn't contain any info about that. See
        /// http://docs.unity3d.com/Documentation/ScriptReference/Profiler.GetMonoUsedSize.html
        /// for more info
        /// </summary>
        public Nullable<Int64> MonoUsedSize
        {
            get
            {
                // The getter takes the snapshot first if that has not happened yet. The value
                // stays null unless ShowTotalMemoryUsage was requested.
                Initialize();
                return mMonoUsedSize;
            }
            internal set
            {
                mMonoUsedSize = value;
            }
        }

        /// <summary>
        /// Gets the managed heap size being used by the Mono scripting
        /// backend engine. Will return null if this snapshot doesn't
        /// contain any info about that. See
        /// http://docs.unity3d.com/Documentation/ScriptReference/Profiler.GetMonoHeapSize.html
        /// for more info
        /// </summary>
        public Nullable<Int64> MonoHeapSize
        {
            get
            {
                Initialize();
                return mMonoHeapSize;
            }
            internal set
            {
                mMonoHeapSize = value;
            }
        }

        /// <summary>
        /// Gets the Unity engine's total reserved memory. Will return null
        /// if this snapshot doesn't contain any info about that. See
        /// http://docs.unity3d.com/Documentation/ScriptReference/Profiler.GetTotalReservedMemory.html
        /// for more info
        /// </summary>
        public Nullable<Int64> TotalReservedMemory
        {
            get
            {
                Initialize();
                return mTotalReservedMemory;
            }
            internal set
            {
                mTotalReservedMemory = value;
            }
        }

        /// <summary>
        /// Gets the Unity engine's total allocated memory. Will return null
        /// if this snapshot doesn't contain any info about that. See
        /// http://docs.unity3d.com/Documentation/ScriptReference/Profiler.GetTotalAllocatedMemory.html
        /// for more info
        /// </summary>
        public Nullable<Int64> TotalAllocatedMemory
        {
            get
            {
                Initialize();
                return mTotalAllocatedMemory;
            }
            internal set
            {
                mTotalAllocatedMemory = value;
            }
        }

        /// <summary>
        /// Gets the class details. If this snapshot was
        /// invoked using a <see cref="SnapshotFlags"/> that doesn't
        /// specify member info, this value will be null.
        /// </summary>
        public ReadOnlyCollection<ClassDetails> ClassDetails
        {
            get
            {
                Initialize();
                return mRoClassDetailsList;
            }
        }

        /// <summary>
        /// Gets or sets the underlying class detail values.
        /// <seealso cref="MemorySnapshot.ClassDetails"/>
        /// </summary>
        /// <value>The class details.</value>
        internal List<ClassDetails> _ClassDetails
        {
            get
            {
                return mRwClassDetailsList;
            }
            set
            {
                mRwClassDetailsList = value;
                // The read-only view wraps the same list, so later in-place changes, such as the
                // Sort in the subtraction operator, show through ClassDetails.
                mRoClassDetailsList = value == null ? null : new ReadOnlyCollection<ClassDetails>(value);
            }
        }
        #endregion

        #region Constructors

        /// <summary>
        /// Constructor used for the empty result of a diff that cannot be made.
        /// </summary>
        private MemorySnapshot()
        {
            // Empty collections and None flags let ToString and the public getters work on a
            // failed diff without scanning any types.
            mTypes = new List<Type>();
            mFlags = SnapshotFlags.None;
            _ClassDetails = new List<ClassDetails>();
        }

        /// <summary>
        /// Default constructor that should be used by user code.
        /// </summary>
        /// <param name="aTypes">
        /// A <see cref="List&lt;Type&gt;"/> to get memory usage for.
        /// </param>
        /// <param name="aFlags">
        /// A <see cref="SnapshotFlags"/> that determines what the object
        /// should include in its snapshot.
        /// </param>
        internal MemorySnapshot(List<Type> aTypes, SnapshotFlags aFlags)
        {
            mTypes = aTypes;
            mFlags = aFlags;
        }
        #endregion

        #region Methods

        /// <summary>
        /// Initializes the snapshot member fields. A safe call that has
        /// no effect if the object is already initialized.
        /// </summary>
        public void Initialize()
        {
            // After a failed pass the flag stays false, so every later getter call repeats the
            // whole scan and logs the error again.
            if (mInitialized)
                return;

            try
            {
                // First, gather info about all types.
                var vDetailsList = new List<ClassDetails>(mTypes.Count);
                foreach (Type vType in mTypes)
                {
                    // This Unity call must run on the main thread, which is why the scan is
                    // deferred from the constructor to this method.
                    UnityEngine.Object[] vInstances = Resources.FindObjectsOfTypeAll(vType);

                    // Create info for the specific type and add instance info link
                    // if required.
                    var vTypeDetails = new ClassDetails {Type = vType, Count = vInstances.Length};
                    // Instance memory is measured only when ShowInstances is also set.
                    // ShowInstancesMemory on its own ends in the else branch with Memory null.
                    if (mFlags.HasAllFlags(SnapshotFlags.ShowInstances))
                    {
                        vTypeDetails._Instances = new List<ObjectDetails>(vInstances.Length);
                        if (mFlags.HasAllFlags(SnapshotFlags.ShowInstancesMemory))
                        {
                            // We want memory usage for instances. Get that now.
                            vTypeDetails.Memory = 0;
                            foreach (UnityEngine.Object vInstance in vInstances)
                            {
                                // Create info about this instance.
                                var vInstanceDetails = new ObjectDetails
                                {
                                    Type = vInstance.GetType(),
                                    Name = vInstance.name,
                                    InstanceId = vInstance.GetInstanceID(),
                                    Memory = Profiler.GetRuntimeMemorySize(vInstance)
                                };

                                // Save memory size for total type.
                                vTypeDetails.Memory = vTypeDetails.Memory + vInstanceDetails.Memory;

                                // Save instance details.
                                vTypeDetails._Instances.Add(vInstanceDetails);
                            }
                        }
                        else
                        {
                            // Only gather info about instances, not memory.
                            foreach (UnityEngine.Object vInstance in vInstances)
                            {
                                // Create info about this instance.
                                var vInstanceDetails = new ObjectDetails
                                {
                                    Type = vInstance.GetType(),
                                    Name = vInstance.name,
                                    InstanceId = vInstance.GetInstanceID()
                                };

                                // Save instance details.
                                vTypeDetails._Instances.Add(vInstanceDetails);
                            }
                        }
                    }
                    else
                    {
                        vTypeDetails.Memory = null;
                        vTypeDetails._Instances = null;
                    }

                    vDetailsList.Add(vTypeDetails);
                }

                // Class details are published before the totals, and the catch resets only the
                // flag. A failure in the totals therefore leaves these details in place while
                // Initialized stays false.
                _ClassDetails = vDetailsList;

                // Next, do global info.
                if (mFlags.HasAllFlags(SnapshotFlags.ShowTotalMemoryUsage))
                {
                    mMonoUsedSize = Convert.ToInt64(Profiler.GetMonoUsedSize());
                    mMonoHeapSize = Convert.ToInt64(Profiler.GetMonoHeapSize());
                    mTotalAllocatedMemory = Convert.ToInt64(Profiler.GetTotalAllocatedMemory());
                    mTotalReservedMemory = Convert.ToInt64(Profiler.GetTotalReservedMemory());
                }

                mInitialized = true;
            }
            catch (Exception ex)
            {
                // Just in case, don't leave this in a half-assed initialized state.
                mInitialized = false;

                LogLog.Error(mDeclaringType, "Exception in Initialize()", ex);
            }
        }

        /// <summary>
        /// Returns a <see cref="System.String"/> that represents the current <see cref="MemorySnapshot"/>.
        /// </summary>
        public override String ToString()
        {
            Initialize();

            var vSb = new StringBuilder();
            // {0:G} prints flag names. For example, 7 prints as FullyDetailed.
            vSb.AppendFormat("MEMORY SNAPSHOT ({0:G})", mFlags).AppendLine();

            if (mFlags.HasAllFlags(SnapshotFlags.ShowTotalMemoryUsage))
            {
                // Display stats on Mono engine.
                vSb.AppendFormat("  Mono Used Size: {0:N0} bytes", mMonoUsedSize).AppendLine();
                vSb.AppendFormat("  Mono Heap Size: {0:N0} bytes", mMonoHeapSize).AppendLine();

                // Display global usage stats.
                vSb.AppendFormat("  Total Allocated Memory: {0:N0} bytes", mTotalAllocatedMemory).AppendLine();
                vSb.AppendFormat("  Total Reserved Memory: {0:N0} bytes", mTotalReservedMemory).AppendLine();

                vSb.AppendLine();
            }

            foreach (ClassDetails vDetails in _ClassDetails)
            {
                vSb.Append(vDetails.ToString());
            }

            return vSb.ToString();
        }
        #endregion

        #region Operator overloading

        /// <summary>
        /// Subtracts one snapshot from another.
        /// Warning, may return unimplemented results if the flags/types
        /// between the two snapshots differ. For instance, for memory
        /// comparisions will ignore instances not shared between the
        /// snapshots.
        /// </summary>
        public static MemorySnapshot operator -(MemorySnapshot aLhs, MemorySnapshot aRhs)
        {
            // Only the right side must already be initialized. The property reads below initialize
            // the left side if needed. Differing flags or type sets give an empty, initialized
            // result.
            if (!aRhs.Initialized || (aLhs.Flags != aRhs.Flags) || !SameTypes(aLhs.Types, aRhs.Types))
                // Cannot work!
                return new MemorySnapshot {mInitialized = true};

            // The result is marked initialized up front so its getters never run Initialize and
            // scan live objects. The type list is copied so the result does not share it with the
            // left operand.
            var vRetVal = new MemorySnapshot(new List<Type>(aLhs.Types), aLhs.Flags) {mInitialized = true};
            vRetVal.Flags = vRetVal.Flags | SnapshotFlags.Diff;

            // These reads call Initialize on the left side, which must happen before its
            // _ClassDetails is read directly below. Lifted subtraction yields null when either
            // side is null. For example, 5,000,000 minus 4,200,000 gives 800,000.
            vRetVal.MonoHeapSize = aLhs.MonoHeapSize - aRhs.MonoHeapSize;
            vRetVal.MonoUsedSize = aLhs.MonoUsedSize - aRhs.MonoUsedSize;
            vRetVal.TotalAllocatedMemory = aLhs.TotalAllocatedMemory - aRhs.TotalAllocatedMemory;
            vRetVal.TotalReservedMemory = aLhs.TotalReservedMemory - aRhs.TotalReservedMemory;

            // Both operands are sorted in place. The merge walk below depends on both lists being
            // in the same order that CompareTo defines.
            aLhs._ClassDetails.Sort();
            aRhs._ClassDetails.Sort();
            vRetVal._ClassDetails = new List<ClassDetails>(aLhs.Types.Count);
            if (!vRetVal.Flags.HasAllFlags(SnapshotFlags.ShowInstances))
                // No instances were recorded, so none can differ.
                return vRetVal;

            // We use the fact that both lists are sorted equally against each other.
            // The enumerators are used to only enumerate when it's interesting,
            // thus boosting performance.
            // This may suddenly appear pretty bad using the calculation logic, but remember
            // this: it's just the list size times two iterations in the worst case.
            using (var vEnumRhs = aRhs._ClassDetails.GetEnumerator())
            {
                // A List enumerator returns null from Current once MoveNext has returned false, so
                // vRhsValid must be checked before vRhsDetails is used.
                Boolean vRhsValid = vEnumRhs.MoveNext();
                ClassDetails vRhsDetails = vEnumRhs.Current;
                foreach (ClassDetails vLhsDetails in aLhs._ClassDetails)
                {
                    // Right-side entries that sort before the current left entry are skipped, so
                    // types present only on the right are never reported.
                    while (vRhsValid && (vLhsDetails.CompareTo(vRhsDetails) > 0))
                    {
                        vRhsValid = vEnumRhs.MoveNext();
                        vRhsDetails = vEnumRhs.Current;
                    }

                    ClassDetails vDiffDetails;
                    // Matching entries are subtracted. A type present only on the left is carried
                    // over through the ClassDetails copy constructor.
                    if (vRhsValid && (vLhsDetails.CompareTo(vRhsDetails) == 0))
                    {
                        vDiffDetails = vLhsDetails - vRhsDetails;
                    }
                    else
                    {
                        vDiffDetails = new ClassDetails(vLhsDetails);
                    }

                    // Only keep the types whose instances differ.
                    if (vDiffDetails._Instances.Count > 0)
                    {
                        vRetVal._ClassDetails.Add(vDiffDetails);
                    }
                }
            }

            // Capacity was reserved for every left type, but types without differing instances
            // were left out.
            vRetVal._ClassDetails.TrimExcess();

            return vRetVal;
        }

        /// <summary>
        /// A helper to determine if the list of types is equal in both instances.
        /// </summary>
        private static Boolean SameTypes(ICollection<Type> aLhsTypes, ICollection<Type> aRhsTypes)
        {
            // 1. It wouldn't make sense to diff two snapshots
            // between different types collections.
            if (aLhsTypes.Count != aRhsTypes.Count)
                return false;

            Boolean vIsValidDiff = true;
            // The types are copied into arrays so the sort below leaves the snapshots' own lists
            // in their order.
            var vLhs = new Type[aLhsTypes.Count];
            var vRhs = new Type[aRhsTypes.Count];

            Int32 vIdx = -1;
            foreach (Type vType in aLhsTypes)
            {
                vLhs[++vIdx] = vType;
            }

            vIdx = -1;
            foreach (Type vType in aRhsTypes)
            {
                vRhs[++vIdx] = vType;
            }

            // 2. There's no filthy way of knowing if a collection
            // has the same elements except doing a brute-force
            // comparison in this case.
            Comparison<Type> vCmp = (a, b) => String.Compare(a.FullName, b.FullName, StringComparison.Ordinal);
            // Sorting both copies by full name makes the comparison independent of order.
            // Duplicates still count, so [A, A, B] and [A, B, B] do not match.
            Array.Sort(vLhs, vCmp);
            Array.Sort(vRhs, vCmp);
            for (Int32 i = 0; i < vLhs.Length && i < vRhs.Length; ++i)
            {
                // Type identity, not the name used for sorting, decides the match.
                if (vLhs[i] != vRhs[i])
                {
                    vIsValidDiff = false;
                    break;
                }
            }

            return vIsValidDiff;
        }
        #endregion

        #region Fields

        /// <summary>
        /// Boolean value is true if this snapshot has been
        /// fully initialized. False if not.
        /// </summary>
        private Boolean mInitialized;

        private List<Type> mTypes;
        private SnapshotFlags mFlags;
        private List<ClassDetails> mRwClassDetailsList;
        private ReadOnlyCollection<ClassDetails> mRoClassDetailsList;

        private Int64? mMonoUsedSize;
        private Int64? mMonoHeapSize;

        private Int64? mTotalAllocatedMemory;
        private Int64? mTotalReservedMemory;

        // Using an own type declaration so the logger name
        // doesn't contain the name of the compiler generated
        // class.
        private static readonly Type mDeclaringType = typeof(MemorySnapshot);
        #endregion
    }
}
