namespace QuareFen.Feedback
{
    /// <summary>
    /// The product the feedback is about.
    /// </summary>
    public sealed record FeedbackProduct(string Name);
}
