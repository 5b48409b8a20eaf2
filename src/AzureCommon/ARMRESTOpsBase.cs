/*
 * Abstract base for resource-specific operation classes. It holds the connection, logger,
 * last-error text and cancellation source, and lazily creates one ARMRESTOps to send the actual
 * requests. It passes itself as that child's last-error callback, so an error set in ARMRESTOps
 * flows through SetLastErrorString into this LastErrorString and on to this object's own parent.
 * SignalTimeToQuit forwards the quit signal and any cancel request to the child.
 */
using RALVIBEXWrapperLibManaged;
using System.Reflection;

namespace AzureSDKWrapper.AzureCommon
{
    public abstract class ARMRESTOpsBase : ITimeToQuitCallback, ILastErrorInfoCallback
    {
        /// <summary>
        /// Azure ARM API version string to use in URLs to create / update / delete Azure resources.
        /// This needs to be changed everytime a new URL is needed with a new API version.
        /// </summary>
        public abstract string RESTAPIVersion { get; set; }
        public IAzureConnection AzConnection { get; set; }

        public IAzureLogger AzureLogger
        {
            get
            {
                return _logger ?? AzureLoggerSingleton.Instance;
            }

            set
            {
                _logger = value;
            }
        }

        public ILastErrorInfoCallback ParentLastErrorInfoCallback { get; }

        private string _lastErrorString = "";
        public string LastErrorString
        {
            get
            {
                return _lastErrorString;
            }

            set
            {
                _lastErrorString = value;
                // Chained callbacks let one failure update every level, for example ARMRESTOps,
                // then this object, then its owner.
                if (ParentLastErrorInfoCallback != null)
                {
                    ParentLastErrorInfoCallback.SetLastErrorString(_lastErrorString);
                }
            }
        }

        public int InProgressInitialPollDelaySeconds { get; set; }

        /// <summary>
        /// Read from the static default when the instance is constructed, so changing
        /// DefaultAsyncWaitMaxAttempts later affects only objects created afterwards.
        /// </summary>
        public int AsyncWaitMaxAttempts { get; set; } = DefaultAsyncWaitMaxAttempts;
        public bool TimeToQuit { get; set; } = false;

        public System.Threading.CancellationTokenSource CancellationTokenSource { get; set; }

        public CVVSWrapperLibManaged.ITalleVik TalleVik { get { return TalleVikSingleton.Instance; } }

        private IAzureLogger _logger = null;

        private IAzureARMRESTOps _ARMRESTOps = null;
        internal IAzureARMRESTOps ARMRESTOps
        {
            get
            {
                if (_ARMRESTOps == null)
                {
                    // The child gets this object's connection, logger and AsyncWaitMaxAttempts,
                    // each read once, so later changes to them do not reach it. It receives no
                    // token source and creates its own, so cancelling this object's
                    // CancellationTokenSource does not cancel its requests; SignalTimeToQuit(true)
                    // does.
                    _ARMRESTOps = new ARMRESTOps(AzConnection, AzureLogger, this)
                    {
                        AsyncWaitMaxAttempts = AsyncWaitMaxAttempts
                    };
                }
                return _ARMRESTOps;
            }

            set
            {
                _ARMRESTOps = value;
            }
        }

        public static int DefaultAsyncWaitMaxAttempts = 100;

        public ARMRESTOpsBase(IAzureConnection connection, IAzureLogger logger, ILastErrorInfoCallback lastErrorUpdater, System.Threading.CancellationTokenSource cancellationTokenSource)
        {
            ParentLastErrorInfoCallback = lastErrorUpdater;
            AzConnection = connection;
            AzureLogger = logger;
            if (cancellationTokenSource != null)
            {
                CancellationTokenSource = cancellationTokenSource;
            }
            else
            {
                CancellationTokenSource = new System.Threading.CancellationTokenSource();
            }
        }

        /// <summary>
        /// This constructor sets neither a logger nor a parent callback, so AzureLogger falls back
        /// to the singleton and error text stays at this level.
        /// </summary>
        public ARMRESTOpsBase(IAzureConnection connection, System.Threading.CancellationTokenSource cancellationTokenSource)
        {
            AzConnection = connection;
            if (cancellationTokenSource != null)
            {
                CancellationTokenSource = cancellationTokenSource;
            }
            else
            {
                CancellationTokenSource = new System.Threading.CancellationTokenSource();
            }
        }

        /// <summary>
        /// Connection only: a new cancellation source, the singleton logger, no parent callback.
        /// </summary>
        public ARMRESTOpsBase(IAzureConnection connection) : this(connection, null)
        {
        }

        /// <summary>
        /// Unlike the public constructors, this one stores the given token source as passed, with
        /// no new source created for null, and leaves ParentLastErrorInfoCallback unset.
        /// </summary>
        internal ARMRESTOpsBase(IAzureConnection connection, IAzureLogger logger, IAzureRESTHelper restHelper, System.Threading.CancellationTokenSource cancellationTokenSource)
        {
            AzConnection = connection;
            AzureLogger = logger;
            CancellationTokenSource = cancellationTokenSource;
        }

        /// <summary>
        /// Set the error string in the parent callback
        /// </summary>
        /// <param name="errorString"></param>
        public void SetLastErrorString(string errorString)
        {
            // Entry point for the child's callback. Assigning through the property, rather than
            // the field, forwards the text further up the chain.
            LastErrorString = errorString;
        }

        /// <summary>
        /// Send time to quit signal to child classes
        /// </summary>
        /// <param name="cancelOperations">Whether to cancel async operations which would have been canceled mid-way till cancel is invoked</param>
        public virtual void SignalTimeToQuit(bool cancelOperations)
        {
            string operationName = GetType().Name + "." + MethodBase.GetCurrentMethod().Name;
            AzureLogger.Debug(operationName, "Received time to quit signal");

            TimeToQuit = true;
            // Uses the field, not the property, so no child is created just to receive the signal.
            // A child created afterwards starts with TimeToQuit false.
            if (_ARMRESTOps != null)
            {
                _ARMRESTOps.SignalTimeToQuit(cancelOperations);
            }
        }

    }

}
