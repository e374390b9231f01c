using System;
using System.Globalization;
using System.Text;

namespace QuareFen.Feedback
{
    /// <summary>
    /// The description of the recording that travels next to the recording itself.
    /// </summary>
    public sealed class FeedbackMetadata
    {
        /// <summary>When the recording was finished, in UTC.</summary>
        public DateTimeOffset CreatedUtc { get; set; }

        /// <summary>The product that is being demonstrated.</summary>
        public string Product { get; set; }

        /// <summary>The version of the product that is being demonstrated.</summary>
        public string AppVersion { get; set; }

        /// <summary>The version of Windows it was done on.</summary>
        public string WindowsVersion { get; set; }

        /// <summary>The language the product was shown in.</summary>
        public string Locale { get; set; }

        /// <summary>The anonymous identifier of the device.</summary>
        public string DeviceId { get; set; }

        /// <summary>The account the feedback is from, when the person was signed in.</summary>
        public string Email { get; set; }

        /// <summary>The address the person asked to be replied at.</summary>
        public string ReplyToEmail { get; set; }

        /// <summary>The name of the attached document, when one was included.</summary>
        public string DocumentFileName { get; set; }

        /// <summary>How long the recording is.</summary>
        public TimeSpan RecordingDuration { get; set; }

        /// <summary>Where the person was in the product when the recording was started.</summary>
        public string EntryPoint { get; set; }

        /// <summary>
        /// Renders the description as plain text.
        /// </summary>
        public string ToText()
        {
            StringBuilder text = new StringBuilder();

            // The "u" format ends in Z and uses invariant digits, so the line reads the same
            // whatever culture the app runs under.
            Append(text, "Created (UTC)", CreatedUtc.UtcDateTime.ToString("u", CultureInfo.InvariantCulture));
            Append(text, "Product", Product);
            Append(text, "App version", AppVersion);
            Append(text, "Windows version", WindowsVersion);
            Append(text, "Locale", Locale);
            Append(text, "Device id", DeviceId);
            // Null account, reply address and document get their own wording so a reader can tell
            // "absent by design" apart from the generic "(unknown)".
            Append(text, "Account", Email ?? "(not signed in)");
            Append(text, "Reply to", ReplyToEmail ?? "(not given)");
            Append(text, "Document", DocumentFileName ?? "(not included)");
            // Only minutes and seconds are shown, so a recording of an hour or more loses its
            // hours: 1:02:05 prints as 02:05.
            Append(text, "Recording length", RecordingDuration.ToString("mm\\:ss", CultureInfo.InvariantCulture));
            Append(text, "Entry point", EntryPoint);

            return text.ToString();
        }

        private static void Append(StringBuilder text, string label, string value)
        {
            // Both null and empty become "(unknown)", so every label is always present and the
            // text has a fixed set of lines.
            text.Append(label).Append(": ").AppendLine(string.IsNullOrEmpty(value) ? "(unknown)" : value);
        }
    }
}
