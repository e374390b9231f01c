namespace QuareFen.BrivoVia.DeviceIdentification
{
    /// <summary>
    /// The host's service that tells this device apart without naming who uses it.
    /// </summary>
    public interface IDeviceIdService
    {
        /// <summary>Gets the anonymous identifier of this device.</summary>
        string GetDeviceId();
    }
}
