namespace QuareFen.BrivoVia
{
    /// <summary>
    /// The host's account service, which tells who is signed in.
    /// </summary>
    public interface IUserProvider
    {
        /// <summary>Gets the signed-in user, or null when nobody is signed in.</summary>
        User User { get; }
    }
}
