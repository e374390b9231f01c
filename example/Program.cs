// The host's part, done plainly: a console program that puts the feedback library together and
// sends a recording, and optionally a document, through the coordinator on one thread.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Nito.AsyncEx;
using QuareFen.BrivoVia;
using QuareFen.BrivoVia.DeviceIdentification;
using QuareFen.Core.Contracts.Interfaces;
using QuareFen.Feedback;
using QuareFen.Telemetry;

// Two to four arguments are accepted: an existing file with the recording extension, then a length
// parsed in the invariant culture, so "12.5" reads as 12.5 while "12,5" fails because the Float
// style allows no group separator.
if (args.Length < 2 || args.Length > 4 || Path.GetExtension(args[0]) != FeedbackFolders.RecordingExtension || !File.Exists(args[0])
    || !double.TryParse(args[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double seconds))
{
    Console.WriteLine("usage: Example <recording.mp4> <length in seconds> [document] [reply-to address]");
    return 2;
}

// The full path matters below: for a bare name such as clip.mp4, Path.GetDirectoryName would give
// an empty string instead of the working folder.
string video = Path.GetFullPath(args[0]);
var host = new ConsoleHost();
var folders = new FeedbackFolders(Path.GetDirectoryName(video));
// The sweeper gets the feedback root, a seven-day span and the host as logger, and runs once
// before anything is sent.
Console.WriteLine("Stale files swept: " + new FeedbackFileSweeper(folders.Root, TimeSpan.FromDays(7), host).Sweep(DateTimeOffset.UtcNow));

using var client = new HttpClient();
var telemetry = new FeedbackTelemetry(host);
var sender = new FeedbackSender(new ResumableFeedbackUploader(client), new GoogleCloudUploadSessionProvider(client), host, telemetry, "example");
var service = new FeedbackSubmissionService(host, new FeedbackPackageBuilder(), sender, host, host, telemetry, folders, new FeedbackProduct("Example"));

// AsyncContext.Run keeps the continuations and event handlers below on this one thread and blocks
// until the lambda returns its exit code.
return AsyncContext.Run(async () =>
{
    var coordinator = new FeedbackUploadCoordinator(() => service, host);
    var finished = new TaskCompletionSource<FeedbackUploadFinish>();
    coordinator.ProgressChanged += (_, progress) => Console.WriteLine(coordinator.StatusText + " " + progress.ToString("P0", CultureInfo.InvariantCulture));
    coordinator.Finished += (_, e) =>
    {
        Console.WriteLine(e.Finish + (e.Error == null ? string.Empty : ": " + e.Error));
        // SetResult throws on a source that already has a result, so each Finished event needs a
        // fresh source.
        finished.SetResult(e.Finish);
    };

    string openDocument = args.Length > 2 ? Path.GetFullPath(args[2]) : null;
    service.UseDocumentFrom(openDocument);
    string copy = null;
    // The copy is made before starting and only when the service allows it; otherwise copy stays
    // null and the submission's flag is false.
    if (service.CanIncludeDocument)
    {
        Console.WriteLine("Including the document " + service.DocumentName);
        copy = await service.CreateDocumentCopyAsync(video, CancellationToken.None);
    }

    coordinator.Start(new FeedbackSubmission(video, TimeSpan.FromSeconds(seconds), FeedbackEntryPoints.SendFeedbackMenu, copy != null, args.Length > 3 ? args[3] : null, openDocument, copy));
    if (await finished.Task == FeedbackUploadFinish.Failed)
    {
        // The old source already holds Failed and would throw on a second result.
        finished = new TaskCompletionSource<FeedbackUploadFinish>();
        coordinator.Retry();
    }

    // This awaits either the first result again or the retry's result; only Delivered gives exit
    // code 0.
    bool delivered = await finished.Task == FeedbackUploadFinish.Delivered;
    Console.WriteLine("Folder: " + sender.Folder);
    return delivered ? 0 : 1;
});

/// <summary>
/// The host's services: log and telemetry on the console, nobody signed in, an id stable for this
/// machine, and the open document as the path the window's DataContext holds.
/// </summary>
internal sealed class ConsoleHost : ILogger, ITelemetry, IUserProvider, IDeviceIdService, IFeedbackAttachmentProvider
{
    private string document;

    public User User => null;

    /// <summary>
    /// File.Exists is false for a null path, so having no document gives false, not an exception.
    /// </summary>
    public bool HasDocument => File.Exists(document);

    public string DocumentName => Path.GetFileName(document);

    public void LogInfo(string message) => Console.WriteLine("info: " + message);

    public void LogWarn(string message) => Console.WriteLine("warn: " + message);

    public void LogWarn(string message, Exception exception) => Console.WriteLine("warn: " + message + " " + exception.Message);

    public void SendEvent(string name, IDictionary<string, object> properties, IDictionary<string, string> tags, SeverityLevel severity, bool sendImmediately)
    {
        Console.WriteLine("telemetry " + severity + ": " + name + " " + string.Join(", ", properties));
    }

    public void SendException(string name, Exception exception, IDictionary<string, object> properties, IDictionary<string, string> tags, bool sendImmediately)
    {
        Console.WriteLine("telemetry exception: " + name + " " + exception.Message);
    }

    /// <summary>
    /// The id is the first eight bytes of the SHA-256 of the machine name, written as sixteen hex
    /// digits: it is the same on one machine and holds no user name.
    /// </summary>
    public string GetDeviceId() => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Environment.MachineName)), 0, 8);

    public void UseDocumentFrom(object windowDataContext) => document = windowDataContext as string;

    public Task<string> CreateCopyAsync(string targetFolder, IProgress<string> progress, CancellationToken token)
    {
        Directory.CreateDirectory(targetFolder);
        string copy = Path.Combine(targetFolder, DocumentName);
        // An earlier copy with the same name is overwritten, and the returned task is already
        // complete.
        File.Copy(document, copy, true);
        return Task.FromResult(copy);
    }
}
