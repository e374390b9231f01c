using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using QuareFen.Feedback;

namespace QuareFen.Net
{
    /// <summary>
    /// Sends a file in chunks to a resumable upload session, by the rules of
    /// <see cref="ResumableUploadProtocol"/>.
    /// </summary>
    public class ResumableUploader
    {
        /// <summary>How many times a request is tried again, without progress between, before the upload ends as transient.</summary>
        private const int MaxRetries = 4;

        private readonly HttpClient client;
        private readonly int chunkSize;

        /// <summary>
        /// Creates an uploader over the given client.
        /// </summary>
        /// <param name="client">An http client whose lifetime the owner manages.</param>
        /// <param name="chunkSize">The bytes sent in one request, aligned as the protocol requires.</param>
        /// <exception cref="ArgumentNullException"><paramref name="client"/> is null.</exception>
        public ResumableUploader(HttpClient client, int chunkSize)
        {
            this.client = client ?? throw new ArgumentNullException(nameof(client));
            this.chunkSize = ResumableUploadProtocol.AlignChunkSize(chunkSize);
        }

        /// <summary>
        /// Sends the file over the session.
        /// </summary>
        /// <param name="sessionUri">The address of the upload session.</param>
        /// <param name="filePath">The file to send.</param>
        /// <param name="resuming">True to ask the session first what it already holds.</param>
        /// <param name="bytesSent">Reports the bytes the session holds.</param>
        /// <param name="token">Cancels the upload.</param>
        /// <returns>How the upload ended and how many bytes the session holds.</returns>
        public async Task<ResumableUploadResult> UploadAsync(string sessionUri, string filePath, bool resuming, IProgress<long> bytesSent, CancellationToken token)
        {
            using var file = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, useAsync: true);
            long total = file.Length;
            long offset = 0;
            int retries = 0;
            byte[] buffer = new byte[Math.Min(chunkSize, total)];

            // An empty file has no chunk to send; asking what the session holds finishes it.
            bool asking = resuming || total == 0;

            while (true)
            {
                token.ThrowIfCancellationRequested();

                using var request = new HttpRequestMessage(HttpMethod.Put, sessionUri);
                string range;

                if (asking)
                {
                    request.Content = new ByteArrayContent(Array.Empty<byte>());
                    range = ResumableUploadProtocol.FormatOffsetQueryRange(total);
                }
                else
                {
                    await BeforeChunkAsync(token).ConfigureAwait(false);

                    int length = (int)Math.Min(chunkSize, total - offset);
                    file.Position = offset;
                    await file.ReadExactlyAsync(buffer, 0, length, token).ConfigureAwait(false);
                    request.Content = new ByteArrayContent(buffer, 0, length);
                    range = ResumableUploadProtocol.FormatContentRange(offset, length, total);
                }

                request.Content.Headers.TryAddWithoutValidation("Content-Range", range);

                HttpResponseMessage response = null;
                string error = null;

                try
                {
                    response = await client.SendAsync(request, token).ConfigureAwait(false);
                }
                catch (Exception exception) when (exception is HttpRequestException || (exception is OperationCanceledException && !token.IsCancellationRequested))
                {
                    // A failed connection or a timed-out request is tried again like a busy server.
                    error = exception.Message;
                }

                using (response)
                {
                    HttpStatusCode? status = response?.StatusCode;

                    if (status == HttpStatusCode.OK || status == HttpStatusCode.Created)
                    {
                        bytesSent?.Report(total);
                        return new ResumableUploadResult(ResumableUploadOutcome.Completed, total, null);
                    }

                    if ((int?)status == ResumableUploadProtocol.ResumeIncomplete)
                    {
                        // The session says how much it holds, and the next chunk starts there.
                        offset = ResumableUploadProtocol.ParseCommittedOffset(response.Headers.TryGetValues("Range", out var values) ? values.FirstOrDefault() : null);
                        bytesSent?.Report(offset);
                        asking = false;
                        retries = 0;
                        continue;
                    }

                    if (status != null)
                    {
                        error = "The server answered " + (int)status + " (" + response.ReasonPhrase + ").";

                        if (ResumableUploadProtocol.IsSessionGone(status.Value))
                        {
                            return new ResumableUploadResult(ResumableUploadOutcome.SessionExpired, offset, error);
                        }

                        if (!ResumableUploadProtocol.IsRetryable(status.Value))
                        {
                            return new ResumableUploadResult(ResumableUploadOutcome.Rejected, offset, error);
                        }
                    }

                    if (retries == MaxRetries)
                    {
                        return new ResumableUploadResult(ResumableUploadOutcome.Transient, offset, error);
                    }

                    RetryConditionHeaderValue retryAfter = response?.Headers.RetryAfter;
                    await Task.Delay(ResumableUploadProtocol.GetRetryDelay(retries++, retryAfter?.Delta ?? retryAfter?.Date - DateTimeOffset.UtcNow), token).ConfigureAwait(false);
                }
            }
        }

        /// <summary>
        /// Runs before each chunk is sent; does nothing here.
        /// </summary>
        /// <param name="token">Cancels the upload.</param>
        protected virtual Task BeforeChunkAsync(CancellationToken token)
        {
            return Task.CompletedTask;
        }
    }
}
