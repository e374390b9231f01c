namespace QuareFen.Feedback;

// One file of a feedback session: where it is on disk and the name it is sent under.
public sealed record FeedbackFile(string LocalPath, string Name);
