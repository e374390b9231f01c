namespace QuareFen.Feedback
{
    /// <summary>
    /// What is being done and how far along the whole submission is.
    /// </summary>
    public readonly record struct FeedbackProgress(string Text, double Fraction);
}
