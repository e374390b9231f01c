namespace QuareFen.BrivoVia
{
    /// <summary>
    /// A signed-in user.
    /// </summary>
    /// <param name="Email">The address of the user's account.</param>
    public sealed record User(string Email);
}
