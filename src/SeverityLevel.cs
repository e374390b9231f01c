namespace QuareFen.Telemetry
{
    /// <summary>How serious a reported event is.</summary>
    public enum SeverityLevel
    {
        /// <summary>Something that happened as it should.</summary>
        Info,

        /// <summary>Something that went wrong and may pass.</summary>
        Warning,

        /// <summary>Something that went wrong.</summary>
        Error,
    }
}
