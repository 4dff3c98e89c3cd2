using OBVATO.Cat.Core.Instance.Limitations;

namespace OBVATO.Cat.Core.Exceptions;

public class CatException : Exception
{
  public string TelemetryMessage { get; set; }

  /// <summary>
  /// Leaves TelemetryMessage null.
  /// </summary>
  public CatException()
  {
  }

  /// <summary>
  /// Leaves TelemetryMessage null, as the parameterless constructor does.
  /// </summary>
  public CatException(string message) : base(message)
  {
  }

  /// <summary>
  /// The telemetry text is kept apart from the message, so the two can differ.
  /// </summary>
  public CatException(string message, string telemetryMessage) : base(message) => TelemetryMessage = telemetryMessage;


  public CatException(string message, string telemetryMessage, Exception inner) : base(message, inner) => TelemetryMessage = telemetryMessage;

  /// <summary>
  /// A CatException whose message is safe to report as it is: the message is also used as its
  /// TelemetryMessage.
  /// </summary>
  public static CatException Safe(string safeMessage) =>
    new(safeMessage, safeMessage);

  /// <summary>A Safe CatException carrying the exception that caused it.</summary>
  public static CatException Safe(string safeMessage, Exception inner) =>
    new(safeMessage, safeMessage, inner);
}

public sealed class ChecksUnavailableException : CatException
{
  public const string UserMessage =
    "CAT cannot reach CAT Portal and has no record of today's checks on this machine. " +
    "Connect to the internet and run the tests again.";

  /// <summary>
  /// The telemetry text is fixed and differs from the message shown to the user.
  /// </summary>
  public ChecksUnavailableException() : base(UserMessage, "Checks unavailable: portal unreachable and the checks file is not valid.")
  {
  }
}

public class ExecutingTestsException : CatException
{
  /// <summary>
  /// Every subclass here sets a fixed stage label as its telemetry text, whatever the message says.
  /// </summary>
  public ExecutingTestsException(string message, Exception exception) : base(message, "Executing tests.", exception)
  {
  }
}

public class LoadDataSourcesException : CatException
{
  public LoadDataSourcesException(string message, Exception exception) : base(message, "Loading Data Sources definitions.", exception)
  {
  }
}

public class LoadNamedSetsException : CatException
{
  public LoadNamedSetsException(string message, Exception exception) : base(message, "Loading data to Named Sets.", exception)
  {
  }
}

public class LoadTestsException : CatException
{
  public LoadTestsException(string message, Exception exception) : base(message, "Loading Test definitions.", exception)
  {
  }
}

public class PlanLimitExceededException : CatException
{
  // `breaches` keeps the typed values of the limits that were exceeded; `message` and
  // `telemetryMessage` are already assembled text.
  public PlanLimitExceededException(string message, string telemetryMessage, IReadOnlyList<PlanLimitBreach> breaches)
    : base(message, telemetryMessage)
  {
    // Stored as given; one exception may carry several breaches.
    Breaches = breaches;
  }

  public IReadOnlyList<PlanLimitBreach> Breaches { get; }
}

public class ProjectFileException : CatException
{
  /// <summary>
  /// The inner exception defaults to null when none is given.
  /// </summary>
  public ProjectFileException(string projectFilePath, string message, Exception exception = default) :
    base(message, "Opening the project file.", exception) => ProjectFilePath = projectFilePath;

  public string ProjectFilePath { get; set; }
}
