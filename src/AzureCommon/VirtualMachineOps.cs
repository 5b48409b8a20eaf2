/*
 * Exposes virtual machine operations to the automation tool as boolean-returning calls that catch
 * and log their own exceptions and hand results back through out parameters. It covers
 * auto-shutdown schedules, availability set and proximity placement group lookup, tag filtering,
 * polling until the guest agent is ready, paged machine listing, data disk attach and detach,
 * resizing and marketplace image browsing. Each call delegates HTTP work to the REST helper
 * objects built in the constructor. Those helpers get this instance as their error callback, so
 * their error text lands in LastErrorString and is forwarded to any parent callback. One
 * cancellation source is shared with the helpers and also interrupts the agent polling wait.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using AzureSDKWrapper.AzureCommon.Compute.AvailabilitySets;
using AzureSDKWrapper.AzureCommon.Compute.Models;
using AzureSDKWrapper.AzureCommon.Compute.ProximityPlacementGroups;
using AzureSDKWrapper.AzureCommon.Compute.VirtualMachineExtensions;
using AzureSDKWrapper.AzureCommon.Compute.VirtualMachineImages;
using AzureSDKWrapper.AzureCommon.Compute.VirtualMachines;
using AzureSDKWrapper.AzureCommon.DevTestLab.Schedules;

namespace AzureSDKWrapper.AzureCommon
{
    /// <summary>
    /// Acts as an error callback for the REST helpers it creates and forwards that error text
    /// upward, so one error string travels from the lowest REST call to the caller's callback.
    /// </summary>
    public class VirtualMachineOps: ILastErrorInfoCallback
    {
        /// <summary>
        /// Optional logger; when it is null the AzureLogger property falls back to the process-wide
        /// singleton.
        /// </summary>
        private IAzureLogger _logger;
        /// <summary>
        /// Starts empty rather than null, so readers of LastErrorString never get null before the
        /// first error.
        /// </summary>
        private string _lastErrorString = "";

        /// <summary>
        /// Machine-level REST calls (get, list, page, update) that most methods below go through.
        /// </summary>
        public VirtualMachineRESTOps VMRESTOps { get;}
        public VirtualMachineExtensionRESTOps VMExtRESTOps { get; }
        public VirtualMachineImageRESTOps VMImageRESTOps { get; }
        /// <summary>
        /// Private because only the power schedule methods and SignalTimeToQuit use it.
        /// </summary>
        private ScheduleRESTOps ScheduleRESTOps { get; }
        private IAzureLogger AzureLogger
        {
            // The null-coalescing fallback means logging still works if a constructor is given a
            // null logger.
            get { return _logger ?? AzureLoggerSingleton.Instance; }
            set { _logger = value; }
        }
        /// <summary>
        /// Kept so that availability set and proximity group helpers can be created per call with
        /// the same connection.
        /// </summary>
        private IAzureConnection AzConnection { get; }

        /// <summary>
        /// Set by SignalTimeToQuit; nothing in this class reads it back.
        /// </summary>
        public bool TimeToQuit { get; set; }

        /// <summary>
        /// Shared with the REST helpers in two constructors; WaitForVMAgentReady waits on its
        /// token, so cancelling it cuts that sleep short.
        /// </summary>
        private System.Threading.CancellationTokenSource CancellationTokenSource { get; set; }

        /// <summary>
        /// Receives every error string set here, so errors reach the owner without it having to
        /// poll this object.
        /// </summary>
        public ILastErrorInfoCallback ParentLastErrorInfoCallback { get;}
        public string LastErrorString
        {
            get { return _lastErrorString; }
            // Every assignment, including those made by REST helpers through SetLastErrorString,
            // is pushed to the parent callback when one is set.
            set
            {
                _lastErrorString = value;
                ParentLastErrorInfoCallback?.SetLastErrorString(_lastErrorString);
            }
        }

        /// <summary>
        /// Takes the connection, logger, error callback and cancellation source from the compute
        /// object, so all four REST helpers share its cancellation source with it.
        /// </summary>
        public VirtualMachineOps(
            IAzureCompute azCompute)
        {
            VMRESTOps = new VirtualMachineRESTOps(azCompute.AzureConnection, azCompute.AzureLogger, this,
                azCompute.CancellationTokenSource);

            VMExtRESTOps = new VirtualMachineExtensionRESTOps(azCompute.AzureConnection, azCompute.AzureLogger, this,
                azCompute.CancellationTokenSource);

            VMImageRESTOps = new VirtualMachineImageRESTOps(azCompute.AzureConnection, azCompute.AzureLogger, this,
                azCompute.CancellationTokenSource);
            
            ScheduleRESTOps = new ScheduleRESTOps(azCompute.AzureConnection, azCompute.AzureLogger, this,
                azCompute.CancellationTokenSource);
            AzureLogger = azCompute.AzureLogger;
            ParentLastErrorInfoCallback = azCompute.ComputeLastErrorInfoCallback;

            AzConnection = azCompute.AzureConnection;

            CancellationTokenSource = azCompute.CancellationTokenSource;
        }

        /// <summary>
        /// Builds all four REST helpers without a cancellation source and gives this instance its
        /// own new source, so only SignalTimeToQuit or this object can cancel its waits.
        /// </summary>
        public VirtualMachineOps(IAzureConnection connection, IAzureLogger logger,
            ILastErrorInfoCallback lastErrorInfoCallback)
        {
            VMRESTOps = new VirtualMachineRESTOps(connection, logger, this);
            VMExtRESTOps = new VirtualMachineExtensionRESTOps(connection, logger, this);
            VMImageRESTOps = new VirtualMachineImageRESTOps(connection, logger, this);
            ScheduleRESTOps = new ScheduleRESTOps(connection, logger, this);
            AzureLogger = logger;
            ParentLastErrorInfoCallback = lastErrorInfoCallback;
            AzConnection = connection;

            CancellationTokenSource = new System.Threading.CancellationTokenSource();
        }

        /// <summary>
        /// Wires only the VM and schedule REST helpers, each given the supplied ARM operations
        /// object and the caller's cancellation source.
        /// </summary>
        public VirtualMachineOps(IAzureConnection connection, IAzureLogger logger, IAzureARMRESTOps armRESTOps, 
            ILastErrorInfoCallback lastErrorInfoCallback,
            System.Threading.CancellationTokenSource cancellationTokenSource)
        {
            VMRESTOps = new VirtualMachineRESTOps(connection, logger, this, cancellationTokenSource)
            {
                ARMRESTOps = armRESTOps
            };
            ScheduleRESTOps = new ScheduleRESTOps(connection, logger, this, cancellationTokenSource)
            {
                ARMRESTOps = armRESTOps
            };
            AzureLogger = logger;
            ParentLastErrorInfoCallback = lastErrorInfoCallback;
            AzConnection = connection;
            CancellationTokenSource = cancellationTokenSource;
        }

        /// <summary>
        /// Callback entry used by the REST helpers; going through the property makes sure the
        /// parent callback is notified as well.
        /// </summary>
        public void SetLastErrorString(string errorString)
        {
            LastErrorString = errorString;
        }
        /// <summary>
        /// Returns true only when a matching schedule was found. Both a lookup error and an absent
        /// schedule give false with null JSON, so callers tell them apart through LastErrorString
        /// or the log.
        /// </summary>
        public bool GetVirtualMachinePowerSchedule(string resourceGroup, string vmName,
            out string scheduleJSON)
        {
            scheduleJSON = null;

            try
            {
                // The same name pattern is used by CreateVirtualMachinePowerSchedule; the two
                // methods must agree, or a created schedule will not be found.
                string vmScheduleName = $"shutdown-computevm-{vmName}";

                bool retVal = ScheduleRESTOps.ListAllResourceGroupSchedules(resourceGroup, out var scheduleList);
                if (!retVal)
                {
                    AzureLogger.Error("GetVirtualMachinePowerSchedule",
                        "Error getting schedule list for resource group [{0}]", resourceGroup);
                    return false;
                }

                if (scheduleList.Count > 0)
                {
                    // The name match ignores case, so a machine named "Web01" matches a schedule
                    // named "shutdown-computevm-web01".
                    var vmSchedule = scheduleList.Find(schedule =>
                        string.Compare(schedule.Name, vmScheduleName, StringComparison.OrdinalIgnoreCase) == 0);

                    if (vmSchedule != null)
                    {
                        scheduleJSON = AzureUtils.ObjectToJson(vmSchedule);
                    }
                }
            }
            catch (Exception e)
            {
                LastErrorString = e.Message;
                AzureLogger.Error("GetVirtualMachinePowerSchedule", "Exception - [{0}]", e.ToString());
            }

            // Any exception leaves scheduleJSON null, so the result falls to false without a
            // separate flag.
            return !string.IsNullOrEmpty(scheduleJSON);
        }

        /// <summary>
        /// Derives the schedule name and resource group from the machine's resource id and posts
        /// the create body; newSchedule is only set by the REST call.
        /// </summary>
        public bool CreateVirtualMachinePowerSchedule(string vmResourceId, Schedule powerSchedule,
            out Schedule newSchedule)
        {
            newSchedule = null;

            try
            {
                AzureLogger.Debug("CreateVirtualMachinePowerSchedule",
                    "Creating power schedule for VM resource Id [{0}]", vmResourceId);

                // A schedule without properties cannot carry the target id set below, so the call
                // stops before any request is made.
                if (powerSchedule?.Properties == null)
                {
                    AzureLogger.Error("CreateVirtualMachinePowerSchedule",
                        "Invalid powerSchedule.  No properties found");
                    return false;
                }

                // Get Resource Group and VM name from Resource Id
                AzureUtils.GetResourceNameAndGroupFromID(vmResourceId, out var vmResourceGroup, out var vmName);
                // Both parts are needed to build the schedule name and to choose the resource
                // group the schedule is created in.
                if (string.IsNullOrEmpty(vmResourceGroup) || string.IsNullOrEmpty(vmName))
                {
                    AzureLogger.Error("CreateVirtualMachinePowerSchedule",
                        "Invalid VM resource Id [{0}]", vmResourceId);
                    return false;
                }

                var scheduleName = $"shutdown-computevm-{vmName}";
                // This changes the caller's object: after the call, its properties point at this
                // machine.
                powerSchedule.Properties.TargetResourceId = vmResourceId;

                return ScheduleRESTOps.
                    CreateSchedule(vmResourceGroup, scheduleName, powerSchedule.GetCreateBody(), out newSchedule);

            }
            catch (Exception e)
            {
                AzureLogger.Error("CreateVirtualMachinePowerSchedule", "Exception - [{0}]", e.ToString());
            }

            return false;
        }

        /// <summary>
        /// Gives true with null JSON when the machine is in no availability set, and false only
        /// when the set list or the set's JSON could not be fetched or an exception was thrown.
        /// </summary>
        public bool GetVirtualMachineAvailabilitySet(string vmResourceId,
            out string availabilitySetJSON)
        {
            availabilitySetJSON = null;
            bool retVal = false;

            try
            {
                // Created per call with this instance as the error callback, so its failures show
                // up in LastErrorString used in the log below.
                var asOps = new AvailabilitySetOps(AzConnection, AzureLogger, this);
                // Only sets in the machine's own resource group are searched.
                var vmResourceGroupName = AzureUtils.GetResourceGroupFromResourceId(vmResourceId);

                // First get all Availability Sets in the Resource Group
                retVal = asOps.GetAllAvailabilitySets(vmResourceGroupName, 
                    out List<AzureSDKWrapper.AzureCommon.Compute.AvailabilitySets.AvailabilitySet> availabilitySets);
                if (!retVal)
                {
                    AzureLogger.Error("GetVirtualMachineAvailabilitySet",
                        "Could not get availability set for vm ID [{0}].  Error [{1}]",
                        vmResourceId, LastErrorString);

                    return retVal;
                }
                
                // Scans each set's member list for the machine id, case-insensitively, and takes
                // the first set that holds it.
                FindAvailabilitySetForVm(availabilitySets, vmResourceId, out AvailabilitySet availabilitySet);

                // Now check if the Availability Set has our VM Id in the VM list

                if (availabilitySet != null)
                {
                    // If there is an Availability Set, query Azure to get the payload and return it.
                    retVal = asOps.AvailabilitySetRESTOps.GetAvailabilitySetJSON(availabilitySet.ResourceGroup,
                        availabilitySet.Name, out availabilitySetJSON);
                    if (!retVal)
                    {
                        AzureLogger.Error("GetVirtualMachineAvailabilitySet",
                            "Error getting properties for Availability Set ID [{0}] for VM ID [{1}].",
                            availabilitySet.Id, vmResourceId);
                    }
                    else
                    {
                        AzureLogger.Debug("GetVirtualMachineAvailabilitySet",
                            "Found Availability Set ID [{0}] for VM ID [{1}].",
                            availabilitySet.Id, vmResourceId);
                    }
                }
                else
                {
                    AzureLogger.Debug("GetVirtualMachineAvailabilitySet",
                        "No Availability Sets found for VM ID [{0}]", vmResourceId);
                    // Not being in a set is treated as success, with availabilitySetJSON left
                    // null.
                    retVal = true;
                }
            }
            catch (Exception e)
            {
                AzureLogger.Error("GetVirtualMachineAvailabilitySet", "Exception - [{0}]", e.ToString());
            }

            return retVal;
        }

        /// <summary>
        /// Returns null when no set lists the machine. A set whose properties or member list is
        /// null makes the lambda throw, which the caller's catch turns into false.
        /// </summary>
        private static void FindAvailabilitySetForVm(IReadOnlyCollection<AvailabilitySet> availabilitySets,
            string vmResourceId, out AvailabilitySet availabilitySet)
        {
            availabilitySet = availabilitySets.
                Where(oneGroup => oneGroup.Properties.VirtualMachines.Find(innerElement =>
                                      string.Compare(innerElement.Id, vmResourceId, StringComparison.OrdinalIgnoreCase) == 0
                    ) != null).FirstOrDefault();
        }

        /// <summary>
        /// Same scan as FindAvailabilitySetForVm, over proximity placement groups; the first group
        /// listing the machine id, ignoring case, wins and null means none.
        /// </summary>
        private static void FindProximityPlacementGroupForVm(IReadOnlyCollection<ProximityPlacementGroup> groups,
            string vmResourceId, out ProximityPlacementGroup group)
        {
            group = groups.
                Where(oneGroup => oneGroup.Properties.VirtualMachines.Find(innerElement =>
                                      string.Compare(innerElement.Id, vmResourceId, StringComparison.OrdinalIgnoreCase) == 0
                    ) != null).FirstOrDefault();
        }

        /// <summary>
        /// Same flow as GetVirtualMachineAvailabilitySet, except that a not-found response from the
        /// list call also counts as success with null JSON.
        /// </summary>
        public bool GetVmProximityPlacementGroup(string vmResourceId, out string proximityGroupJson)
        {
            proximityGroupJson = null;
            bool retVal = false;

            try
            {
                var ppgOps = new ProximityPlacementGroupRESTOps(AzConnection, AzureLogger, this);
                var vmResourceGroupName = AzureUtils.GetResourceGroupFromResourceId(vmResourceId);

                // First get all Proximity Placement Groups in the Resource Group
                retVal = ppgOps.GetList(vmResourceGroupName, out var proximityGroups, out var errorResponse);
                if (!retVal)
                {
                    // A not-found reply while listing groups is taken to mean no groups exist, so
                    // it returns true; any other error returns false.
                    if (AzureUtils.IsNotFoundErrorResponse(errorResponse))
                    {
                        AzureLogger.Debug("GetVmProximityPlacementGroup", "No Proximity Placement Group found for vm ID [{0}]",
                            vmResourceId);
                        retVal = true;
                    }
                    else
                    {
                        AzureLogger.Error("GetVmProximityPlacementGroup",
                            "Could not get proximity placement group for vm ID [{0}]. Error [{1}]",
                            vmResourceId, LastErrorString);
                    }

                    return retVal;
                }
                
                // A missing group is not an error here: the else branch below returns true with
                // proximityGroupJson null.
                FindProximityPlacementGroupForVm(proximityGroups, vmResourceId, out var proximityGroup);

                // Now check if the Proximity Placement Group has our VM Id in the VM list

                if (proximityGroup != null)
                {
                    // If there is an Proximity Placement Group, query Azure to get the payload and return it.
                    retVal = ppgOps.GetJSON(proximityGroup.ResourceGroup,
                        proximityGroup.Name, out proximityGroupJson);
                    
                    if (!retVal)
                    {
                        AzureLogger.Error("GetVmProximityPlacementGroup",
                            "Error getting properties for Proximity Placement Group ID [{0}] for VM ID [{1}].",
                            proximityGroup.Id, vmResourceId);
                    }
                    else
                    {
                        AzureLogger.Debug("GetVmProximityPlacementGroup",
                            "Found Proximity Placement Group ID [{0}] for VM ID [{1}].",
                            proximityGroup.Id, vmResourceId);
                    }
                }
                else
                {
                    AzureLogger.Debug("GetVmProximityPlacementGroup",
                        "No Proximity Placement Group found for VM ID [{0}]", vmResourceId);
                    retVal = true;
                }

            }
            catch (Exception e)
            {
                AzureLogger.Error("GetVmProximityPlacementGroup", "Exception - [{0}]", e.ToString());
                retVal = false;
            }

            return retVal;

        }

        private bool GetVirtualMachinePublicIPAddress(string resourceGroup, string vmName)
        {
            return false;
        }

        /// <summary>
        /// Returns null when the machine can't be read, has no tags or has an empty tag set.
        /// Otherwise it returns all tags, or only those whose keys appear in includeTags.
        /// </summary>
        public IDictionary<string, string> GetVMTags(string resourceGroup, string vmName, List<string> includeTags)
        {
            try
            {
                bool retVal = VMRESTOps.GetVirtualMachine(resourceGroup, vmName, false, out var vm);
                // The false flag asks the REST helper for the machine without its instance view,
                // which tags do not need.
                if (!retVal || vm?.Tags == null)
                {
                    return null;
                }

                if (vm.Tags.Count == 0)
                {
                    return null;
                }

                // A null filter means no filtering, which is different from an empty list: an
                // empty list matches nothing and yields an empty dictionary, not null.
                if (includeTags == null)
                {
                    return vm.Tags;
                }

                // Keys are compared ignoring case, so a filter of "env" keeps a tag "Env"; the
                // tag's own key casing is kept in the result.
                return vm.Tags
                    .Where(vmTag =>
                        includeTags.Exists(filterKey => vmTag.Key.Equals(filterKey, StringComparison.OrdinalIgnoreCase)))
                    .ToDictionary(dict => dict.Key, dict => dict.Value);
            }
            catch (Exception e)
            {
                LastErrorString = e.Message;
                AzureLogger.Error("GetVMTags", "Exception - [{0}]", e.ToString());
            }

            return null;
        }

        /// <summary>
        /// Polls the machine's instance view until the first agent status code contains "succeeded"
        /// (true) or "failed" (false). It gives up after maxAttempts polls, on cancellation, or on
        /// a read error, all returning false.
        /// </summary>
        public bool WaitForVMAgentReady(string resourceGroup, string vmName, int maxWaitSeconds = 600, int secondsToSleep = 60)
        {
            try
            {
                var attemptNumber = 0;
                // With the defaults, 600 / 60 gives 10 polls. If secondsToSleep is 0 or not
                // smaller than maxWaitSeconds, it falls back to 10 polls. Integer division rounds
                // down, so 90 and 60 give a single poll.
                var maxAttempts = secondsToSleep > 0 && maxWaitSeconds > secondsToSleep ? maxWaitSeconds / secondsToSleep : 10;

                AzureLogger.Debug("WaitForVMAgentReady", "Polling for VM agent status for VM [{0}] in resource group [{1}] for up to [{2}] seconds",
                    vmName, resourceGroup, maxWaitSeconds);

                do
                {
                    // VM might be updating, wait for it to finish.
                    attemptNumber++;

                    // The first poll runs at once; the sleep only comes before the second and
                    // later polls, so the default case waits at most about 9 minutes.
                    if(attemptNumber > 1)
                    { 
                        // if first time, don't wait any time.  Otherwise, wait given number of seconds between attempts
                        AzureLogger.Debug("WaitForVMAgentReady", "VM agent is still in startup state.  Waiting [{0}] seconds to retry after attempt [{1}]",
                            secondsToSleep, attemptNumber);

                        // With no cancellation source or a zero sleep, polls run back to back
                        // without any delay.
                        if (secondsToSleep > 0 && CancellationTokenSource != null)
                        {
                            var tokenSource = CancellationTokenSource.Token;
                            // The wait handle is signalled on cancellation, so WaitOne returns
                            // early instead of sleeping the full interval.
                            tokenSource.WaitHandle.WaitOne(secondsToSleep * 1000);

                            // Leaving the loop this way skips the remaining polls and falls
                            // through to the give-up log and a false result.
                            if (CancellationTokenSource.IsCancellationRequested)
                            {
                                // Requested time to quit,  interrupt wait
                                break;
                            }
                        }
                    }

                    // We want the instance detail with the status codes for the various parts of the instance
                    bool retVal = VMRESTOps.GetVirtualMachine(resourceGroup, vmName, true, out var virtualMachine);
                    // A failed read ends the wait at once rather than retrying, so a transient
                    // REST error returns false.
                    if (!retVal)
                    {
                        AzureLogger.Error("WaitForVMAgentReady", "Error getting VM agent status for VM [{0}] in resource group [{1}].  Error [{2}]",
                            vmName, resourceGroup, LastErrorString);
                        return false;
                    }

                    // Only the first status entry is examined; a missing instance view or empty
                    // status list counts as "not ready yet" and the loop continues.
                    if (virtualMachine.Properties?.InstanceView?.VmAgent?.Statuses?.Count > 0)
                    {
                        var vmAgentStatus = virtualMachine.Properties.InstanceView.VmAgent.Statuses[0];

                        AzureLogger.DebugLow("WaitForVMAgentReady", "Agent status for VM [{0}]: status [{1}], code [{2}], message [{3}]",
                            vmName, vmAgentStatus.DisplayStatus,
                            vmAgentStatus.Code, vmAgentStatus.Message
                        );

                        // Matching is a lowercased substring test, so a code containing
                        // "Succeeded" matches. A null code makes ToLower throw, which ends in the
                        // catch and returns false.
                        if (vmAgentStatus.Code.ToLower().Contains("succeeded"))
                        {
                            AzureLogger.Debug("WaitForVMAgentReady", "VM Agent for VM [{0}] is running,  ending wait",
                                vmName);
                            return true;
                        }
                        else if (vmAgentStatus.Code.ToLower().Contains("failed"))
                        {
                            // Fail the run if VM agent seems locked in failed state
                            AzureLogger.Debug("WaitForVMAgentReady", "VM agent is in failed state for VM [{0}],  ending wait", vmName);
                            // A failed agent is not retried even if polls remain.
                            return false;
                        }
                    }
                    else
                    {
                        AzureLogger.Debug("WaitForVMAgentReady", "No status found for VM Agent for VM [{0}]", vmName);
                    }

                } while (attemptNumber < maxAttempts);

                // Reached only after the last poll or a cancellation, without either terminal
                // state having been seen.
                AzureLogger.Debug("WaitForVMAgentReady", "Abandoning wait for VM agent status for VM [{0} after [{1}] attempts", 
                    vmName, attemptNumber);

            }
            catch (Exception e)
            {
                LastErrorString = e.Message;
                AzureLogger.Error("WaitForVMAgentReady", "Exception - [{0}]", e.ToString());
            }

            return false;
        }

        /// <summary>
        /// Follows nextLink pages until none remain, adding each page to one list. The REST
        /// helper's log treats an empty resourceGroup as meaning every resource group.
        /// </summary>
        public bool GetAllVirtualMachines(string resourceGroup, 
            out List<VirtualMachine> virtualMachines)
        {
            try
            {
                virtualMachines = new List<VirtualMachine>();

                // The first call returns the first page and the link to the next; an empty link
                // means that page was the only one.
                bool retVal = VMRESTOps.GetVirtualMachines(resourceGroup, out var returnedVMs, out var nextLink);
                if (retVal)
                {
                    virtualMachines.AddRange(returnedVMs);
                }

                // The REST helper updates nextLink through ref on each call, so the loop ends when
                // the last page returns no link or a page fails.
                while (retVal && !string.IsNullOrEmpty(nextLink))
                {
                    retVal = VMRESTOps.GetNextVirtualMachines(resourceGroup, ref nextLink, out returnedVMs);
                    if (retVal)
                    {
                        virtualMachines.AddRange(returnedVMs);
                    }
                }

                // On a mid-list failure the out list still holds the pages read before it, but the
                // method returns false.
                if (!retVal)
                {
                    AzureLogger.Error("GetAllVirtualMachines",
                        "Error retrieving full virtual machine list in resource group [{0}]",
                        !string.IsNullOrEmpty(resourceGroup) ? resourceGroup : "All Resource Groups");
                }

                return retVal;
            }
            catch (Exception e)
            {
                LastErrorString = e.Message;
                AzureLogger.Error("GetAllVirtualMachines", "Exception - [{0}]", e.ToString());
                // Only the exception path hands back null; the other failure paths return a
                // possibly partial list.
                virtualMachines = null;
            }

            return false;
        }

        /// <summary>
        /// Same paging pattern as GetAllVirtualMachines, listing by location instead of by resource
        /// group.
        /// </summary>
        public bool GetAllVirtualMachinesByLocation(string location,
            out List<VirtualMachine> virtualMachines)
        {
            try
            {
                virtualMachines = new List<VirtualMachine>();

                bool retVal = VMRESTOps.GetVirtualMachinesByLocation(location, out var returnedVMs, out var nextLink);
                if (retVal)
                {
                    virtualMachines.AddRange(returnedVMs);
                }

                // nextLink is advanced by the REST helper through ref; a failed page stops the
                // loop with retVal false.
                while (retVal && !string.IsNullOrEmpty(nextLink))
                {
                    retVal = VMRESTOps.GetNextVirtualMachinesByLocation(location, ref nextLink, out returnedVMs);
                    if (retVal)
                    {
                        virtualMachines.AddRange(returnedVMs);
                    }
                }

                if (!retVal)
                {
                    AzureLogger.Error("GetAllVirtualMachines",
                        "Error retrieving full virtual machine list in location [{0}]", location);
                }

                return retVal;
            }
            catch (Exception e)
            {
                LastErrorString = e.Message;
                AzureLogger.Error("GetAllVirtualMachines", "Exception - [{0}]", e.ToString());
                virtualMachines = null;
            }

            return false;
        }

        /// <summary>
        /// True means the search ran, whether or not a machine was found; callers check
        /// virtualMachine for null to see whether it exists.
        /// </summary>
        public bool FindVMInResourceGroup(string resourceGroup, string vmName, out VirtualMachine virtualMachine)
        {
            virtualMachine = null;

            try
            {
                // Lists every machine in the group, following all pages, and then matches by name
                // locally.
                var retVal = GetAllVirtualMachines(resourceGroup, out var virtualMachinesInGroup);
                if (!retVal)
                {
                    AzureLogger.Debug("FindVMByName", "Error finding VMs in resource group [{0}]", resourceGroup);
                    return false;
                }

                if (virtualMachinesInGroup == null || virtualMachinesInGroup.Count == 0)
                {
                    AzureLogger.Debug("FindVMByName", "No VMs found in resource group [{0}]", resourceGroup);
                    // An empty group is a successful search with no match.
                    return true;
                }

                // The name match uses ordinal, case-insensitive comparison, so "web01"
                // finds "WEB01"; the first match wins.
                virtualMachine = virtualMachinesInGroup.
                    Where(vmItem => vmItem.Name.Equals(vmName, StringComparison.OrdinalIgnoreCase)).
                    FirstOrDefault();

                if (string.IsNullOrEmpty(virtualMachine?.Name))
                {
                    AzureLogger.Debug("FindVMByName", "VM [{0}] not found in resource group [{1}]", vmName, resourceGroup);
                }
                else
                {
                    AzureLogger.Debug("FindVMByName", "Found VM [{0}] in resource group [{1}]", vmName, resourceGroup);
                }

                // Reached for both found and not found; only list failures or exceptions give
                // false.
                return true;
            }
            catch (Exception e)
            {
                LastErrorString = e.Message;
                AzureLogger.Error("FindVMByName", "Exception - [{0}]", e.ToString());
            }

            return false;
        }

        public void SignalTimeToQuit(bool cancelOperations)
        {
            // Builds a "ClassName.MethodName" label for the log.
            var methodFQN = GetType().Name + "." + MethodBase.GetCurrentMethod().Name;

            AzureLogger.Debug(methodFQN, "Received time to quit signal");
            TimeToQuit = true;
            // Passes cancelOperations on to the VM and schedule helpers; the null-conditional
            // calls allow for helpers that were not built.
            VMRESTOps?.SignalTimeToQuit(cancelOperations);
            ScheduleRESTOps?.SignalTimeToQuit(cancelOperations);
            // Cancelling this object's own source cuts WaitForVMAgentReady's sleep short.
            if (cancelOperations)
            {
                CancellationTokenSource?.Cancel();
            }
        }

        /// <summary>
        /// On success the out list is the machine's own data disk list, so later changes to it are
        /// visible in that machine object, which is what AttachDiskToVM relies on.
        /// </summary>
        public bool GetVMDataDisks(string resourceGroup, string vmName, out List<DataDisk> dataDisks)
        {
            // Preset to an empty list so that failure paths before a successful read hand back an
            // empty list rather than null.
            dataDisks = new List<DataDisk>();
            try
            {
                // The false flag reads the machine model without the instance view; the data disk
                // list comes from the storage profile.
                var result = VMRESTOps.GetVirtualMachine(resourceGroup, vmName, false, out var virtualMachine);

                if (!result)
                {
                    AzureLogger.Debug("GetVMDataDisks", "Could not get virtual machine [{0}] details.", vmName);
                    return false;
                }

                if (virtualMachine?.Properties?.StorageProfile?.DataDisks != null && 
                    virtualMachine.Properties.StorageProfile.DataDisks.Count >= 0)
                {
                    dataDisks = virtualMachine.Properties.StorageProfile.DataDisks;
                    return true;
                }
                
                // A machine whose storage profile has no data disk list gives false, which callers
                // treat the same as a failed read.
                return false;
            }
            catch (Exception e)
            {
                LastErrorString = e.Message;
                AzureLogger.Error("GetVMDataDisks", "Exception - [{0}]", e.ToString());

                return false;
            }
        }

        /// <summary>
        /// Reads the current data disks, refuses when the count already equals maxDataDisks, then
        /// sends an update whose body lists every current disk plus the new one on the first free
        /// LUN.
        /// </summary>
        public bool AttachDiskToVM(string resourceGroup, string vmName, int maxDataDisks, string managedDiskId)
        {
            try
            {
                var result = GetVMDataDisks(resourceGroup, vmName, out var availableDataDisksList);

                if (!result)
                {
                    AzureLogger.Error("AttachDiskToVM", 
                        "Failed to get virtual machine [{0}] disk details for detaching disk [{1}]", vmName, managedDiskId);
                    return false;
                }

                // Equality, not greater-or-equal, is the guard: with 4 disks and a maximum of 4
                // the call stops here with an error recorded in LastErrorString.
                if (result && availableDataDisksList?.Count == maxDataDisks)
                {
                    var errorMessage = $"Could not attach disk [{managedDiskId}] to virtual machine [{vmName}]. " +
                                       $"Number of existing data disks is equal to max allowed data disks for the VM size.";
                    AzureLogger.Error("AttachDiskToVM", errorMessage);
                    LastErrorString = errorMessage;
                    return false;
                }

                // Passing maxDataDisks sizes the LUN search; the new disk is appended to the list
                // read above.
                var requestBody = GetRequestBodyForAttachOps(availableDataDisksList, managedDiskId, maxDataDisks);

                if (string.IsNullOrEmpty(requestBody))
                {
                    AzureLogger.Error("AttachDiskToVM", 
                        "Failed to generate request body for attaching disk [{0}] to virtual machine [{1}]", 
                        managedDiskId, vmName);
                    return false;
                }

                // The updated machine returned by the REST call is discarded; only the success
                // flag is returned.
                return VMRESTOps.UpdateVirtualMachine(resourceGroup, vmName, requestBody, 
                    out _);
            }
            catch (Exception e)
            {
                LastErrorString = e.Message;
                AzureLogger.Error("AttachDiskToVM", "Exception - [{0}]", e.ToString());

                return false;
            }
        }

        /// <summary>
        /// Returns true without a request when the machine has no data disks or the given disk is
        /// not among them; otherwise it sends the full disk list with the target marked for detach.
        /// </summary>
        public bool DetachDiskFromVM(string resourceGroup, string vmName, string managedDiskId)
        {
            try
            {
                var result = GetVMDataDisks(resourceGroup, vmName, out var availableDataDisksList);

                if (!result)
                {
                    AzureLogger.Error("DetachDiskFromVM", 
                        "Failed to get virtual machine [{0}] disk details for detaching disk [{1}]", vmName, managedDiskId);
                    return false;
                }

                // Nothing is attached, so there is nothing to detach; this counts as success.
                if (availableDataDisksList.Count == 0)
                {
                    AzureLogger.Debug("DetachDiskFromVM", "Could not find any data disks attached to virtual machine [{0}], nothing to detach.",
                        vmName);
                    return true;
                }

                if (availableDataDisksList.Count > 0)
                {
                    // Disk ids are compared ignoring case. A data disk with no managed disk makes
                    // ManagedDisk.Id throw, which the catch turns into false.
                    bool diskAttached =
                        (availableDataDisksList.Find(ds => ds.ManagedDisk.Id
                        .Equals(managedDiskId, StringComparison.OrdinalIgnoreCase)) != null);

                    if (diskAttached)
                    {
                        // The body keeps every current disk and marks only the target, as
                        // GetRequestBodyForDetachOps does.
                        var requestBody = GetRequestBodyForDetachOps(availableDataDisksList, managedDiskId);
                        if (string.IsNullOrEmpty(requestBody))
                        {
                            AzureLogger.Error("DetachDiskFromVM",
                                "Failed to generate request body for detaching disk [{0}] for virtual machine [{1}]",
                                managedDiskId, vmName);
                            return false;
                        }

                        return VMRESTOps.UpdateVirtualMachine(resourceGroup, vmName, requestBody, 
                            out _);
                    }

                    // A disk that is not attached counts as already detached, so repeated detach
                    // calls return true.
                    AzureLogger.Debug("DetachDiskFromVM", 
                        "Disk [{0}] is already detached from virtual machine [{1}]", 
                        managedDiskId, vmName);

                    return true;

                }

                return true;
            }
            catch (Exception e)
            {
                LastErrorString = e.Message;
                AzureLogger.Error("DetachDiskFromVM", "Exception - [{0}]", e.ToString());
                return false;
            }
        }

        /// <summary>
        /// Replaces the machine's data disk list with the given list by sending an update that
        /// carries only the storage profile.
        /// </summary>
        public bool UpdateVMDataDisks(string resourceGroup, string vmName, List<DataDisk> dataDisks)
        {
            try
            {
                // No other way of updating disk details for a VM, other than for create operation through Virtual Machines API
                // So in this case we are creating a POST request body with just the Storage profile for the dataDisk
                var vmToUpdate = new VirtualMachine
                {
                    Properties = new Compute.VirtualMachines.Properties
                    {
                        StorageProfile = new StorageProfile
                        {
                            DataDisks = dataDisks
                        }
                    }
                };

                // Unlike the attach and detach bodies, this serialises the whole VirtualMachine
                // object rather than wrapping its Properties by hand.
                return VMRESTOps.UpdateVirtualMachine(resourceGroup, vmName, vmToUpdate.ToJSON(), 
                    out _);

            }
            catch(Exception e)
            {
                LastErrorString = e.Message;
                AzureLogger.Error("UpdateVMDataDisks", "Exception - [{0}]", e.ToString());
                return false;
            }
        }

        /// <summary>
        /// Builds an update body that attaches managedDiskId with ReadWrite caching on the lowest
        /// free LUN, after all disks already in the list. Returns null if no LUN is free or an
        /// exception is thrown.
        /// </summary>
        public string GetRequestBodyForAttachOps(List<DataDisk> dataDisks, string managedDiskId, int maxDataDisks = 0)
        {
            try
            {
                int freeLunId;
                // CreateOption "Attach" marks the entry as an existing managed disk being
                // attached, not a new empty disk.
                var attachedDisk = new DataDisk();

                attachedDisk.CreateOption = "Attach";

                // With existing disks the LUN search depends on maxDataDisks; with the default 0
                // the lookup table is empty, the first disk's LUN is out of range, and the search
                // returns -1.
                if (dataDisks != null && dataDisks.Any())
                {
                    //Get free Lun id to attach disk
                    freeLunId = FindFirstFreeLunIdForVM(dataDisks, maxDataDisks);

                    if (freeLunId == -1)
                    {
                        AzureLogger.Error("GetRequestBodyForAttachOps", "Failed to get free lun id for attaching disk");
                        return null;
                    }
                }
                else
                {
                    // An empty or null list always puts the new disk on LUN 0 and starts a new
                    // list, so a null argument still yields a one-disk body.
                    dataDisks = new List<DataDisk>();
                    freeLunId = 0;
                }

                attachedDisk.Lun = freeLunId;
                attachedDisk.Caching = "ReadWrite";

                attachedDisk.ManagedDisk = new ManagedDiskParameters {Id = managedDiskId};

                attachedDisk.ToBeDetached = false;

                // Appends to the caller's list when one was given, so the caller's list also gains
                // the new disk.
                dataDisks.Add(attachedDisk);

                //Construct a VM to create request body
                var vmToAttachDisk = new VirtualMachine
                {
                    Properties = new Compute.VirtualMachines.Properties
                    {
                        StorageProfile = new StorageProfile
                        {
                            DataDisks = dataDisks
                        }
                    }
                };
                
                // Only the Properties object is serialised, then wrapped below under a
                // "properties" key to form the request body.
                var vmPropertiesJson = vmToAttachDisk.Properties.ToJSON();

                // The verbatim string adds newlines and spaces around the JSON, which JSON parsers
                // ignore; the doubled braces and quotes are escapes for literal characters.
                return $@"{{
                                    ""properties"" : {vmPropertiesJson}
                                    }}";

            }
            catch(Exception e)
            {
                LastErrorString = e.Message;
                AzureLogger.Error("GetRequestBodyForAttachOps", "Exception - [{0}]", e.ToString());
                return null;
            }
        }

        /// <summary>
        /// Builds an update body that repeats every given disk and sets ToBeDetached on the one
        /// matching managedDiskId, so the other disks stay listed.
        /// </summary>
        public string GetRequestBodyForDetachOps(List<DataDisk> dataDisks, 
            string managedDiskId)
        {
            try
            {
                var dataDisksToDetach = new List<DataDisk>();
                // The flag is set on the caller's own DataDisk objects, so the caller's list also
                // shows the target as marked after this call.
                foreach (var dataDisk in dataDisks)
                {
                    if (dataDisk.ManagedDisk.Id.Equals(managedDiskId, StringComparison.OrdinalIgnoreCase))
                    {
                        // The id match ignores case, so ids that differ only in letter case still
                        // select the disk.
                        dataDisk.ToBeDetached = true;
                    }
                    dataDisksToDetach.Add(dataDisk);
                }

                // The new list holds the same objects in the same order as the input.
                dataDisks = dataDisksToDetach;

                // Construct a VM object for creating request body
                var vmToDetachDisk = new VirtualMachine
                {
                    Properties = new Compute.VirtualMachines.Properties
                    {
                        StorageProfile = new StorageProfile
                        {
                            DataDisks = dataDisks
                        }
                    }
                };
                
                // Serialised and wrapped the same way as the attach body.
                var vmPropertiesJson = vmToDetachDisk.Properties.ToJSON();

                return $@"{{
                                     ""properties"" :{vmPropertiesJson}
                                    }}";

            }
            catch (Exception e)
            {
                LastErrorString = e.Message;
                AzureLogger.Error("GetRequestBodyForDetachOps", "Exception - [{0}]", e.ToString());
                return null;
            }
        }

        /// <summary>
        /// Marks each used LUN in a table of maxDataDisks slots and returns the lowest unmarked
        /// index, or -1 when all slots are used or the lookup fails.
        /// </summary>
        private int FindFirstFreeLunIdForVM(List<DataDisk> dataDisks, int maxDataDisks)
        {
            // One slot per allowed disk, indexed by LUN; slots start at 0 (free) and used LUNs are
            // set to 1.
            var arrayOfLunIds = new int[maxDataDisks];
            var firstFreeLunId = -1;

            try
            {
                foreach (var dataDisk in dataDisks)
                {
                    // A disk with no LUN makes Value throw and a LUN of maxDataDisks or higher
                    // overruns the table; both end in the catch, which returns -1.
                    var lun = dataDisk.Lun.Value;
                    arrayOfLunIds[lun] = 1;
                }

                // For disks on LUNs 0, 1 and 3 with a maximum of 4, the table is [1,1,0,1] and the
                // loop returns 2.
                for (int i = 0; i < arrayOfLunIds.Length; i++)
                {
                    if (arrayOfLunIds[i] == 0)
                    {
                        firstFreeLunId = i;
                        break;
                    }   
                }
                return firstFreeLunId;
            }
            catch (Exception e)
            {
                LastErrorString = e.Message;
                AzureLogger.Error("FindFirstFreeLunIdForVM", "Exception - [{0}]", e.ToString());
                // Still -1 at this point unless the exception came after a free slot was found,
                // which the loop above cannot do.
                return firstFreeLunId;
            }
        }

        /// <summary>
        /// Sends an update whose body carries only the hardware profile with the new size, and
        /// returns the REST call's result.
        /// </summary>
        public bool UpdateVMSize(string resourceGroup, string vmName, string newSize)
        {
            try
            {
                // Create virtual machine object with just the new VM size for patch request
                var vmToUpdate = new VirtualMachine
                {
                    Properties = new Compute.VirtualMachines.Properties()
                    {
                        HardwareProfile = new HardwareProfile
                        {
                            VmSize = newSize
                        }
                    }
                };

                // The updated machine returned here is not used; only the flag decides the log
                // line and the result.
                var retVal = VMRESTOps.UpdateVirtualMachine(resourceGroup, vmName, vmToUpdate.ToJSON(),
                    out var updatedVM);
                if (!retVal)
                {
                    AzureLogger.Error("UpdateVMSize", "Error updating VM [{0}] in resource group [{1}] to size [{2}]",
                        vmName, resourceGroup, newSize);
                }
                else
                {
                    AzureLogger.Debug("UpdateVMSize", "Updated VM [{0}] in resource group [{1}] to size [{2}]",
                        vmName, resourceGroup, newSize);
                }

                return retVal;

            }
            catch (Exception e)
            {
                LastErrorString = e.Message;
                AzureLogger.Error("UpdateVMSize", "Exception - [{0}]", e.ToString());
            }

            return false;
        }

        /// <summary>
        /// First step of image browsing: lists publishers in a location; the names found feed
        /// GetVirtualMachineImageOffers.
        /// </summary>
        public bool GetVirtualMachineImagePublishers(string location,
            out List<VirtualMachineImageResource> virtualMachineImages)
        {
            try
            {
                // The out list is filled by the REST helper; on a false result it holds whatever
                // that helper set.
                var retVal = VMImageRESTOps.GetVirtualMachineImagePublishers(location, out virtualMachineImages);

                if (!retVal)
                {
                    AzureLogger.Error("GetVirtualMachineImagePublishers",
                        "Error retrieving virtual machine image publisher list in location [{0}]",
                        location);
                }

                return retVal;
            }
            catch (Exception e)
            {
                LastErrorString = e.Message;
                AzureLogger.Error("GetVirtualMachineImagePublishers", 
                    "Exception - [{0}]", e.ToString());
                // The exception path forces the out list to null, since it may not have been
                // assigned before the throw.
                virtualMachineImages = null;
            }

            return false;
        }

        /// <summary>
        /// Second step: lists the offers of one publisher in a location; each offer then feeds
        /// GetVirtualMachineImageSkus.
        /// </summary>
        public bool GetVirtualMachineImageOffers(string location,
            string publisherName,
            out List<VirtualMachineImageResource> virtualMachineImages)
        {
            try
            {
                var retVal = VMImageRESTOps.GetVirtualMachineImageOffers(location, publisherName, out virtualMachineImages);

                if (!retVal)
                {
                    AzureLogger.Error("GetVirtualMachineImageOffers",
                        "Error retrieving virtual machine image offer list in location [{0}]",
                        location);
                }

                return retVal;
            }
            catch (Exception e)
            {
                LastErrorString = e.Message;
                AzureLogger.Error("GetVirtualMachineImageOffers", "Exception - [{0}]", e.ToString());
                virtualMachineImages = null;
            }

            return false;
        }

        /// <summary>
        /// Third step: lists the SKUs of a publisher's offer; each SKU then feeds
        /// GetVirtualMachineImageVersions.
        /// </summary>
        public bool GetVirtualMachineImageSkus(string location,
            string publisherName,
            string offer,
            out List<VirtualMachineImageResource> virtualMachineImages)
        {
            try
            {
                var retVal = VMImageRESTOps.GetVirtualMachineImageSkus(location, publisherName, offer, out virtualMachineImages);

                if (!retVal)
                {
                    AzureLogger.Error("GetVirtualMachineImageSkus",
                        "Error retrieving virtual machine image sku list in location [{0}]",
                        location);
                }

                return retVal;
            }
            catch (Exception e)
            {
                LastErrorString = e.Message;
                AzureLogger.Error("GetVirtualMachineImageSkus", "Exception - [{0}]", e.ToString());
                virtualMachineImages = null;
            }

            return false;
        }

        /// <summary>
        /// Last step: lists the versions of one publisher, offer and SKU in a location, with the
        /// same error handling as the steps before.
        /// </summary>
        public bool GetVirtualMachineImageVersions(string location,
            string publisherName,
            string offer,
            string sku,
            out List<VirtualMachineImageResource> virtualMachineImages)
        {
            try
            {
                var retVal = VMImageRESTOps.GetVirtualMachineImageVersions(location, publisherName, offer, sku, out virtualMachineImages);

                if (!retVal)
                {
                    AzureLogger.Error("GetVirtualMachineImageVersions",
                        "Error retrieving virtual machine image version list in location [{0}]",
                        location);
                }

                return retVal;
            }
            catch (Exception e)
            {
                LastErrorString = e.Message;
                AzureLogger.Error("GetVirtualMachineImageVersions", "Exception - [{0}]", e.ToString());
                virtualMachineImages = null;
            }

            return false;
        }
    }
}
