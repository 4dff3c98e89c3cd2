/*
 * Holds a license key together with a session that every initializer must supply.
 */
using OBVATO.Cat.Core.Projects;

namespace OBVATO.Cat.Core.Commands {
    class SetLicenseKeyCommandParameters : CatCommandParameters {
        public string LicenseKey { get; set; }

        public required ICatSession CatSession { get; set; }
    }
}
