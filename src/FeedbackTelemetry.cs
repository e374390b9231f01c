/*
 * Turns the feedback flow's failures and deliveries into events and exceptions on the host's
 * telemetry service. Each method builds its own property dictionary, replacing null strings with
 * "(none)". It then passes a tag set from Tags naming the feature and the stage: recording,
 * packaging, upload or submission. Every call passes false as its final argument.
 */
using System.Collections.Generic;
using QuareFen.Telemetry;

namespace QuareFen.Feedback
{
    /// <summary>
    /// Reports the failures and deliveries of the feedback flow to the host's telemetry service.
    /// </summary>
    /// <remarks>
    /// Every event carries the feature name and the stage at which it was raised.
    /// </remarks>
    public class FeedbackTelemetry : IFeedbackTelemetry
    {
        /// <summary>The feature under which every feedback event is reported.</summary>
        private const string Feature = "record-feedback";

        /// <summary>
        /// The host service that every method forwards to; it is set once in the constructor and is
        /// never null afterwards.
        /// </summary>
        private readonly ITelemetry telemetry;

        /// <summary>Creates the reporter over the host's telemetry service.</summary>
        /// <param name="telemetry">The host's telemetry service.</param>
        /// <exception cref="System.ArgumentNullException"><paramref name="telemetry"/> is null.</exception>
        public FeedbackTelemetry(ITelemetry telemetry)
        {
            this.telemetry = telemetry ?? throw new System.ArgumentNullException(nameof(telemetry));
        }

        /// <inheritdoc />
        public void RecordingFailed(string error)
        {
            telemetry.SendEvent(
                "Feedback recording failed",
                new Dictionary<string, object>
                {
                    ["error"] = error ?? "(none)",
                },
                Tags("recording"),
                SeverityLevel.Error,
                false);
        }

        /// <inheritdoc />
        public void PackagingFailed(System.Exception exception, bool includedDocument)
        {
            telemetry.SendException(
                "Feedback packaging failed",
                exception,
                new Dictionary<string, object>
                {
                    ["includedDocument"] = includedDocument,
                },
                Tags("packaging"),
                false);
        }

        /// <inheritdoc />
        public void UploadFailed(FeedbackUploadOutcome outcome, string objectName, string error, int attempts)
        {
            // Only a Transient outcome is lowered to a warning, since it may pass on another try;
            // SessionExpired, Rejected and any other outcome are reported as errors.
            var severity = outcome == FeedbackUploadOutcome.Transient
                ? SeverityLevel.Warning
                : SeverityLevel.Error;

            var tags = Tags("upload");
            // Tags returns a new dictionary on each call, so adding the outcome here changes only
            // this event's tags; a rejected upload carries feature, stage "upload" and outcome
            // "Rejected".
            tags["outcome"] = outcome.ToString();

            telemetry.SendEvent(
                "Feedback upload did not complete",
                new Dictionary<string, object>
                {
                    ["objectName"] = objectName ?? "(none)",
                    ["error"] = error ?? "(none)",
                    ["attempts"] = attempts,
                },
                tags,
                severity,
                false);
        }

        /// <inheritdoc />
        public void SubmissionFailed(System.Exception exception)
        {
            // No properties are attached here, so null is passed in their place; the exception
            // itself carries the detail.
            telemetry.SendException("Feedback submission failed", exception, null, Tags("submission"), false);
        }

        /// <inheritdoc />
        public void Submitted(string objectName, long bytes, bool includedDocument)
        {
            // The size and the document flag are stored as their own values rather than as text,
            // unlike the tags, which are all strings.
            telemetry.SendEvent(
                "Feedback submitted",
                new Dictionary<string, object>
                {
                    ["objectName"] = objectName ?? "(none)",
                    ["bytes"] = bytes,
                    ["includedDocument"] = includedDocument,
                },
                Tags("submission"),
                SeverityLevel.Info,
                false);
        }

        /// <summary>
        /// Creates a fresh dictionary for each event, so a caller may add keys without affecting
        /// the tags of any other event.
        /// </summary>
        private static Dictionary<string, string> Tags(string stage)
        {
            return new Dictionary<string, string>
            {
                ["feature"] = Feature,
                ["stage"] = stage,
            };
        }
    }
}
