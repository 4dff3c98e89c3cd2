/*
 * Sets-match settings, adding nothing to SetComparisonSettings.
 */
using OBVATO.Cat.Core.Expectations.Utils.SetsComparison;

namespace OBVATO.Cat.Core.Expectations.SetsMatch;

public class Settings : SetComparisonSettings
{
}
