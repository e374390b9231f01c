using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using QuareFen.BrivoVia;
using QuareFen.BrivoVia.DeviceIdentification;
using QuareFen.Core.Contracts.Interfaces;
using QuareFen.Feedback;
using QuareFen.Telemetry;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace QuareFen.Feedback.Tests
{
    /// <summary>
    /// The host's services as a test supplies them: telemetry is recorded, the document is the path
    /// handed in as the window's DataContext, and nobody is signed in.
    /// </summary>
    internal sealed class Host : ILogger, ITelemetry, IUserProvider, IDeviceIdService, IFeedbackAttachmentProvider
    {
        private static readonly HttpClient Client = new HttpClient();
        private string document;

        public List<(string Name, SeverityLevel Severity, IDictionary<string, object> Properties, IDictionary<string, string> Tags)> Events { get; } = new();

        public User User => null;

        public bool HasDocument => File.Exists(document);

        public string DocumentName => Path.GetFileName(document);

        /// <summary>Wires the library's own classes over these services, as a host does.</summary>
        public FeedbackSubmissionService CreateService(string root)
        {
            var telemetry = new FeedbackTelemetry(this);
            var sender = new FeedbackSender(new ResumableFeedbackUploader(Client), new GoogleCloudUploadSessionProvider(Client), this, telemetry, "tests");
            return new FeedbackSubmissionService(this, new FeedbackPackageBuilder(), sender, this, this, telemetry, new FeedbackFolders(root), new FeedbackProduct("Tests"));
        }

        public void LogInfo(string message)
        {
        }

        public void LogWarn(string message)
        {
        }

        public void LogWarn(string message, Exception exception)
        {
        }

        public void SendEvent(string name, IDictionary<string, object> properties, IDictionary<string, string> tags, SeverityLevel severity, bool sendImmediately)
        {
            Events.Add((name, severity, properties, tags));
        }

        public void SendException(string name, Exception exception, IDictionary<string, object> properties, IDictionary<string, string> tags, bool sendImmediately)
        {
            Events.Add((name, SeverityLevel.Error, properties, tags));
        }

        public string GetDeviceId() => "test-device";

        public void UseDocumentFrom(object windowDataContext)
        {
            document = windowDataContext as string;
        }

        public Task<string> CreateCopyAsync(string targetFolder, IProgress<string> progress, CancellationToken token)
        {
            Directory.CreateDirectory(targetFolder);
            string copy = Path.Combine(targetFolder, DocumentName);
            File.Copy(document, copy, true);
            return Task.FromResult(copy);
        }
    }

    /// <summary>
    /// The storage stand-in, started once for the tests that send to it, with a recording to send.
    /// </summary>
    internal static class StandIn
    {
        private static readonly Lazy<string> Received = new Lazy<string>(() =>
        {
            string folder = Directory.CreateTempSubdirectory("received").FullName;
            StorageStandIn.Create(folder, "http://127.0.0.1:8099").StartAsync().GetAwaiter().GetResult();
            Environment.SetEnvironmentVariable("STORAGE_EMULATOR_HOST", "http://127.0.0.1:8099");
            Environment.SetEnvironmentVariable("GOOGLE_APPLICATION_CREDENTIALS", Path.Combine(AppContext.BaseDirectory, "FeedbackUploadKey.json"));
            return folder;
        });

        /// <summary>Gets the folder the stand-in writes what it receives to, starting it first.</summary>
        public static string Folder => Received.Value;

        /// <summary>Writes a recording of the given size, with a document beside it, into a new folder.</summary>
        public static (string Root, string Video, string Document) Recording(int size)
        {
            string root = Directory.CreateTempSubdirectory("feedback").FullName;
            string video = Path.Combine(root, "clip.mp4");
            File.WriteAllBytes(video, System.Security.Cryptography.RandomNumberGenerator.GetBytes(size));
            string document = Path.Combine(root, "plan.docx");
            File.WriteAllText(document, "the open document");
            return (root, video, document);
        }
    }
}
