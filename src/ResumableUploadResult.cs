namespace QuareFen.Net
{
    /// <summary>
    /// How an upload to a resumable session ended and how far it reached.
    /// </summary>
    /// <param name="Outcome">How the upload ended.</param>
    /// <param name="BytesSent">How many bytes the session holds.</param>
    /// <param name="Error">Why the upload did not complete, or null when it did.</param>
    public sealed record ResumableUploadResult(ResumableUploadOutcome Outcome, long BytesSent, string Error)
    {
        /// <summary>Gets a value indicating whether the server holds the whole file.</summary>
        public bool IsCompleted => Outcome == ResumableUploadOutcome.Completed;
    }
}
