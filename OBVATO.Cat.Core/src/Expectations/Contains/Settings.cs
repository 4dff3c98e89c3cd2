/*
 * Settings for a "contains" test, adding the superset side to the sets-comparison settings and
 * rejecting extra logged errors when no key is given.
 */
using OBVATO.Cat.Core.Exceptions;
using OBVATO.Cat.Core.Expectations.Utils.SetsComparison;
using OBVATO.Cat.Core.Projects;

namespace OBVATO.Cat.Core.Expectations.Contains;

public class Settings : SetComparisonSettings
{    
    /// <summary>
    /// Tells the comparator which query's rows must include the other's.
    /// </summary>
    public required QuerySide SuperSetQuerySide
    {
        get;
        set;
    }
        
    public Settings() : base()
    {
        // Throws a CatException with a detailed message (including the requested count) and a
        // short one when more than one error should be logged but Key is blank.
        if (this.MaximumErrorsLogged > 1 && string.IsNullOrWhiteSpace(this.Key))
        {
            var message = $"If you need more errors to be logged in SetIncludes test, you must specify a Key.\nYou requested {this.MaximumErrorsLogged} to be logged.";
            var shortMessage = $"If you need more errors to be logged in SetIncludes test, you must specify a Key.";
            throw new CatException(message, shortMessage);
        }
    }
}
