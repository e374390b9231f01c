using System;

namespace QuareFen.Core.Contracts.Interfaces
{
    /// <summary>
    /// The host's log, which the feedback flow writes what it did and what went wrong to.
    /// </summary>
    public interface ILogger
    {
        /// <summary>Logs what was done.</summary>
        void LogInfo(string message);

        /// <summary>Logs something that went wrong but did not stop the work.</summary>
        void LogWarn(string message);

        /// <summary>Logs something that went wrong, with the exception it raised.</summary>
        void LogWarn(string message, Exception exception);
    }
}
