/*
 * Drives ResumableUploader against an in-memory HttpMessageHandler that plays a resumable upload
 * session. Each test writes random bytes to a temp file and may seed the bytes the session already
 * holds or queue canned responses. It then uploads through Upload, using the protocol's alignment
 * as the chunk size. The checks cover the Content-Range of every request, the bytes the session
 * ends up holding, the result and the progress reports.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using QuareFen.Net;
using Xunit;

namespace QuareFen.Feedback.Tests
{
    public class ResumableUploaderTests
    {
        /// <summary>
        /// Using the alignment itself as the chunk size keeps every file within a small multiple of
        /// it, so the expected ranges can be written out by hand.
        /// </summary>
        private const int Chunk = ResumableUploadProtocol.ChunkAlignment;

        [Fact]
        public async Task SendsTheFileInChunksFromTheOffsetsTheSessionReports()
        {
            // 2 * Chunk + 100 bytes gives two full chunks and a 100-byte tail. The third range
            // therefore ends at byte 2 * Chunk + 99, and progress is reported once per chunk: at
            // Chunk, at 2 * Chunk and at the full length.
            var (path, bytes) = File(2 * Chunk + 100);
            var server = new Session();
            var reported = new List<long>();

            var result = await Upload(server, path, resuming: false, new SyncProgress(reported.Add));

            Assert.Equal(new[] { $"bytes 0-{Chunk - 1}/{bytes.Length}", $"bytes {Chunk}-{2 * Chunk - 1}/{bytes.Length}", $"bytes {2 * Chunk}-{bytes.Length - 1}/{bytes.Length}" }, server.Ranges);
            Assert.Equal(bytes, server.Held.ToArray());
            Assert.True(result.IsCompleted);
            Assert.Equal(bytes.Length, result.BytesSent);
            Assert.Equal(new long[] { Chunk, 2 * Chunk, bytes.Length }, reported);
        }

        [Fact]
        public async Task ResumingAsksTheSessionFirstAndGoesOnFromWhatItHolds()
        {
            var (path, bytes) = File(2 * Chunk);
            var server = new Session();
            // Seeding the first chunk makes the status query answer with a Range of
            // bytes=0-(Chunk-1), so the uploader is expected to go on from offset Chunk and send
            // only the second half.
            server.Held.AddRange(bytes.Take(Chunk));

            var result = await Upload(server, path, resuming: true);

            Assert.Equal(new[] { $"bytes */{bytes.Length}", $"bytes {Chunk}-{2 * Chunk - 1}/{bytes.Length}" }, server.Ranges);
            Assert.Equal(bytes, server.Held.ToArray());
            Assert.True(result.IsCompleted);
        }

        [Fact]
        public async Task AnEmptyFileIsFinishedByOneQuery()
        {
            var (path, _) = File(0);
            var server = new Session();

            var result = await Upload(server, path, resuming: false);

            Assert.Equal(new[] { "bytes */0" }, server.Ranges);
            Assert.True(result.IsCompleted);
        }

        [Theory]
        [InlineData(HttpStatusCode.NotFound, ResumableUploadOutcome.SessionExpired)]
        [InlineData(HttpStatusCode.Forbidden, ResumableUploadOutcome.Rejected)]
        public async Task AStatusThatIsNotRetriedEndsTheUpload(HttpStatusCode status, ResumableUploadOutcome outcome)
        {
            var (path, _) = File(Chunk + 1);
            var server = new Session();
            // The queued answer is returned for the first request before anything is stored, so
            // exactly one range is seen. NotFound is expected to end as SessionExpired and
            // Forbidden as Rejected, with the numeric status in the error text.
            server.Answers.Enqueue(new HttpResponseMessage(status));

            var result = await Upload(server, path, resuming: false);

            Assert.Single(server.Ranges);
            Assert.Equal(outcome, result.Outcome);
            Assert.Contains(((int)status).ToString(), result.Error);
        }

        [Fact]
        public async Task ABusyServerIsTriedAgainAfterItsRetryAfter()
        {
            var (path, bytes) = File(100);
            var server = new Session();
            var busy = new HttpResponseMessage(HttpStatusCode.ServiceUnavailable);
            // A one-second Retry-After makes the uploader wait before resending. The second
            // request repeats the first range because the 503 stored nothing.
            busy.Headers.RetryAfter = new System.Net.Http.Headers.RetryConditionHeaderValue(TimeSpan.FromSeconds(1));
            server.Answers.Enqueue(busy);

            var result = await Upload(server, path, resuming: false);

            Assert.Equal(2, server.Ranges.Count);
            Assert.Equal(server.Ranges[0], server.Ranges[1]);
            Assert.True(result.IsCompleted);
            Assert.Equal(bytes, server.Held.ToArray());
        }

        private static Task<ResumableUploadResult> Upload(Session server, string path, bool resuming, IProgress<long> progress = null)
        {
            // A new uploader is built for each call and backed by the handler, so no state carries
            // between tests and the session URL is never contacted over the network.
            return new ResumableUploader(new HttpClient(server), Chunk).UploadAsync("http://storage.test/session", path, resuming, progress, CancellationToken.None);
        }

        private static (string Path, byte[] Bytes) File(int size)
        {
            string path = Path.GetTempFileName();
            byte[] bytes = System.Security.Cryptography.RandomNumberGenerator.GetBytes(size);
            System.IO.File.WriteAllBytes(path, bytes);
            return (path, bytes);
        }

        /// <summary>A resumable session as the test supplies it: it keeps what continues what it holds, unless an answer is queued.</summary>
        private sealed class Session : HttpMessageHandler
        {
            public List<string> Ranges { get; } = new();

            public List<byte> Held { get; } = new();

            public Queue<HttpResponseMessage> Answers { get; } = new();

            protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
            {
                // Every request, data or query, must carry exactly one Content-Range; Single
                // throws otherwise and fails the test.
                string range = request.Content.Headers.GetValues("Content-Range").Single();
                Ranges.Add(range);
                byte[] body = await request.Content.ReadAsByteArrayAsync(token);

                if (Answers.Count > 0)
                {
                    return Answers.Dequeue();
                }

                var parsed = System.Net.Http.Headers.ContentRangeHeaderValue.Parse(range);
                if (parsed.From == Held.Count)
                {
                    Held.AddRange(body);
                }

                // Once the held count reaches the total length from the header, the session
                // answers OK; for an empty file this is true at once.
                if (Held.Count == parsed.Length)
                {
                    return new HttpResponseMessage(HttpStatusCode.OK);
                }

                var incomplete = new HttpResponseMessage((HttpStatusCode)ResumableUploadProtocol.ResumeIncomplete);
                if (Held.Count > 0)
                {
                    // The Range header names the last held byte inclusively, so 5 held bytes give
                    // bytes=0-4. With nothing held it is left out, which the protocol reads as
                    // offset 0.
                    incomplete.Headers.TryAddWithoutValidation("Range", "bytes=0-" + (Held.Count - 1));
                }

                return incomplete;
            }
        }

        /// <summary>
        /// Reports straight through on the calling thread. Progress&lt;T&gt; would post its
        /// callbacks instead, and the list could still be incomplete when the assertions run.
        /// </summary>
        private sealed class SyncProgress(Action<long> report) : IProgress<long>
        {
            public void Report(long value) => report(value);
        }
    }
}
