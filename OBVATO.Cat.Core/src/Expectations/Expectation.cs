using OBVATO.Cat.Core.Executors;
using OBVATO.Cat.Core.Providers;
using OBVATO.Cat.Core.Telemetry.Events;
using Serilog;

namespace OBVATO.Cat.Core.Expectations;

/// <summary>
/// Base of every expectation: runs its queries in <see cref="Execute"/>, sets the result and the
/// message, and destroys the providers it opened in <see cref="CleanUp"/>.
/// </summary>
public abstract class Expectation
{
    protected readonly ILogger logger;
    protected readonly IConnectionManager? connectionManager;

    /// <summary>
    /// Every provider the expectation opened; CleanUp destroys them.
    /// </summary>
    protected readonly List<Provider> providers = [];

    protected Expectation(ExpectationSettings expectationSettings, IProviderFactory providerFactory, string context, ILogger logger, IConnectionManager? connectionManager)
    {
        ExpectationSettings = expectationSettings;
        ProviderFactory = providerFactory;
        Context = context;
        this.logger = logger;
        this.connectionManager = connectionManager;
    }

    public ExpectationSettings ExpectationSettings { get; }

    public IProviderFactory ProviderFactory { get; }

    public string Context { get; }

    public string? Message { get; set; }

    public TestResult TestResult { get; set; } = TestResult.Unknown;

    public int? NumberOfErrors { get; set; }

    public long? FirstRowsRead { get; set; }

    public long? SecondRowsRead { get; set; }

    public int? LoggedMissingInFirst { get; set; }

    public int? LoggedMissingInSecond { get; set; }

    public int? LoggedDifferentValues { get; set; }

    public int? LoggedUnclassified { get; set; }

    public ScanOutcome? Scan { get; set; }

    public abstract void Execute();

    /// <summary>
    /// Destroys the providers the expectation made; a provider that fails to close is logged and the
    /// others are still destroyed.
    /// </summary>
    public void CleanUp()
    {
        foreach (var provider in providers)
        {
            try
            {
                provider.Destroy();
            }
            catch (Exception ex)
            {
                logger.Warning(ex, "{context} - failed to destroy the provider {provider}.", Context, provider.GetType().Name);
            }
        }

        providers.Clear();
    }
}
