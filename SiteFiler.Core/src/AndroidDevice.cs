namespace SiteFiler.Core
{
    /// <summary>
    /// Represents an active smartphone connection via Android Debug Bridge (ADB).
    /// </summary>
    public sealed record AndroidDevice(
        string Serial,
        string State,
        string Model,
        string Transport = "ADB")
    {
        /// <summary>
        /// Whether the device is fully authorized for file enumeration and pulling.
        /// </summary>
        public bool IsAuthorized => State is "device" or "ready";

        /// <summary>
        /// Human-readable connection status label.
        /// </summary>
        public string StatusLabel => State switch
        {
            "ready" => "Connected via " + Transport + " (Ready to import)",
            "device" => "Connected via " + Transport + " (Ready to import)",
            "unauthorized" => "Unlock phone & tap 'Allow access to photos/files'",
            "offline" => "Offline — reconnect USB cable",
            _ => State
        };

        /// <summary>
        /// Formatted display string combining model and connection status.
        /// </summary>
        public string Label => $"{Model} [{Transport}] — {StatusLabel}";
    }
}
