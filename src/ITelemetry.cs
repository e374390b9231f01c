using System;
using System.Collections.Generic;

namespace QuareFen.Telemetry
{
    /// <summary>
    /// The host's telemetry service, which events and exceptions are reported to.
    /// </summary>
    public interface ITelemetry
    {
        /// <summary>Reports an event.</summary>
        /// <param name="name">What happened.</param>
        /// <param name="properties">The values that describe it, or null.</param>
        /// <param name="tags">The labels it is filed under, or null.</param>
        /// <param name="severity">How serious it is.</param>
        /// <param name="sendImmediately">True to send it at once rather than with the next batch.</param>
        void SendEvent(string name, IDictionary<string, object> properties, IDictionary<string, string> tags, SeverityLevel severity, bool sendImmediately);

        /// <summary>Reports an exception.</summary>
        /// <param name="name">What was being done.</param>
        /// <param name="exception">The exception.</param>
        /// <param name="properties">The values that describe it, or null.</param>
        /// <param name="tags">The labels it is filed under, or null.</param>
        /// <param name="sendImmediately">True to send it at once rather than with the next batch.</param>
        void SendException(string name, Exception exception, IDictionary<string, object> properties, IDictionary<string, string> tags, bool sendImmediately);
    }
}
