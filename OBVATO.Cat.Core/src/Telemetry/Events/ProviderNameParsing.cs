using System;
using System.Linq;

namespace OBVATO.Cat.Core.Telemetry.Events
{
    /// <summary>
    /// Shared provider-name parsing used by the telemetry events that need to
    /// reconstruct a provider identity from a stored project property. Any
    /// unrecognized name falls back to a neutral label + version 0 so the event
    /// is still emittable.
    /// </summary>
    internal static class ProviderNameParsing
    {
        public const string Unrecognized = "Unrecognized";

        /// <summary>
        /// The read is passed as a delegate so a failure inside read() is caught here too, not only
        /// a parse failure.
        /// </summary>
        public static (string name, int version) Parse(Func<string> read)
        {
            try
            {
                OBVATO.Cat.Core.Providers.ProviderName p = OBVATO.Cat.Core.Providers.ProviderName.Parse(read());
                return (p.Name, p.Version);
            }
            catch
            {
                // Version 0 pairs with the neutral label so the event can still be emitted.
                return (Unrecognized, 0);
            }
        }
    }
}
