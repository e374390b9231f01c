/*
 * Runs one feedback submission. It works out a work folder for each recording, builds the
 * description, has the package builder write it and list the files, then hands the list to the
 * sender and records a completed result in telemetry. Document handling is passed to the
 * attachment provider; the copy made beforehand is only packaged when the submission asks for it
 * and the file still exists. Progress is split so that packaging takes the first tenth and the
 * upload's own fraction fills the rest. RetryAsync depends on the sender keeping what was left
 * over from the last SubmitAsync, and reuses the document flag set then.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using QuareFen.Localization.Resources;
using QuareFen.BrivoVia;
using QuareFen.BrivoVia.DeviceIdentification;
using QuareFen.Utils;

namespace QuareFen.Feedback
{
    /// <summary>
    /// Turns a finished recording into a package of the recording, the document and the
    /// description, and sends it.
    /// </summary>
    public class FeedbackSubmissionService : IFeedbackSubmissionService
    {
        // Packaging is given a small slice of the progress; the rest is the upload.
        private const double PackagingShare = 0.1;

        private readonly IFeedbackAttachmentProvider attachments;
        private readonly IFeedbackPackageBuilder packageBuilder;
        private readonly IFeedbackSender sender;
        private readonly IUserProvider userProvider;
        private readonly IDeviceIdService deviceIds;
        private readonly IFeedbackTelemetry telemetry;
        private readonly FeedbackFolders folders;
        private readonly FeedbackProduct product;
        /// <summary>
        /// Set by SubmitAsync once the package is built and read by Report, so a later RetryAsync
        /// reports the document choice of the last submission.
        /// </summary>
        private bool includedDocument;

        /// <summary>
        /// Constructs the service.
        /// </summary>
        public FeedbackSubmissionService(
            IFeedbackAttachmentProvider attachments,
            IFeedbackPackageBuilder packageBuilder,
            IFeedbackSender sender,
            IUserProvider userProvider,
            IDeviceIdService deviceIds,
            IFeedbackTelemetry telemetry,
            FeedbackFolders folders,
            FeedbackProduct product)
        {
            this.attachments = attachments ?? throw new ArgumentNullException("attachments");
            this.packageBuilder = packageBuilder ?? throw new ArgumentNullException("packageBuilder");
            this.sender = sender ?? throw new ArgumentNullException("sender");
            this.userProvider = userProvider ?? throw new ArgumentNullException("userProvider");
            this.deviceIds = deviceIds ?? throw new ArgumentNullException("deviceIds");
            this.telemetry = telemetry ?? throw new ArgumentNullException("telemetry");
            this.folders = folders ?? throw new ArgumentNullException("folders");
            this.product = product ?? throw new ArgumentNullException("product");
        }

        /// <inheritdoc />
        public bool CanIncludeDocument
        {
            get { return attachments.HasDocument; }
        }

        /// <inheritdoc />
        public string DocumentName
        {
            get { return attachments.DocumentName; }
        }

        /// <inheritdoc />
        public void UseDocumentFrom(object windowDataContext)
        {
            attachments.UseDocumentFrom(windowDataContext);
        }

        /// <inheritdoc />
        public async Task<string> CreateDocumentCopyAsync(string videoPath, CancellationToken token)
        {
            // The copy goes into the same work folder SubmitAsync uses for this recording, because
            // both derive it from the video file name.
            return await attachments.CreateCopyAsync(WorkFolder(videoPath), null, token);
        }

        /// <inheritdoc />
        public async Task<FeedbackUploadResult> SubmitAsync(FeedbackSubmission submission, IProgress<FeedbackProgress> progress, CancellationToken token)
        {
            if (submission == null)
            {
                throw new ArgumentNullException("submission");
            }

            // A video named take1.mp4 gives the packaging folder plus take1, which is where the
            // package builder writes the description.
            string workFolder = WorkFolder(submission.VideoPath);

            // The document copy was made beforehand, not here; it is only used when it still exists.
            string documentCopy = submission.IncludeDocument && !string.IsNullOrEmpty(submission.DocumentPath) && File.Exists(submission.DocumentPath)
                ? submission.DocumentPath : null;

            try
            {
                token.ThrowIfCancellationRequested();
                // The first report, 0.05, comes before any work, halfway into the packaging share.
                progress?.Report(new FeedbackProgress(SharedStrings.RecordFeedbackPreparingPackage, 0.05));

                FeedbackMetadata metadata = CreateMetadata(submission, documentCopy);

                // The description is written into its own folder and listed with the recording
                // and the document, so what has not arrived can be sent again later.
                IReadOnlyList<FeedbackFile> package = await packageBuilder.BuildAsync(submission.VideoPath, documentCopy, metadata, workFolder, token);

                token.ThrowIfCancellationRequested();
                progress?.Report(new FeedbackProgress(SharedStrings.RecordFeedbackSending, PackagingShare));
                // Set only after building succeeded, so a failed build leaves the value from the
                // previous submission.
                includedDocument = documentCopy != null;

                FeedbackUploadResult result = await sender.SendAsync(package, Uploading(progress), token);

                return Report(result);
            }
            catch (OperationCanceledException)
            {
                // Cancellation passes through without being recorded as a failure.
                throw;
            }
            catch (Exception ex)
            {
                // Any other exception, from building or from sending, is recorded together with
                // whether a document was included, then rethrown to the caller.
                telemetry.PackagingFailed(ex, documentCopy != null);
                throw;
            }
        }

        /// <inheritdoc />
        public async Task<FeedbackUploadResult> RetryAsync(IProgress<FeedbackProgress> progress, CancellationToken token)
        {
            // A retry has no packaging step, so its progress starts at the packaging share.
            progress?.Report(new FeedbackProgress(SharedStrings.RecordFeedbackSending, PackagingShare));

            FeedbackUploadResult result = await sender.RetryAsync(Uploading(progress), token);

            return Report(result);
        }

        private static IProgress<double> Uploading(IProgress<FeedbackProgress> progress)
        {
            // Without a caller's progress, the sender gets null and no upload progress is
            // reported.
            if (progress == null)
            {
                return null;
            }

            // Maps the upload fraction f to 0.1 + 0.9 × f, so 0.5 becomes 0.55 and 1 stays 1;
            // Progress<double> raises the handler through the synchronization context captured
            // when it is created.
            return new Progress<double>(fraction => progress.Report(new FeedbackProgress(SharedStrings.RecordFeedbackSending, PackagingShare + (1 - PackagingShare) * fraction)));
        }

        private FeedbackUploadResult Report(FeedbackUploadResult result)
        {
            // Only a completed result is recorded as a submission, with the sender's folder and
            // byte count; any other result passes through unchanged.
            if (result.IsCompleted)
            {
                telemetry.Submitted(sender.Folder, result.BytesSent, includedDocument);
            }

            return result;
        }

        /// <summary>
        /// Works out what is written next to the recording.
        /// </summary>
        protected virtual FeedbackMetadata CreateMetadata(FeedbackSubmission submission, string documentCopy)
        {
            // A blank reply address becomes null, so the text shows it as not given; a missing
            // entry point falls back to the send feedback menu, and the document name comes from
            // the copy's path.
            return new FeedbackMetadata
            {
                CreatedUtc = DateTimeOffset.UtcNow,
                Product = product.Name,
                AppVersion = ApplicationVersion.GetCurrentApplicationVersion()?.ToString(),
                WindowsVersion = Environment.OSVersion.Version.ToString(),
                Locale = CultureInfo.CurrentUICulture.Name,
                DeviceId = deviceIds.GetDeviceId(),
                Email = userProvider.User?.Email,
                ReplyToEmail = string.IsNullOrWhiteSpace(submission.ReplyToEmail) ? null : submission.ReplyToEmail.Trim(),
                RecordingDuration = submission.Duration,
                EntryPoint = submission.EntryPoint ?? FeedbackEntryPoints.SendFeedbackMenu,
                DocumentFileName = documentCopy == null ? null : Path.GetFileName(documentCopy)
            };
        }

        private string WorkFolder(string videoPath)
        {
            // A null video path gives a null name, which becomes empty, so the result is the
            // packaging folder itself.
            return Path.Combine(folders.Packaging, Path.GetFileNameWithoutExtension(videoPath) ?? string.Empty);
        }
    }
}
