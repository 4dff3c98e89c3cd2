/*
 * Turns a test's type name and settings row into a ready Expectation in two steps through the
 * Autofac scope. The kind's parser is built and parsed first, and its output is then passed into
 * the constructor of the kind's expectation.
 */
using Autofac;
using OBVATO.Cat.Core.Exceptions;
using OBVATO.Cat.Core.Executors;
using OBVATO.Cat.Core.Instance.CatCatalog;
using OBVATO.Cat.Core.Projects;
using OBVATO.Cat.Core.Providers;

namespace OBVATO.Cat.Core.Expectations;

/// <summary>
/// Builds the expectation of a test: resolves the kind's Parser with the test settings and the data
/// sources, parses the settings, then resolves the kind's Expectation with them. Other
/// dependencies come from the container.
/// </summary>
public class ExpectationFactory : IExpectationFactory
{
    private readonly ILifetimeScope lifetimeScope;
    private readonly ICatExpectationCatalog expectationCatalog;

    public ExpectationFactory(ILifetimeScope lifetimeScope, ICatExpectationCatalog expectationCatalog)
    {
        this.lifetimeScope = lifetimeScope;
        this.expectationCatalog = expectationCatalog;
    }

    public Expectation GetExpectation(string testTypeName, Row settings, IEnumerable<DataSourceDefinition> connections, string context, IConnectionManager? connectionManager = null)
    {
        // The catalog's dictionary ignores case. An unknown name fails with the known names in
        // sorted order, e.g. Unknown expectation 'foo'. Known expectations: 'A', 'B'.
        if (!expectationCatalog.ByName.TryGetValue(testTypeName, out var expectationInfo))
        {
            var known = string.Join(", ", expectationCatalog.All.Select(e => $"'{e.ExpectationName}'"));
            throw new CatException($"Unknown expectation '{testTypeName}'. Known expectations: {known}.", "Unknown expectation.");
        }

        // TypedParameter matches constructor arguments by type, so the parser's constructor takes
        // a Row and an IEnumerable<DataSourceDefinition>; any other arguments come from the
        // container.
        var parser = (ExpectationSettingsParser)lifetimeScope.Resolve(expectationInfo.ParserType,
            new TypedParameter(typeof(Row), settings),
            new TypedParameter(typeof(IEnumerable<DataSourceDefinition>), connections));

        var expectationSettings = parser.Parse();

        // The context is matched by parameter name, so the expectation's constructor must call it
        // context; the settings and the connection manager, null by default, are matched by type.
        return (Expectation)lifetimeScope.Resolve(expectationInfo.ExpectationType,
            new TypedParameter(typeof(ExpectationSettings), expectationSettings),
            new NamedParameter("context", context),
            new TypedParameter(typeof(IConnectionManager), connectionManager));
    }
}
