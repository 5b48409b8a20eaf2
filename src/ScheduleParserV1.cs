/*
 * Reads power schedules from a JSON document whose top level holds a schedules array, turning each
 * element into an SVirtualMachinePowerSchedule. IsSupportedVersion checks a string before
 * construction, and the constructor parses the document and keeps it.
 * GetPowerScheduleConfiguration then reads each field of each schedule through path strings built
 * from the constants and the schedule index. Missing fields come back as null, so partly filled
 * schedules are still returned.
 */
using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using AzureSDKWrapper.AzureCommon;

namespace AzureSDKWrapper {
   internal class ScheduleParserV1: IScheduleConfigParser {
        /// <summary>
        /// Path templates where {0} is the schedule index; for example, index 1 with the daily
        /// recurrence template gives schedules[1].dailyRecurrence.time.
        /// </summary>
        private const string ARM_VM_SCHEDULE_STATUS = "schedules[{0}].status";
        private const string ARM_VM_SCHEDULE_TASK_TYPE = "schedules[{0}].taskType";
        private const string ARM_VM_SCHEDULE_DAILY_RECURRENCE_TIME = "schedules[{0}].dailyRecurrence.time";
        private const string ARM_VM_SCHEDULE_TIME_ZONE_ID = "schedules[{0}].timeZoneId";
        private const string ARM_VM_SCHEDULE_NOTIF_STATUS = "schedules[{0}].notificationSettings.status";
        private const string ARM_VM_SCHEDULE_NOTIF_TIME = "schedules[{0}].notificationSettings.timeInMinutes";
        private const string ARM_VM_SCHEDULE_NOTIF_WEBHOOKURL = "schedules[{0}].notificationSettings.webhookUrl";
        private const string ARM_VM_SCHEDULE_TARGET_RES_ID = "schedules[{0}].targetResourceId";

        internal JObject m_configObject;

        /// <summary>
        /// True only when the text parses and has a top-level schedules key; invalid JSON yields
        /// false instead of an exception.
        /// </summary>
        internal static bool IsSupportedVersion(string vmConfigJSON) {
            try {
                var jo = JObject.Parse(vmConfigJSON);
                if (jo["schedules"] != null) {
                    return true;
                }
            } catch (Exception) {
            }

            return false;
        }

        private AzureLoggerSingleton AzureLogger { get; } = AzureLoggerSingleton.Instance;
        /// <summary>
        /// Parse errors propagate to the caller; a document without schedules is accepted and only
        /// logged, and later yields an empty list.
        /// </summary>
        internal ScheduleParserV1(string vmConfigJSON) {
            m_configObject = JObject.Parse(vmConfigJSON);
            if (m_configObject["schedules"] != null) {
                AzureLogger.debug("Using VM Config Schedule Parser V1");
            } else {
                AzureLogger.debug("Unable to parse config file for VM Config Schedule Parser V1.");
            }
        }

        /// <summary>
        /// Returns null when the path matches nothing, and an empty string when the matched token
        /// cannot be converted to a string, such as an object or array; that conversion error is
        /// logged.
        /// </summary>
        private string GetProperty(string path) {
            string strProperty = "";
            try {
                strProperty = (string) m_configObject.SelectToken(path);
            } catch (Exception e) {
                AzureLogger.error("Exception- {0}", e.ToString());
            }
            return strProperty;
        }

        public System.Collections.Generic.List<SVirtualMachinePowerSchedule> GetPowerScheduleConfiguration() {
            System.Collections.Generic.List<SVirtualMachinePowerSchedule> schedules = new System.Collections.Generic.List<SVirtualMachinePowerSchedule>();
            try {
                if (m_configObject["schedules"] != null) {
                    // Counts the children of schedules; each index from 0 to count minus one is
                    // then read separately through its own path.
                    int scheduleCount = m_configObject["schedules"].Children().Count();
                    string path = "";
                    for (int i = 0; i < scheduleCount; i++) {
                        SVirtualMachinePowerSchedule schedule = new SVirtualMachinePowerSchedule();
                        path = String.Format(ARM_VM_SCHEDULE_STATUS, i);
                        schedule.status = GetProperty(path);
                        path = String.Format(ARM_VM_SCHEDULE_TASK_TYPE, i);
                        schedule.taskType = GetProperty(path);
                        path = String.Format(ARM_VM_SCHEDULE_DAILY_RECURRENCE_TIME, i);
                        schedule.dailyRecurrence = new SVirtualMachinePowerScheduleDailyRecurrenceSettings(GetProperty(path));
                        path = String.Format(ARM_VM_SCHEDULE_TIME_ZONE_ID, i);
                        schedule.timeZoneId = GetProperty(path);

                        // The three notification values are passed as raw strings, including
                        // timeInMinutes.
                        schedule.notificationSettings =
                            new SVirtualMachinePowerScheduleNotificationSettings(
                                GetProperty(String.Format(ARM_VM_SCHEDULE_NOTIF_STATUS, i)),
                                GetProperty(String.Format(ARM_VM_SCHEDULE_NOTIF_TIME, i)),
                                GetProperty(String.Format(ARM_VM_SCHEDULE_NOTIF_WEBHOOKURL, i)));

                        path = String.Format(ARM_VM_SCHEDULE_TARGET_RES_ID, i);
                        schedule.targetResourceId = GetProperty(path);
                        schedules.Add(schedule);
                    }
                }
                return schedules;
            } catch (Exception e) {
                AzureLogger.error("Exception - [{0}].", e.ToString());
                return schedules;
            }
        }
    }
}
