using System;

namespace QuareFen.Feedback
{
    /// <summary>
    /// Switches that let a test reach the states they describe: an upload slow enough to be
    /// observed while under way, and sending that fails.
    /// </summary>
    /// <remarks>
    /// Both default to off.
    /// </remarks>
    public static class FeedbackTestHooks
    {
        /// <summary>How long each chunk is withheld while <see cref="SlowSending"/> is on.</summary>
        public static readonly TimeSpan SlowChunkDelay = TimeSpan.FromSeconds(2);

        /// <summary>The chunk size used while sending slowly, so that the upload makes several
        /// requests instead of one as small feedback would.</summary>
        public const int SlowChunkSize = 256 * 1024;

        /// <summary>
        /// When on, every chunk of an upload is withheld by <see cref="SlowChunkDelay"/>, so that
        /// the feedback can be seen in its state of being sent.
        /// </summary>
        public static bool SlowSending { get; set; }

        /// <summary>
        /// When on, sending fails, so that the dialog can be reached in its failed state.
        /// </summary>
        public static bool FailSending { get; set; }
    }
}
