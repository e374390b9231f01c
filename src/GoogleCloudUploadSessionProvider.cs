using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Google.Apis.Auth.OAuth2;
using QuareFen.Utils;

namespace QuareFen.Feedback
{
    /// <summary>
    /// Opens resumable upload sessions in the feedback bucket, signing the request with the service
    /// account key file that the setting GOOGLE_APPLICATION_CREDENTIALS names.
    /// </summary>
    /// <remarks>
    /// The content type of an object is declared with its session and derived from its name.
    /// </remarks>
    public class GoogleCloudUploadSessionProvider : IUploadSessionProvider
    {
        private const string Bucket = "feedback-uploads-example";
        private const string PlainText = "text/plain";
        private const string KeySetting = "GOOGLE_APPLICATION_CREDENTIALS";
        private const string Scope = "https://www.googleapis.com/auth/devstorage.read_write";

        private readonly HttpClient client;
        private readonly Lazy<GoogleCredential> credential;

        /// <summary>
        /// Creates the provider over the given client.
        /// </summary>
        /// <param name="client">An http client whose lifetime the owner manages.</param>
        /// <exception cref="ArgumentNullException"><paramref name="client"/> is null.</exception>
        public GoogleCloudUploadSessionProvider(HttpClient client)
        {
            this.client = client ?? throw new ArgumentNullException(nameof(client));
            // PublicationOnly lets a failed key load be tried again on the next call instead of
            // caching the exception.
            credential = new Lazy<GoogleCredential>(CreateCredential, LazyThreadSafetyMode.PublicationOnly);
        }

        /// <summary>
        /// Declares a resumable upload session for the named object.
        /// </summary>
        /// <returns>The uri addressing the declared session, or null when there is none.</returns>
        public virtual async Task<string> CreateSessionAsync(string objectName, CancellationToken token)
        {
            // An empty name is refused before any token is fetched or request made.
            if (string.IsNullOrEmpty(objectName)) throw new ArgumentException("An object name is required.", nameof(objectName));

            try
            {
                // The scoped credential's underlying credential supplies the bearer token for this
                // one request.
                var accessToken = await credential.Value.UnderlyingCredential
                    .GetAccessTokenForRequestAsync(cancellationToken: token)
                    .ConfigureAwait(continueOnCapturedContext: false);

                using var request = new HttpRequestMessage(HttpMethod.Post, ObjectUri(objectName))
                {
                    Content = new ByteArrayContent(Array.Empty<byte>()),
                };

                request.Headers.TryAddWithoutValidation("Authorization", "Bearer " + accessToken);
                // This header with an empty POST starts a resumable session; the session uri
                // returns in the Location header.
                request.Headers.TryAddWithoutValidation("x-goog-resumable", "start");
                request.Content.Headers.TryAddWithoutValidation("Content-Type", ContentTypeFor(objectName));

                using var response = await client
                    .SendAsync(request, token)
                    .ConfigureAwait(continueOnCapturedContext: false);

                // Any unsuccessful status, or a success without a Location header, gives null
                // rather than an exception.
                return response.IsSuccessStatusCode ? response.Headers.Location?.ToString() : null;
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Gets the content type an object is declared with, from its name.
        /// </summary>
        public static string ContentTypeFor(string objectName)
        {
            var type = MimeTypeMap.GetMimeType(objectName);
            // Plain text gets an explicit utf-8 charset; other types are declared as the map
            // returns them.
            return type == PlainText ? "text/plain; charset=utf-8" : type;
        }

        /// <summary>
        /// Gets the uri an object is uploaded to, by its name. Separators are kept as they are, so
        /// that a name with directories is addressed as such.
        /// </summary>
        public static string ObjectUri(string objectName)
        {
            // Escaped slashes are restored, so "logs/a b.mp4" is addressed as "logs/a%20b.mp4"
            // under the bucket.
            return (Environment.GetEnvironmentVariable("STORAGE_EMULATOR_HOST") ?? "https://storage.googleapis.com") + "/" + Bucket + "/" + Uri.EscapeDataString(objectName).Replace("%2F", "/");
        }

        /// <summary>
        /// Builds the credential the sessions are signed with, from the key file the setting names,
        /// so that no key ships inside the assembly.
        /// </summary>
        protected virtual GoogleCredential CreateCredential()
        {
            // A missing setting or key file throws here, and CreateSessionAsync turns that into a
            // null session.
            using var stream = File.OpenRead(Environment.GetEnvironmentVariable(KeySetting)
                             ?? throw new InvalidOperationException(
                                    "The feedback upload key is not set in " + KeySetting + "."));

            // The key is scoped to read and write on storage objects only.
            return CredentialFactory.FromStream<ServiceAccountCredential>(stream).ToGoogleCredential().CreateScoped(Scope);
        }
    }
}
