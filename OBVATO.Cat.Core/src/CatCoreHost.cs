using System.Reflection;
using Autofac;
using OBVATO.Cat.Core.Auth;
using OBVATO.Cat.Core.Commands;
using OBVATO.Cat.Core.Events;
using OBVATO.Cat.Core.Events.Messages;
using OBVATO.Cat.Core.Executors;
using OBVATO.Cat.Core.Expectations;
using OBVATO.Cat.Core.Expectations.SetsMatch.Utils;
using OBVATO.Cat.Core.Expectations.Utils.SetsComparison;
using OBVATO.Cat.Core.Instance;
using OBVATO.Cat.Core.Instance.CatCatalog;
using OBVATO.Cat.Core.Instance.InvocationContextChecking;
using OBVATO.Cat.Core.Logging;
using OBVATO.Cat.Core.Outputs;
using OBVATO.Cat.Core.Projects;
using OBVATO.Cat.Core.Projects.Templates;
using OBVATO.Cat.Core.Providers;
using OBVATO.Cat.Core.Services;
using OBVATO.Cat.Core.Telemetry;
using OBVATO.Cat.Core.Utils;
using Serilog;
using Serilog.Core;

namespace OBVATO.Cat.Core;

/// <summary>
/// What a client builds to run the core: the logger, the container of every module of OBVATO.Cat.Core.Utils and OBVATO.Cat.Core, the instance (config and license
/// key) and the invocation context. <see cref="CreateSession"/> gives the session the client works through; the engine's progress and
/// finished tests come out as <see cref="ProgressMessage"/> and <see cref="TestFinished"/>.
/// </summary>
public sealed class CatCoreHost : IDisposable
{
    /// <summary>
    /// Receives the engine's progress messages.
    /// </summary>
    public delegate void ProgressMessageHandler(object? sender, ProgressMessage e);

    /// <summary>
    /// Raised for every progress message the engine publishes.
    /// </summary>
    public event ProgressMessageHandler? ProgressMessage;

    /// <summary>
    /// Raised for every test that finished, whatever its result.
    /// </summary>
    public event EventHandler<TestFinishedMessage>? TestFinished;

    private readonly IContainer container;
    private readonly Logger logger;
    private readonly LoggingLevelSwitch loggingLevelSwitch;
    private readonly IEventAggregator eventAggregator;
    private readonly EngineEventsRelay engineEventsRelay;
    private readonly List<CatSession> sessions = new();
    private bool disposed;

    /// <param name="catTool">The client that runs the core.</param>
    /// <param name="toolVersion">The client's version.</param>
    /// <param name="loggingLevel">A Serilog level, or "none" for no log file; null or empty means "none".</param>
    /// <param name="loggingPath">The folder the log file goes to; null means <see cref="PlatformFolders.LogDirectory()"/>.</param>
    /// <param name="dispatcherProxy">A GUI's dispatcher: when given, log entries are also shown through <see cref="LogEventProvider"/>.</param>
    /// <param name="formatProvider">How the GUI's log entries render their values.</param>
    public CatCoreHost(CatTool catTool, string toolVersion, string? loggingLevel, string? loggingPath = null,
        IDispatcherProxy? dispatcherProxy = null, IFormatProvider? formatProvider = null)
    {
        var logLevelParser = new LogLevelParser(string.IsNullOrEmpty(loggingLevel) ? "none" : loggingLevel,
            loggingPath ?? PlatformFolders.LogDirectory());
        LoggingSettings loggingSettings = logLevelParser.LoggingSettings;
        loggingLevelSwitch = new LoggingLevelSwitch(loggingSettings.LoggingLevel);
        logger = CreateLogger(loggingSettings, loggingLevelSwitch, dispatcherProxy, formatProvider);
        Logger.Debug("Starting CAT Core for {catTool} {toolVersion}; {loggingSettings}.", catTool, toolVersion, loggingSettings);

        try
        {
            container = BuildContainer(logger, new CatCoreHostLogging(loggingLevelSwitch));

            InstanceManager = container.Resolve<ICatInstanceManager>();
            InstanceManager.Init();

            InvocationContext = container.Resolve<IInvocationContextExtractor>().Extract(catTool, toolVersion);
            container.Resolve<ITelemetryService>().Init(InvocationContext);

            eventAggregator = container.Resolve<IEventAggregator>();
            engineEventsRelay = new EngineEventsRelay(this);
            eventAggregator.Subscribe(engineEventsRelay);
        }
        catch (Exception exception)
        {
            Logger.Fatal(exception, "CAT Core failed to start.");
            logger.Dispose();
            throw;
        }
    }

    public ILogger Logger => logger;

    public ICatInstanceManager InstanceManager { get; }

    /// <summary>
    /// How and where this process was started.
    /// </summary>
    public InvocationContext InvocationContext { get; }

