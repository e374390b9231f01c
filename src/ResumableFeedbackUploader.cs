using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using QuareFen.Net;

namespace QuareFen.Feedback
{
    /// <summary>
    /// Sends feedback in chunks to a resumable upload session and translates the result into the
    /// outcome of the feedback upload.
    /// </summary>
    public sealed class ResumableFeedbackUploader : IFeedbackUploader
    {
        private readonly HttpClient client;
        private readonly ResumableUploader uploader;

        /// <summary>
        /// Creates an uploader over the given client.
        /// </summary>
        /// <param name="client">An http client whose lifetime the owner manages.</param>
        /// <exception cref="ArgumentNullException"><paramref name="client"/> is null.</exception>
        public ResumableFeedbackUploader(HttpClient client)
            : this(client, ResumableUploadProtocol.DefaultChunkSize)
        {
        }

        /// <summary>
        /// Creates an uploader with an explicit chunk size.
        /// </summary>
        public ResumableFeedbackUploader(HttpClient client, int chunkSize)
        {
            this.client = client ?? throw new ArgumentNullException(nameof(client));
            // One uploader is shared across calls; only slow sending makes a new one per call.
            uploader = new ResumableUploader(client, chunkSize);
        }

        /// <inheritdoc />
        public async Task<FeedbackUploadResult> UploadAsync(
            string sessionUri,
            string filePath,
            bool resuming,
            IProgress<long> bytesSent,
            CancellationToken token)
        {
            // While a test asks for slow sending, each chunk is delayed so that the sending state
            // can be observed.
            var transfer = FeedbackTestHooks.SlowSending ? new SlowUploader(client) : uploader;

            var result = await transfer
                .UploadAsync(sessionUri, filePath, resuming, bytesSent, token)
                .ConfigureAwait(continueOnCapturedContext: false);

            // A completed transfer keeps only its byte count; a failed one keeps its bytes and
            // error too.
            return result.IsCompleted
                ? FeedbackUploadResult.Completed(result.BytesSent)
                : FeedbackUploadResult.Failed(ToFeedback(result.Outcome), result.BytesSent, result.Error);
        }

        private static FeedbackUploadOutcome ToFeedback(ResumableUploadOutcome outcome)
        {
            // Completed has no mapping, since completed results never reach here; any unmapped
            // outcome throws.
            return outcome switch
            {
                ResumableUploadOutcome.SessionExpired => FeedbackUploadOutcome.SessionExpired,
                ResumableUploadOutcome.Transient => FeedbackUploadOutcome.Transient,
                ResumableUploadOutcome.Rejected => FeedbackUploadOutcome.Rejected,
                _ => throw new ArgumentOutOfRangeException(nameof(outcome), outcome, null),
            };
        }

        /// <summary>
        /// An uploader that sends small chunks and waits before each one, so that the feedback
        /// dialog's sending state can be observed.
        /// </summary>
        private sealed class SlowUploader : ResumableUploader
        {
            /// <summary>
            /// Small chunks make even small feedback take several requests, each delayed, so the
            /// sending state lasts.
            /// </summary>
            public SlowUploader(HttpClient client)
                : base(client, FeedbackTestHooks.SlowChunkSize)
            {
            }

            protected override Task BeforeChunkAsync(CancellationToken token)
            {
                // The delay honours the token, so cancelling a slow upload stops it during the
                // wait.
                return Task.Delay(FeedbackTestHooks.SlowChunkDelay, token);
            }
        }
    }
}
