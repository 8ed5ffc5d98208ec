namespace BelmeZa
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Text;
    using AllalorTools;
    using log4net.Util;
    using UnityEngine;

    /// <summary>
    /// A class for keeping an instance of an RData snapshot.
    /// </summary>
    /// <remarks>
    /// This object cannot be initialized in a plain constructor, as it uses
    /// frame-locked functions that must be called on the main thread.
    /// The constructor of RDataSnapshot only saves the requested parameters,
    /// it does not initialize yet. <see cref="Initialize"/> takes the actual
    /// snapshot; the property getters call it when needed.
    /// </remarks>
    public sealed class RDataSnapshot
    {
        #region Properties

        public Boolean Initialized
        {
            get
            {
                return mInitialized;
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
        /// Gets the total of references all RDatas have. 
        /// </summary>
        public Int32 RefCountTotal
        {
            // Summed over every RData, whatever flags were requested.
            get
            {
                Initialize();
                return mRefCountTotal;
            }
            internal set
            {
                mRefCountTotal = value;
            }
        }

        /// <summary>
        /// Gets the total amount of memory that is used by the RDataDictionary's
        /// dictionaries.
        /// </summary>
        public Nullable<Int32> TotalRDataMemory
        {
            get
            {
                Initialize();
                // After a successful pass this is 0, not null, when ShowTotalMemoryUsage is
                // absent, because Initialize always resets it to 0 first.
                return mTotalRDataMemory;
            }
            internal set
            {
                mTotalRDataMemory = value;
            }
        }

        /// <summary>
        /// Gets the details of RDatas.
        /// </summary>
        public ReadOnlyCollection<RDataDetails> RDataDetails
        {
            get
            {
                Initialize();
                return mRoRDataDetailsList;
            }
        }

        /// <summary>
        /// Gets or sets the underlying RData detail values.
        /// <seealso cref="RDataSnapshot.RDataDetails"/>
        /// </summary>
        /// <value>The RData details.</value>
        internal IList<RDataDetails> _RDataDetails
        {
            get
            {
                return mRwRDataDetailsList;
            }
            set
            {
                mRwRDataDetailsList = value;
                // The read-only view wraps the same list, so items added to the backing list show
                // through RDataDetails.
                mRoRDataDetailsList = value == null ? null : new ReadOnlyCollection<RDataDetails>(value);
            }
        }
        #endregion

        #region Constructors

        /// <summary>
        /// Private parameterless constructor.
        /// </summary>
        private RDataSnapshot()
        {
        }

        /// <summary>
        /// Default constructor that should be used by user code.
        /// </summary>
        /// <param name="aFlags">
        /// A <see cref="SnapshotFlags"/> that determines what the object
        /// should include in its snapshot.
        /// </param>
        internal RDataSnapshot(SnapshotFlags aFlags)
        {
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
            // After a failed pass the flag stays false, so every later getter call walks the whole
            // RData table again and logs the error again.
            if (mInitialized)
                return;

            try
            {
                // First, gather info about all RDatas
                AllalorTools.ReadOnlyDictionary<RData, RDataDictionary.InstanceCount> vRDatas = RDataDictionary.ReadOnlyRDataInstances;
                // Capacity is 0 without ShowInstances because no details are added then. The list
                // is still created, so after a successful pass RDataDetails and ToString never see
                // null.
                _RDataDetails = new List<RDataDetails>(mFlags.HasAllFlags(SnapshotFlags.ShowInstances)
                                                           ? vRDatas.Count
                                                           : 0);
                // Both totals are reset on every attempt so a retry after a failure does not add
                // onto sums left by the failed pass. Starting at 0 also keeps the nullable sum
                // from becoming null.
                mTotalRDataMemory = 0;
                mRefCountTotal = 0;

                foreach (KeyValuePair<RData, RDataDictionary.InstanceCount> vKvp in vRDatas)
                {
                    RData vRData = vKvp.Key;
                    RDataDictionary.InstanceCount vInstance = vKvp.Value;

                    Int32 vCount = vInstance.Count;
                    // Memory is measured when either memory flag is set. With ShowInstances and
                    // ShowTotalMemoryUsage but not ShowInstancesMemory, the details still carry a
                    // byte count. An entry without an Instance counts as 0 bytes.
                    Int32? vMemory = mFlags.HasOneFlag(SnapshotFlags.ShowTotalMemoryUsage |
                                                       SnapshotFlags.ShowInstancesMemory)
                                         ? (vInstance.Instance != null
                                                ? Profiler.GetRuntimeMemorySize(vInstance.Instance)
                                                : 0)
                                         : null;

                    mRefCountTotal += vCount;

                    if (mFlags.HasAllFlags(SnapshotFlags.ShowInstances))
                    {
                        _RDataDetails.Add(new RDataDetails
                            {
                                GUID = vRData.GUID,
                                Name = vRData.name,
                                Path = vRData.path,
                                Type = vRData.type,
                                Count = vCount,
                                Loaded = vInstance.Loaded,
                                Memory = vMemory
                            }
                            );
                    }

                    // vMemory is never null here, since ShowTotalMemoryUsage is one of the flags
                    // that trigger measuring. Entries of 100, 0 and 250 bytes sum to 350.
                    if (mFlags.HasAllFlags(SnapshotFlags.ShowTotalMemoryUsage))
                    {
                        // We might not have an exact value, which
                        // in this case, yields us an ignorable memory
                        // usage for RDatas.
                        mTotalRDataMemory = mTotalRDataMemory + vMemory;
                    }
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
        /// Returns a <see cref="System.String"/> that represents the current <see cref="RDataSnapshot"/>.
        /// </summary>
        public override String ToString()
        {
            Initialize();

            var vSb = new StringBuilder();
            vSb.AppendFormat("RDATA SNAPSHOT ({0:G})", mFlags).AppendLine();
            vSb.AppendFormat("  Total References on RDatas: {0:N0}", mRefCountTotal).AppendLine();

            if (mFlags.HasAllFlags(SnapshotFlags.ShowTotalMemoryUsage))
            {
                // ?? 0 prints 0 rather than an empty field if the total is null.
                vSb.AppendFormat("  Total RData Memory: {0:N0} bytes", mTotalRDataMemory ?? 0).AppendLine();
            }

            vSb.AppendLine();

            // This reads the backing list directly. The Initialize call above is what fills it.
            foreach (RDataDetails vDetails in mRwRDataDetailsList)
            {
                vSb.AppendLine(vDetails.ToString());
            }

            return vSb.ToString();
        }

        #endregion

        #region Fields

        /// <summary>
        /// Boolean value is true if this snapshot has been
        /// fully initialized. False if not.
        /// </summary>
        private Boolean mInitialized;

        private SnapshotFlags mFlags;
        private Int32 mRefCountTotal;
        private Nullable<Int32> mTotalRDataMemory;
        private IList<RDataDetails> mRwRDataDetailsList;
        private ReadOnlyCollection<RDataDetails> mRoRDataDetailsList;

        // Using an own type declaration so the logger name
        // doesn't contain the name of the compiler generated
        // class.
        private static readonly Type mDeclaringType = typeof(RDataSnapshot);
        #endregion
    }

    /// <summary>
    /// A class that represents information about a class
    /// in memory.
    /// </summary>
    /// <remarks>
    /// Does <b>not</b> represent any other things about the type, such as
    /// its superclass or interfaces it implements.
    /// </remarks>
    public class RDataDetails : Details
    {
        /// <summary>
        /// Default, parameterless constructor. Frame-locked methods used
        /// in <see cref="MemorySnapshot.Initialize"/> must not be called unless
        /// the script is run on the Main Thread.
        /// </summary>
        public RDataDetails()
        {
        }

        /// <summary>
        /// Returns a <see cref="System.String"/> that represents the current <see cref="RDataDetails"/>.
        /// </summary>
        public override String ToString()
        {
            // Memory is null when neither memory flag was set, and that form leaves out the byte
            // count. Entries that are not yet loaded get a (loading...) suffix.
            return Memory == null
                       ? String.Format("    {0}: {1} [{2}], r:{3:N0}, {4}", Type, mName, mPath, mCount, mLoaded
                                                                                                       ? String.Empty
                                                                                                       : "(loading...)")
                       : String.Format("    {0}: {1} [{2}], r:{3:N0}, {4:N0} bytes {5}", Type, mName, mPath, mCount, Memory ?? 0, mLoaded
                                                                                                                        ? String.Empty
                                                                                                                        : "(loading...)");
        }

        /// <summary>
        /// Gets the GUID of the RData.
        /// </summary>
        public String GUID
        {
            get
            {
                return mGUID;
            }
            internal set
            {
                mGUID = value;
            }
        }

        /// <summary>
        /// Gets the name of the RData this instance represents.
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
        /// Gets the pathname from the root.
        /// </summary>
        public String Path
        {
            get
            {
                return mPath;
            }
            internal set
            {
                mPath = value;
            }
        }

        /// <summary>
        /// Gets the count, how many references there are in active use to the
        /// specific RData.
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
        /// Gets the flag determining whether the RData was loaded yet.
        /// </summary>
        public Boolean Loaded
        {
            get
            {
                return mLoaded;
            }
            internal set
            {
                mLoaded = value;
            }
        }
        private String mGUID;
        private String mName;
        private String mPath;
        private Int32 mCount;
        private Boolean mLoaded;
    }
}