    /// <summary>
    /// A new session on this host; it becomes the current one (<see cref="ICurrentSessionAccessor"/>) and the one telemetry is attributed to.
    /// </summary>
    public ICatSession CreateSession()
    {
        ObjectDisposedException.ThrowIf(disposed, this);

        CatSession session = container.Resolve<CatSession>(new TypedParameter(typeof(InvocationContext), InvocationContext));
        lock (sessions)
        {
            sessions.Add(session);
        }

        container.Resolve<ICurrentSessionAccessor>().Current = session;
        container.Resolve<ITelemetryService>().Session = session;
        return session;
    }

    public void Dispose()
    {
        if (disposed) return;
        disposed = true;

        try
        {
            eventAggregator.Unsubscribe(engineEventsRelay);
        }
        catch (Exception exception)
        {
            Logger.Debug(exception, "Failed to unsubscribe from the engine's events.");
        }

        List<CatSession> toDispose;
        lock (sessions)
        {
            toDispose = sessions.ToList();
            sessions.Clear();
        }

        foreach (CatSession session in toDispose)
        {
            session.Dispose();
        }

        container.Dispose();
        Logger.Debug("CAT Core stopped.");
        logger.Dispose();
    }

    private static Logger CreateLogger(LoggingSettings loggingSettings, LoggingLevelSwitch levelSwitch, IDispatcherProxy? dispatcherProxy,
        IFormatProvider? formatProvider)
    {
        var configuration = new LoggerConfiguration()
            .MinimumLevel.ControlledBy(levelSwitch)
            .Enrich.FromLogContext();

        // "none" writes no file; the level switch still holds Fatal for it.
        if (loggingSettings.IsLoggingTurnedOn)
        {
            Directory.CreateDirectory(loggingSettings.LoggingPath);
            configuration.WriteTo.File(
                Path.Combine(loggingSettings.LoggingPath, "cat-.log"),
                rollingInterval: RollingInterval.Day,
                shared: true,
                outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}");
        }

        if (dispatcherProxy != null)
        {
            LogEventProvider.Instance.SetDispatcher(dispatcherProxy);
            configuration.WriteTo.WpfUI(formatProvider);
        }

        return configuration.CreateLogger();
    }

    private static IContainer BuildContainer(ILogger logger, CatCoreHostLogging hostLogging)
    {
        var builder = new ContainerBuilder();

        builder.RegisterModule<UtilsModule>();
        builder.RegisterModule<ProjectsModule>();
        builder.RegisterModule<ProjectTemplatesModule>();
        builder.RegisterModule<ExecutorsModule>();
        builder.RegisterModule<ExpectationsModule>();
        builder.RegisterModule<SetsComparisonModule>();
        builder.RegisterModule<SetsMatchModule>();
        builder.RegisterModule<OutputsModule>();
        builder.RegisterModule<CommandsModule>();
        builder.RegisterModule<InstanceModule>();
        builder.RegisterModule<AuthModule>();
        builder.RegisterModule<ServicesModule>();

        // The logger belongs to the host, which disposes it after the container.
        builder.RegisterInstance(logger).As<ILogger>().ExternallyOwned();
        builder.RegisterInstance(hostLogging).AsSelf();
        builder.RegisterType<DefaultsProvider>().As<IDefaultsProvider>().SingleInstance();
        builder.RegisterType<HttpTelemetryUploader>().As<ITelemetryUploader>().SingleInstance();
        builder.RegisterType<TelemetryService>().As<ITelemetryService>().SingleInstance();
        builder.RegisterType<CurrentSessionAccessor>().As<ICurrentSessionAccessor>().SingleInstance();

        return builder.Build();
    }

    /// <summary>
    /// Hands the engine's messages on to the host's events.
    /// </summary>
    private sealed class EngineEventsRelay : IHandleAsync<ProgressMessage>, IHandleAsync<TestFinishedMessage>
    {
        private readonly CatCoreHost host;

        public EngineEventsRelay(CatCoreHost host)
        {
            this.host = host;
        }

        public Task HandleAsync(ProgressMessage message)
        {
            host.ProgressMessage?.Invoke(message.Sender, message);
            return Task.CompletedTask;
        }

        public Task HandleAsync(TestFinishedMessage message)
        {
            host.TestFinished?.Invoke(message.Sender, message);
            return Task.CompletedTask;
        }
    }
}

/// <summary>
/// The host's hold on the level of its running logger, for a session that is asked for another level.
/// </summary>
internal sealed class CatCoreHostLogging
{
    private readonly LoggingLevelSwitch loggingLevelSwitch;

    public CatCoreHostLogging(LoggingLevelSwitch loggingLevelSwitch)
    {
        this.loggingLevelSwitch = loggingLevelSwitch;
    }

    /// <summary>
    /// Changes the level of the log file and the GUI view alike; the logging folder stays the host's.
    /// </summary>
    public void SetLevel(LoggingSettings loggingSettings)
    {
        loggingLevelSwitch.MinimumLevel = loggingSettings.LoggingLevel;
    }
}
