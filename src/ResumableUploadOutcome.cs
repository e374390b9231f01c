namespace QuareFen.Net
{
    /// <summary>How an upload to a resumable session ended.</summary>
    public enum ResumableUploadOutcome
    {
        /// <summary>The server holds the whole file.</summary>
        Completed,

        /// <summary>The session is gone and a new one must be opened.</summary>
        SessionExpired,

        /// <summary>The server could not be reached or was busy, also after the retries.</summary>
        Transient,

        /// <summary>The server refused the upload.</summary>
        Rejected,
    }
}
