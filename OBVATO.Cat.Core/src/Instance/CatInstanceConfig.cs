namespace OBVATO.Cat.Core.Instance
{
    /// <summary>
    /// Runtime instance configuration.
    /// </summary>
    public class CatInstanceConfig
    {
        /// <summary>
        /// Unique identifier for this installation instance.
        /// </summary>
        public Guid InstanceGuid { get; set; } = Guid.NewGuid();

        /// <summary>
        /// UTC timestamp of when the application was first installed/initialised.
        /// </summary>
        public DateTime InstallationTimestamp { get; set; } = DateTime.UtcNow;

        /// <summary>
        /// The active licence key (if any).
        /// </summary>
        public string LicenseKey { get; set; }

        /// <summary>
        /// The registration key provided at install time (if any).
        /// </summary>
        [Obsolete]
        public string RegistrationKey { get; set; }
    }
}
