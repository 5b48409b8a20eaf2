/*
 * Stand-in for the maker's native wrapper library CVVSWrapperLibManaged, which the backup
 * host loads beside this assembly and which no registry serves. Only the members the wrapper
 * calls are here:
 *  - TalleVik / ITalleVik read and write the wrapper's settings. The store is the registry
 *    through Microsoft.Win32 (under Mono, a per-user file store) below HKCU\Software\AzureSDKWrapper,
 *    or the key that the environment variable AZURESDKWRAPPER_SETTINGS_KEY names; a run or a test
 *    sets values there, and an unset value leaves the caller's default.
 *  - EvDebugWrapperNative appends the log lines to <temp>/<appName>.log (or to the folder the
 *    environment variable AZURESDKWRAPPER_LOG_DIR names).
 *  - CVVSVMInfoCallback answers IsJobCancelled for the job handle that the host gave.
 *  - the flag enums of the host's discovery interface.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;

namespace CVVSWrapperLibManaged
{
    public interface ITalleVik
    {
        string getRegistryValue(string name, string defaultValue);
        void getRegistryValue(string name, ref bool value);
        void getRegistryValue(string name, ref int value);
        void getRegistryValue(string name, ref int value, int minValue, int maxValue);
        string getRegistryValueFromSection(string section, string name);
        string MakeVirtualServerSubSection(string subSection);
        void setRegistryValueInSection(string section, string name, string value);
    }

    public class TalleVik : ITalleVik
    {
        public static readonly string RootKey = Environment.GetEnvironmentVariable("AZURESDKWRAPPER_SETTINGS_KEY") ?? @"Software\AzureSDKWrapper";

        static readonly object RegistryLock = new object();

        static object Read(string section, string name)
        {
            string path = string.IsNullOrEmpty(section) ? RootKey : RootKey + "\\" + section;
            lock (RegistryLock) // Mono's file-backed registry is not safe for threads that open keys at once
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(path))
            {
                return key?.GetValue(name);
            }
        }

        public string getRegistryValue(string name, string defaultValue)
        {
            object value = Read(null, name);
            return value == null ? defaultValue : value.ToString();
        }

        public void getRegistryValue(string name, ref bool value)
        {
            object stored = Read(null, name);
            int number;
            bool flag;
            if (stored == null)
                return;
            if (int.TryParse(stored.ToString(), out number))
                value = number != 0;
            else if (bool.TryParse(stored.ToString(), out flag))
                value = flag;
        }

        public void getRegistryValue(string name, ref int value)
        {
            getRegistryValue(name, ref value, int.MinValue, int.MaxValue);
        }

        public void getRegistryValue(string name, ref int value, int minValue, int maxValue)
        {
            object stored = Read(null, name);
            int number;
            if (stored != null && int.TryParse(stored.ToString(), out number) && number >= minValue && number <= maxValue)
                value = number;
        }

        public string getRegistryValueFromSection(string section, string name)
        {
            return Read(section, name)?.ToString();
        }

        public string MakeVirtualServerSubSection(string subSection)
        {
            return "VirtualServer\\" + subSection;
        }

        public void setRegistryValueInSection(string section, string name, string value)
        {
            lock (RegistryLock)
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RootKey + "\\" + section))
            {
                key.SetValue(name, value);
            }
        }
    }

    public class EvDebugWrapperNative
    {
        static readonly object fileLock = new object();
        readonly string _focus;
        readonly string _appName;
        readonly ulong _jobId;
        readonly string _logFile;

        public EvDebugWrapperNative(string focus, string appName, ulong jobId)
        {
            _focus = focus;
            _appName = appName;
            _jobId = jobId;
            string folder = Environment.GetEnvironmentVariable("AZURESDKWRAPPER_LOG_DIR");
            _logFile = Path.Combine(string.IsNullOrEmpty(folder) ? Path.GetTempPath() : folder, (string.IsNullOrEmpty(appName) ? "AzureSDKWrapper" : appName) + ".log");
        }

        public void Debug(string methodName, string message, params object[] args)
        {
            Write("DEBUG", methodName, message, args);
        }

        public void DebugLvl(string methodName, int level, string message, params object[] args)
        {
            Write("DEBUG" + level, methodName, message, args);
        }

        public void Error(string methodName, string message, params object[] args)
        {
            Write("ERROR", methodName, message, args);
        }

        public string GetFocus() { return _focus; }
        public string GetAppName() { return _appName; }
        public ulong GetJobId() { return _jobId; }

        void Write(string kind, string methodName, string message, object[] args)
        {
            string text;
            try
            {
                text = (args == null || args.Length == 0) ? message : string.Format(message, args);
            }
            catch (FormatException)
            {
                text = message;
            }
            string line = string.Format("{0:o} {1} job {2} {3} {4}: {5}{6}", DateTime.UtcNow, _focus, _jobId, kind, methodName, text, Environment.NewLine);
            lock (fileLock)
            {
                File.AppendAllText(_logFile, line);
            }
        }
    }

    /// <summary>
    /// The host answers IsJobCancelled for its job handle; here the host marks a handle cancelled
    /// with Cancel.
    /// </summary>
    public class CVVSVMInfoCallback
    {
        static readonly HashSet<ulong> cancelled = new HashSet<ulong>();

        public CVVSVMInfoCallback(ulong infoHandle)
        {
            InfoHandle = infoHandle;
        }

        public ulong InfoHandle { get; private set; }

        public static void Cancel(ulong infoHandle)
        {
            lock (cancelled) cancelled.Add(infoHandle);
        }

        public bool IsJobCancelled()
        {
            lock (cancelled) return cancelled.Contains(InfoHandle);
        }
    }

    [Flags]
    public enum EHostBasicPropFlags : ulong
    {
        VMs = 0x1,
        Networks = 0x2,
        StorageAccounts = 0x4
    }

    [Flags]
    public enum EVMBasisInfoFlags : ulong
    {
        DiskList = 0x1,
        NetworkCards = 0x2,
        Size = 0x4
    }

    [Flags]
    public enum InfoLevel : ulong
    {
        InfoLevel_Disks = 0x10,
        InfoLevel_NICs = 0x20,
        InfoLevel_PublicIPs = 0x2
    }

    public enum EPowerStateLib
    {
        EPOWERSTATE_POWERED_OFF = 0,
        EPOWERSTATE_POWERED_ON = 1
    }

    [Flags]
    public enum EInventoryFlag : uint
    {
        EINV_POWERABLE = 0x1
    }

    public static class AzureInterface
    {
        [Flags]
        public enum ECmdDiscBasicProperties : ulong
        {
            ECMD_DB_CPU = 0x8
        }
    }
}
