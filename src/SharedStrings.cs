namespace QuareFen.Localization.Resources
{
    /// <summary>
    /// The texts the feedback flow shows to the person sending it.
    /// </summary>
    public static class SharedStrings
    {
        /// <summary>Shown while the recording, description and document are put together.</summary>
        public static string RecordFeedbackPreparingPackage => "Preparing the feedback...";

        /// <summary>Shown while the feedback is being sent.</summary>
        public static string RecordFeedbackSending => "Sending the feedback...";
    }
}
