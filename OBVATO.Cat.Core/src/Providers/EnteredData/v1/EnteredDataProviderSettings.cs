/*
 * Entered-data settings, adding nothing to the base ProviderSettings.
 */
using OBVATO.Cat.Core.Projects;
using OBVATO.Cat.Core.Utils;

namespace OBVATO.Cat.Core.Providers.EnteredData.v1
{
    public class EnteredDataProviderSettings : ProviderSettings
    {

    }
}
