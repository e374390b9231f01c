/*
 * Uploads a list of local files as objects under one newly named storage folder, one upload
 * session per file, and remembers which files have not arrived so they can be sent again.
 * SendAsync names the folder, turns each file into a Part in the outstanding list and runs
 * SendOutstandingAsync. RetryAsync runs the same loop over whatever is still outstanding. For each
 * part the loop sizes the file, asks the session provider for an address when the part has none,
 * hands the part to the uploader and drops it from the list once it completes. Incomplete parts
 * are logged and sent to telemetry, and the first failure is what the caller gets back.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using QuareFen.Core.Contracts.Interfaces;

namespace QuareFen.Feedback
{
    /// <summary>
    /// Sends a package of files to storage the feedback team can read.
    /// </summary>
    public class FeedbackSender : IFeedbackSender
    {
        private readonly IFeedbackUploader uploader;
        /// <summary>
        /// Supplies the upload address for an object name; a null or empty answer is treated as no
        /// session being available.
        /// </summary>
        private readonly IUploadSessionProvider sessions;
        private readonly ILogger logger;
        private readonly IFeedbackTelemetry telemetry;
        /// <summary>
        /// Sanitized once here and placed inside every folder name.
        /// </summary>
        private readonly string applicationTag;

        /// <summary>
        /// Shared by SendAsync, which replaces it, and RetryAsync, which resends it; parts leave it
        /// only when their upload completes.
        /// </summary>
        private List<Part> outstanding = new List<Part>();

        /// <summary>
        /// Constructs the sender.
        /// </summary>
        public FeedbackSender(IFeedbackUploader uploader, IUploadSessionProvider sessions, ILogger logger, IFeedbackTelemetry telemetry, string applicationTag)
        {
            this.uploader = uploader ?? throw new ArgumentNullException("uploader");
            this.sessions = sessions ?? throw new ArgumentNullException("sessions");
            this.logger = logger ?? throw new ArgumentNullException("logger");
            this.telemetry = telemetry ?? throw new ArgumentNullException("telemetry");
            this.applicationTag = Sanitize(applicationTag);
        }

        /// <inheritdoc />
        public string Folder { get; private set; }

        /// <inheritdoc />
        public Task<FeedbackUploadResult> SendAsync(IReadOnlyList<FeedbackFile> files, IProgress<double> progress, CancellationToken token)
        {
            // A null or empty list throws before a folder is named, so the previous Folder and
            // outstanding parts are kept.
            if (files == null || files.Count == 0)
            {
                throw new ArgumentException("There is nothing to send.", "files");
            }

            // Each call names a new folder, so calling SendAsync again starts a separate package,
            // while RetryAsync stays in the same one.
            Folder = CreateObjectFolder();
            // Each object name is the folder plus the file's name in the package, such as the
            // folder followed by /recording.mp4; parts left over from an earlier send are dropped.
            outstanding = files.Select(file => new Part { FilePath = file.LocalPath, ObjectName = Folder + "/" + file.Name }).ToList();

            return SendOutstandingAsync(progress, token);
        }

        /// <inheritdoc />
        public Task<FeedbackUploadResult> RetryAsync(IProgress<double> progress, CancellationToken token)
        {
            // Before any send, or after every part has arrived, nothing is outstanding, and a
            // transient failure comes back instead of a completed result.
            if (outstanding.Count == 0)
            {
                return Task.FromResult(FeedbackUploadResult.Failed(FeedbackUploadOutcome.Transient, 0L, "There is nothing to send again."));
            }

            return SendOutstandingAsync(progress, token);
        }

        /// <summary>
        /// Works out where the package will be stored.
        /// </summary>
        protected virtual string CreateObjectFolder()
        {
            // Gives feedback/, the UTC date as yyyyMMdd, then the time as HHmmss with a Z, the
            // sanitized tag and a 32-digit hex GUID, so two sends in the same second still get
            // distinct folders.
            return string.Format(CultureInfo.InvariantCulture, "feedback/{0:yyyyMMdd}/{0:HHmmss'Z'}-{1}-{2}", DateTimeOffset.UtcNow, applicationTag, Guid.NewGuid().ToString("N"));
        }

        private static string Sanitize(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return "unknown";
            }

            // Trims, keeps letters, digits, dot, dash and underscore, and turns any other
            // character into a dash: "My App/2" becomes "My-App-2".
            return new string(value.Trim().Select(c => char.IsLetterOrDigit(c) || c == '.' || c == '-' || c == '_' ? c : '-').ToArray());
        }

        private async Task<FeedbackUploadResult> SendOutstandingAsync(IProgress<double> progress, CancellationToken token)
        {
            // Holds the first failure seen; later parts are still tried, but only this result is
            // returned.
            FeedbackUploadResult failure = null;
            // Adds up BytesSent from every attempt in this pass, incomplete ones included, but it
            // is only returned when no part failed.
            long bytes = 0L;

            // Sized over the parts still outstanding, so on a retry the fraction runs from 0 over
            // what remains rather than over the whole package; unreadable files add 0.
            long total = outstanding.Sum(part => Size(part.FilePath) ?? 0L);
            long delivered = 0L;

            // Iterates a copy because completed parts are removed from outstanding inside the
            // loop.
            foreach (Part part in outstanding.ToList())
            {
                // Cancellation is checked here only between parts; a part in progress depends on
                // the token passed to the uploader.
                token.ThrowIfCancellationRequested();

                // Captured per part so the progress callback uses the offset at the start of this
                // part.
                long alreadyDelivered = delivered;
                long? size = Size(part.FilePath);

                // A missing or unreadable file is not attempted; it stays outstanding and counts
                // as a rejected failure.
                if (size == null)
                {
                    FeedbackUploadResult skipped = Skip(part);
                    failure = failure ?? skipped;
                    continue;
                }

                // Example: 3 MB delivered of 10 MB with 2 MB of this part sent reports 0.5; capped
                // at 1 in case a file grew after sizing. Passed on at once, so no part step can
                // reach the caller's progress after the final one.
                IProgress<long> partProgress = progress == null || total <= 0 ? null : new PartProgress(sent => progress.Report(Math.Min(1d, (alreadyDelivered + sent) / (double)total)));

                FeedbackUploadResult attempt = await AttemptAsync(part, partProgress, token).ConfigureAwait(false);
                bytes += attempt.BytesSent;

                if (attempt.IsCompleted)
                {
                    // Advances by the size measured before the upload, not by BytesSent, so the
                    // next part's offset lines up with the total.
                    delivered += size.Value;
                    outstanding.Remove(part);
                }
                else
                {
                    failure = failure ?? attempt;
                }
            }

            // The closing 1 is reported only when no part failed, so a partial send never shows as
            // finished.
            if (failure == null)
            {
                progress?.Report(1);
            }

            return failure ?? FeedbackUploadResult.Completed(bytes);
        }

        private static long? Size(string path)
        {
            try
            {
                FileInfo file = new FileInfo(path);
                // A path that does not exist yields null, the same as a read error.
                return file.Exists ? file.Length : null;
            }
            catch (IOException)
            {
                // A file that cannot be read counts toward nothing rather than failing the whole send.
                return null;
            }
        }

        private FeedbackUploadResult Skip(Part part)
        {
            // A skip counts as an attempt in the number sent to telemetry, the same way a real
            // upload does.
            part.Attempts++;

            logger.LogWarn("Feedback upload skipped for " + part.ObjectName + ": The file could not be read.");
            telemetry.UploadFailed(FeedbackUploadOutcome.Rejected, part.ObjectName, "The file could not be read.", part.Attempts);

            return FeedbackUploadResult.Failed(FeedbackUploadOutcome.Rejected, 0L, "The file could not be read.");
        }

        private async Task<FeedbackUploadResult> AttemptAsync(Part part, IProgress<long> partProgress, CancellationToken token)
        {
            part.Attempts++;

            // While the hook flag is set, one attempt fails as transient without calling the
            // uploader and clears the flag, so only that single attempt is affected.
            if (FeedbackTestHooks.FailSending)
            {
                FeedbackTestHooks.FailSending = false;
                return FeedbackUploadResult.Failed(FeedbackUploadOutcome.Transient, 0L, "Simulated upload failure.");
            }

            // A part that kept its session address from an earlier failed attempt resumes there; a
            // new part, or one whose session expired, gets a fresh session.
            bool resuming = !string.IsNullOrEmpty(part.SessionUri);

            if (!resuming)
            {
                part.SessionUri = await sessions.CreateSessionAsync(part.ObjectName, token).ConfigureAwait(false);

                // With no session, no upload is tried; the address stays empty, so the next
                // attempt asks for a session again.
                if (string.IsNullOrEmpty(part.SessionUri))
                {
                    FeedbackUploadResult offline = FeedbackUploadResult.Failed(FeedbackUploadOutcome.Transient, 0L, "No upload session was available.");
                    telemetry.UploadFailed(offline.Outcome, part.ObjectName, offline.Error, part.Attempts);
                    return offline;
                }
            }

            FeedbackUploadResult attempt = await uploader.UploadAsync(part.SessionUri, part.FilePath, resuming, partProgress, token).ConfigureAwait(false);

            switch (attempt.Outcome)
            {
                case FeedbackUploadOutcome.Completed:
                    logger.LogInfo("Feedback uploaded as " + part.ObjectName + ".");
                    break;

                case FeedbackUploadOutcome.SessionExpired:
                    // The next attempt opens a new session.
                    part.SessionUri = null;

                    logger.LogWarn("Feedback upload session expired for " + part.ObjectName + ".");
                    telemetry.UploadFailed(attempt.Outcome, part.ObjectName, attempt.Error, part.Attempts);
                    break;

                // Any other outcome keeps the session address, so the next attempt resumes it.
                default:
                    logger.LogWarn("Feedback upload incomplete for " + part.ObjectName + ": " + attempt.Error);
                    telemetry.UploadFailed(attempt.Outcome, part.ObjectName, attempt.Error, part.Attempts);
                    break;
            }

            return attempt;
        }

        /// <summary>
        /// State for each file that lasts from SendAsync into RetryAsync: its object name, its open
        /// session and how many times it was tried.
        /// </summary>
        private sealed class Part
        {
            public string FilePath { get; set; }
            public string ObjectName { get; set; }
            public string SessionUri { get; set; }
            public int Attempts { get; set; }
        }

        /// <summary>
        /// Passes each step on in the uploader's own call, where <see cref="Progress{T}"/> would
        /// post it to run later.
        /// </summary>
        private sealed class PartProgress : IProgress<long>
        {
            private readonly Action<long> report;

            public PartProgress(Action<long> report)
            {
                this.report = report;
            }

            public void Report(long value)
            {
                report(value);
            }
        }
    }
}
