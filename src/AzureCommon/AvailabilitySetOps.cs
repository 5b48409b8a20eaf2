/*
 * Wraps the availability set REST operations to page through every availability set in a resource
 * group and to look one up by name. Each constructor builds an AvailabilitySetRESTOps that
 * receives this instance as its error callback. Error text set by the REST layer therefore flows
 * through SetLastErrorString into LastErrorString, and on to the parent callback when one exists.
 * Listing asks the REST layer for a first page, then follows the continuation value until it is
 * empty or a call fails. Lookup by name runs the full listing and filters it in memory.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using AzureSDKWrapper.AzureCommon.Compute.AvailabilitySets;

namespace AzureSDKWrapper.AzureCommon
{
    /// <summary>
    /// Acts as its own ILastErrorInfoCallback so that the REST operations it owns can report errors
    /// back into it.
    /// </summary>
    public class AvailabilitySetOps: ILastErrorInfoCallback
    {
        AzureSDKWrapper.AzureCommon.Compute.AvailabilitySets.AvailabilitySetRESTOps _availabilitySetRESTOps;
        public AvailabilitySetRESTOps AvailabilitySetRESTOps => _availabilitySetRESTOps;

        IAzureLogger _logger;

        /// <summary>
        /// Falls back to the shared AzureLoggerSingleton instance whenever no logger was assigned,
        /// so logging calls here never need a null check.
        /// </summary>
        IAzureLogger AzureLogger
        {
            get { return _logger == null ? AzureLoggerSingleton.Instance : _logger; }
            set { _logger = value; }
        }

        IAzureConnection AzConnection { get; }

        public bool TimeToQuit { get; set; }
        private System.Threading.CancellationTokenSource _cancellationTokenSource;
        private System.Threading.CancellationTokenSource CancellationTokenSource
        {
            get => _cancellationTokenSource;
            set => _cancellationTokenSource = value;
        }
        public ILastErrorInfoCallback ParentLastErrorInfoCallback { get; } = null;

        string _lastErrorString = "";

        /// <summary>
        /// Every assignment is also pushed to ParentLastErrorInfoCallback when one is set, so
        /// callers higher up see the same text. There is no parent only when the constructor was
        /// handed null.
        /// </summary>
        public string LastErrorString {get => _lastErrorString;
            set
            {
                _lastErrorString = value;
                if(ParentLastErrorInfoCallback != null)
                    ParentLastErrorInfoCallback.SetLastErrorString(_lastErrorString);
            }
        }

        /// <summary>
        /// This constructors is used by all external callers.
        /// </summary>
        /// <param name="azCompute"></param>
        public AvailabilitySetOps(IAzureCompute azCompute)
        {
            _availabilitySetRESTOps = new AzureSDKWrapper.AzureCommon.Compute.AvailabilitySets.AvailabilitySetRESTOps(
                                azCompute.AzureConnection,
                                azCompute.AzureLogger,
                                this,
                                azCompute.CancellationTokenSource);
            AzureLogger = azCompute.AzureLogger;
            ParentLastErrorInfoCallback = azCompute.ComputeLastErrorInfoCallback;
            AzConnection = azCompute.AzureConnection;
            CancellationTokenSource = azCompute.CancellationTokenSource;
        }

        /// <summary>
        /// This constructor is used by REST Op tests.
        /// </summary>
        /// <param name="connection"></param>
        /// <param name="logger"></param>
        /// <param name="lastErrorInfoCallback"></param>
        public AvailabilitySetOps(IAzureConnection connection,
                                  IAzureLogger logger,
                                  ILastErrorInfoCallback lastErrorInfoCallback) 
        {
            // The REST operations get no cancellation source here, while this instance creates a
            // new one of its own, so the two do not share a cancellation signal.
            _availabilitySetRESTOps = new AzureSDKWrapper.AzureCommon.Compute.AvailabilitySets.AvailabilitySetRESTOps
                                            (connection, logger, this, null);
            AzureLogger = logger;
            ParentLastErrorInfoCallback = lastErrorInfoCallback;
            AzConnection = connection;
            CancellationTokenSource = new System.Threading.CancellationTokenSource();
        }
        public AvailabilitySetOps(IAzureConnection connection,
                                  IAzureLogger logger,
                                  IAzureARMRESTOps armRESTOps,
                                  ILastErrorInfoCallback lastErrorInfoCallback,
                                  System.Threading.CancellationTokenSource cancellationTokenSource)
        {
            _availabilitySetRESTOps = new AzureSDKWrapper.AzureCommon.Compute.AvailabilitySets.AvailabilitySetRESTOps
                                            (connection, logger, this, cancellationTokenSource);
            // After construction, replaces the ARM REST operations object that the REST layer
            // built for itself with the one passed in.
            AvailabilitySetRESTOps.ARMRESTOps = armRESTOps;
            AzureLogger = logger;
            ParentLastErrorInfoCallback = lastErrorInfoCallback;
            AzConnection = connection;
            CancellationTokenSource = cancellationTokenSource;
        }
        public void SetLastErrorString(string errorString)
        {
            LastErrorString = errorString;
        }

        public bool GetAllAvailabilitySets(string resourceGroup,
                                        out List<AzureSDKWrapper.AzureCommon.Compute.AvailabilitySets.AvailabilitySet> avSets)
        {
            try
            {
                avSets = new List<AzureSDKWrapper.AzureCommon.Compute.AvailabilitySets.AvailabilitySet>();

                bool bRet;
                List<AzureSDKWrapper.AzureCommon.Compute.AvailabilitySets.AvailabilitySet> avSetList;
                string nextAVSetNumberString;

                // The first call returns one page plus a continuation value. Each
                // GetNextAvailabilitySets call consumes that value by ref and replaces it with the
                // next one, so the loop stops when the value comes back empty or a call fails. On
                // failure the out list keeps the pages already gathered and the method returns
                // false.
                bRet = AvailabilitySetRESTOps.GetAvailabilitySets(resourceGroup, out avSetList, out nextAVSetNumberString);
                if (bRet)
                    avSets.AddRange(avSetList);
                while (bRet && !string.IsNullOrEmpty(nextAVSetNumberString))
                {
                    bRet = AvailabilitySetRESTOps.GetNextAvailabilitySets(resourceGroup, ref nextAVSetNumberString, out avSetList);
                    if (bRet)
                        avSets.AddRange(avSetList);
                }

                if (!bRet)
                    AzureLogger.Error("GetAllAvailabilitySets", "Error retrieving full availability set list in resource group [{0}]",
                                    string.IsNullOrEmpty(resourceGroup) ? "All Resource Groups" : resourceGroup);

                return bRet;
            }
            catch(Exception ex)
            {
                // On an exception the out list is set to null, unlike the failure path above,
                // which leaves partial results in place.
                LastErrorString = ex.Message;
                AzureLogger.Error("GetAllAvailabilitySets", "Exception - [{0}]", ex.ToString());
                avSets = null;
            }
            return false;
        }

        public bool FindAvailabilitySetByName(string resourceGroup,
                                              string avSetName, 
                                              out AzureSDKWrapper.AzureCommon.Compute.AvailabilitySets.AvailabilitySet availabilitySet)
        {
            availabilitySet = null;
            try
            {
                List<AzureSDKWrapper.AzureCommon.Compute.AvailabilitySets.AvailabilitySet> avSets = null;

                // A listing failure is the only non-exception case that returns false; finding no
                // sets at all still returns true.
                if(!GetAllAvailabilitySets(resourceGroup, out avSets))
                {
                    AzureLogger.Debug("FindAvailabilitySetByName", "Error finding availabilitySets in resource group [{0}]", resourceGroup);
                    return false;
                }

                if(avSets == null || avSets.Count == 0)
                {
                    AzureLogger.Debug("FindAvailabilitySetByName", "No availabilitySets found in resource group [{0}]", resourceGroup);
                }
                else
                {
                    // Matching ignores case, so a request for "avset1" finds a set named "AvSet1".
                    // Only the first match is kept. A miss leaves the out value null while the
                    // method still returns true, so callers must check it.
                    availabilitySet = avSets.Where(item => item.Name.Equals(avSetName, StringComparison.InvariantCultureIgnoreCase)).FirstOrDefault();

                    if (string.IsNullOrEmpty(availabilitySet?.Name))
                        AzureLogger.Debug("FindAvailabilitySetByName", "Availability Set [{0}] not found in resource group [{1}]", avSetName, resourceGroup);
                    else
                        AzureLogger.Debug("FindAvailabilitySetByName", "Found availability Set [{0}] in resource group [{1}]", avSetName, resourceGroup);
                }
                return true;
            }
            catch(Exception ex)
            {
                LastErrorString = ex.Message;
                AzureLogger.Error("FindAvailabilitySetByName", "Exception - [{0}]", ex.ToString());
            }
            return false;
        }
    }
}
