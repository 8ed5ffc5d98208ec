namespace BelmeZa
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Text;

    /// <summary>
    /// A class that represents information about a class
    /// in memory
    /// </summary>
    /// <remarks>
    /// Does <b>not</b> represent any other things about the type, such as
    /// its superclass or interfaces it implements.
    /// </remarks>
    public class Details
    {
        /// <summary>
        /// Gets the specific type this memory details instance represents.
        /// </summary>
        public Type Type
        {
            get
            {
                return mType;
            }
            internal set
            {
                mType = value;
            }
        }

        /// <summary>
        /// Gets the amount of bytes used in memory by this type. Might be null
        /// if no explicit request is made to collect memory information.
        /// </summary>
        public Nullable<Int32> Memory
        {
            get
            {
                return mMemory;
            }
            internal set
            {
                mMemory = value;
            }
        }
        private Type mType;
        private Nullable<Int32> mMemory;
    }

    /// <summary>
    /// A class that represents information about a specific type
    /// in memory
    /// </summary>
    public class ClassDetails : Details, IComparable<ClassDetails>
    {
        /// <summary>
        /// Default, parameterless constructor. Frame-locked methods used
        /// in <see cref="MemorySnapshot.Initialize"/> must not be called unless
        /// the script is run on the Main Thread.
        /// </summary>
        public ClassDetails()
        {
        }

        /// <summary>
        /// Copy constructor.
        /// </summary>
        public ClassDetails(ClassDetails aOriginal)
        {
            // Count is copied through its field, while Memory is copied as is and so stays null
            // when the original never collected it.
            Type = aOriginal.Type;
            Memory = aOriginal.Memory;
            mCount = aOriginal.Count;
            // A source without recorded instances gives a copy whose Instances is also null, not
            // an empty list.
            if (aOriginal._Instances == null)
                return;

            // Each instance is copied, so the copy's list can be sorted or changed without
            // touching the original's.
            _Instances = new List<ObjectDetails>(aOriginal._Instances.Count);
            foreach (ObjectDetails vInstance in aOriginal._Instances)
            {
                _Instances.Add(new ObjectDetails(vInstance));
            }
        }

        /// <summary>
        /// Returns a <see cref="System.String"/> that represents the current <see cref="ClassDetails"/>.
        /// </summary>
        public override String ToString()
        {
            var vSb = new StringBuilder();

            if (_Instances == null)
            {
                vSb.AppendFormat("  {0}: {1:N0} instance(s)", Type, mCount).AppendLine();
            }
            else
            {
                vSb.AppendFormat("  {0}: {1:N0} instance(s), {2:N0} bytes", Type, mCount, Memory).AppendLine();
                foreach (ObjectDetails vInstance in _Instances)
                {
                    vSb.AppendLine(vInstance.ToString());
                }
            }

            return vSb.ToString();
        }

        /// <summary>
        /// Gets how many instances of this type there were in the scene.
        /// </summary>
        public Int32 Count
        {
            get
            {
                return mCount;
            }
            internal set
            {
                mCount = value;
            }
        }

        /// <summary>
        /// Gets the details of the instances living inside of this type.
        /// If no <see cref="SnapshotFlags.ShowInstances"/> was given,
        /// in the <see cref="MemorySnapshot"/> this will always be null.
        /// </summary>
        public ReadOnlyCollection<ObjectDetails> Instances
        {
            // Stays null until _Instances is set. It is a view over the same list, so later Adds
            // to _Instances show through it.
            get
            {
                return mRoInstances;
            }
        }

        internal List<ObjectDetails> _Instances
        {
            get
            {
                return mRwInstances;
            }
            set
            {
                mRwInstances = value;
                // Set instances only through this setter: writing mRwInstances directly would
                // leave Instances stale or null.
                mRoInstances = value == null ? null : new ReadOnlyCollection<ObjectDetails>(value);
            }
        }

        /// <inheritdoc cref="IComparable&lt;ClassDetails&gt;"/>
        public Int32 CompareTo(ClassDetails aOther)
        {
            // Orders by full type name only, ordinally, so the result does not depend on the
            // current culture.
            return String.Compare(Type.FullName, aOther.Type.FullName, StringComparison.Ordinal);
        }

        /// <summary>
        /// Keeps the instances of aLhs that aRhs does not hold, for example Arrows {Old 10, New 20}
        /// minus {Old 10} gives Count 1, Memory 20.
        /// </summary>
        public static ClassDetails operator -(ClassDetails aLhs, ClassDetails aRhs)
        {
            var vRetVal = new ClassDetails();
            // Different types give an empty result with a null Type, Count 0 and Memory null.
            if (aLhs.Type == aRhs.Type)
            {
                vRetVal.Type = aLhs.Type;
                if (aLhs._Instances == null || aRhs._Instances == null)
                    // No instances were recorded, so none can differ.
                    return vRetVal;

                // Starting at 0 lets the sum below add up. An instance whose Memory is null makes
                // the sum null, and it stays null.
                vRetVal.Memory = 0;
                vRetVal._Instances = new List<ObjectDetails>(aLhs.Count);

                // Both operands are sorted in place, so their Instances views show the new order
                // afterwards.
                aLhs._Instances.Sort();
                aRhs._Instances.Sort();

                // A merge walk over the two sorted lists, each read once. vRhsInstance is compared
                // only while vRhsValid is true.
                using (List<ObjectDetails>.Enumerator vEnumRhs = aRhs._Instances.GetEnumerator())
                {
                    Boolean vRhsValid = vEnumRhs.MoveNext();
                    ObjectDetails vRhsInstance = vEnumRhs.Current;

                    foreach (ObjectDetails vLhsInstance in aLhs._Instances)
                    {
                        while (vRhsValid && (vLhsInstance.CompareTo(vRhsInstance) > 0))
                        {
                            vRhsValid = vEnumRhs.MoveNext();
                            vRhsInstance = vEnumRhs.Current;
                        }

                        // An equal entry is not consumed, so duplicates in aLhs that match a
                        // single aRhs entry are all dropped.
                        if (vRhsValid && (vLhsInstance.CompareTo(vRhsInstance) == 0))
                        {
                            continue;
                        }

                        vRetVal._Instances.Add(new ObjectDetails(vLhsInstance));
                        // Count is counted up from zero here, not copied from aLhs.
                        vRetVal.Count += 1;
                        vRetVal.Memory = vRetVal.Memory + vLhsInstance.Memory;
                    }
                }

                // The list was sized for all of aLhs, which is the most it can hold.
                vRetVal._Instances.TrimExcess();
            }

            return vRetVal;
        }
        private Int32 mCount;
        private List<ObjectDetails> mRwInstances;
        private ReadOnlyCollection<ObjectDetails> mRoInstances;
    }

    /// <summary>
    /// A class that represents information about an instance living
    /// within a type.
    /// </summary>
    public class ObjectDetails : Details, IComparable<ObjectDetails>
    {
        /// <summary>
        /// Default, parameterless constructor. Frame-locked methods used
        /// in <see cref="MemorySnapshot.Initialize"/> must not be called unless
        /// the script is run on the Main Thread.
        /// </summary>
        public ObjectDetails()
        {
        }

        /// <summary>
        /// Copy constructor.
        /// </summary>
        public ObjectDetails(ObjectDetails aOriginal)
        {
            Type = aOriginal.Type;
            Memory = aOriginal.Memory;
            Name = aOriginal.Name;
            InstanceId = aOriginal.InstanceId;
        }

        /// <summary>
        /// Returns a <see cref="System.String"/> that represents the current <see cref="ObjectDetails"/>.
        /// </summary>
        public override String ToString()
        {
            // Memory is left out of the text when it was not collected.
            if (Memory.HasValue)
            {
                // X8 prints the id as 8 hex digits, and a negative id prints in two's complement,
                // for example -1 gives 0xFFFFFFFF.
                return String.Format("    {0}: {1}, 0x{2:X8}, {3:N0} bytes", Type, mName, mInstanceId, Memory);
            }

            return String.Format("    {0}: {1}, 0x{2:X8}", Type, mName, mInstanceId);
        }

        /// <summary>
        /// Gets the name of this <see cref="UnityEngine.Object"/>
        /// at the time this info was created.
        /// </summary>
        public String Name
        {
            get
            {
                return mName;
            }
            internal set
            {
                mName = value;
            }
        }

        /// <summary>
        /// Gets the instance id of this <see cref="UnityEngine.Object"/>.
        /// </summary>
        public Int32 InstanceId
        {
            get
            {
                return mInstanceId;
            }
            internal set
            {
                mInstanceId = value;
            }
        }

        /// <inheritdoc cref="IComparable&lt;ObjectDetails&gt;"/>
        public Int32 CompareTo(ObjectDetails other)
        {
            // Type, then name, then id. The diff treats an object renamed between snapshots as
            // new.
            Int32 vRetVal = String.Compare(Type.FullName, other.Type.FullName, StringComparison.Ordinal);
            if (vRetVal == 0)
            {
                vRetVal = String.Compare(Name, other.Name, StringComparison.Ordinal);
                if (vRetVal == 0)
                {
                    // Compared rather than subtracted, since for example Int32.MinValue - 1 would
                    // wrap around.
                    vRetVal = InstanceId < other.InstanceId ? -1 : (InstanceId > other.InstanceId ? 1 : 0);
                }
            }

            return vRetVal;
        }
        private String mName;
        private Int32 mInstanceId;
    }
}
