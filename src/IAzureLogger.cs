/*
 * Defines numbered logging levels and the logging interface the Azure library calls. The host can
 * route these messages to its own logger or drop them with a no-op implementation.
 */
namespace AzureSDKWrapper
{
  public enum AzureLoggerLevel
  {
    /// <summary>
    /// Levels run from -1 up to 5. LOG_NORMAL is 0, so an unset level reads as normal.
    /// </summary>
    LOG_ERROR = -1,
    LOG_NORMAL = 0,
    LOG_DEBUG = 1,
    LOG_LOW = 2,
    LOG_DETAILS = 3,
    LOG_LOW4 = 4,
    LOG_TRACE = 5,
  }
}

namespace AzureSDKWrapper.AzureCommon
{
  ///
  /// <summary>
  /// Logging interface. Back it with your text logger for text based logging. Or
  /// implement your own logger or perform a No-op.
  /// </summary>
  ///
  public interface IAzureLogger
  {
    /// <summary>
    /// Every method takes a format string and params arguments. The lowercase methods omit the
    /// method-name argument that the capitalized ones take first.
    /// </summary>
    void debug(string sMessage, params object[] argList);
    void debugLow(string sMessage, params object[] argList);
    void debugDetailed(string sMessage, params object[] argList);
    void debugLvl(AzureLoggerLevel iDebugLevel, string sMessage, params object[] argList);
    void Debug(string sMethodName, string sMessage, params object[] argList);
    void DebugLow(string sMethodName, string sMessage, params object[] argList);
    void DebugDetailed(string sMethodName, string sMessage, params object[] argList);
    void Debug(AzureLoggerLevel iDebugLevel, string sMethodName, string sMessage, params object[] argList);
    void DebugLvl(AzureLoggerLevel iDebugLevel, string sMethodName, string sMessage, params object[] argList);
    void Trace(string sMethodName, string sMessage, params object[] argList);
    void error(string sMessage, params object[] argList);
    void Error(string sMethodName, string sMessage, params object[] argList);
  }
}
