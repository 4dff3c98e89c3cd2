using System.Data.Common;

using DuckDB.NET.Data;

using Humanizer;

namespace OBVATO.Cat.Core.Providers.DuckDB;


/// <summary>
/// Cancels a DuckDB statement once its timeout has elapsed, throwing a
/// TimeoutException.
/// </summary>
/// <remarks>
/// A background thread waits on a <see cref="ManualResetEventSlim"/> that is set
/// once the statement is over. When the timeout passes first, the command is
/// cancelled, and the cancellation reaches the caller as a TimeoutException.
/// </remarks>
public static class DuckDbCancelTimer
{
  /// <summary>
  /// Executes the command and returns a reader opened with
  /// <see cref="DuckDBCommand.ExecuteReader()"/>, cancelling the command once
  /// the timeout has elapsed. A timeout of zero or less runs the command with
  /// no timeout.
  /// </summary>
  /// <remarks>
  /// <paramref name="advanceToLastResult"/> advances the reader to its last
  /// result before returning, so that every statement of a multi-statement
  /// batch runs while the timeout still applies.
  /// </remarks>
  public static DbDataReader ExecuteReader(DuckDBCommand command, Int32 timeoutInSeconds, Boolean advanceToLastResult = false)
  {
    // No timeout: the command runs as it is.
    if (timeoutInSeconds <= 0)
    {
      return Execute(command, advanceToLastResult);
    }

    // Guards finished and the cancel, so Cancel is never called once Execute has given its reader
    // back.
    Object gate = new();
    Boolean finished = false;
    Boolean timedOut = false;

    var statementOver = new ManualResetEventSlim(false);

    var worker = new Thread(() =>
    {
      try
      {
        // Signalled when the statement is over before the timeout.
        if (statementOver.Wait(TimeSpan.FromSeconds(timeoutInSeconds)))
        {
          return;
        }

        lock (gate)
        {
          if (finished)
          {
            // The query completed between the wait and this lock: leave its reader alone.
            return;
          }

          // Set before the Cancel, so the OperationCanceledException it surfaces
          // in the caller is already known to be the timeout.
          timedOut = true;

          try
          {
            command.Cancel();
          }
          catch
          {
            // A cancel that fails leaves the statement to finish on its own.
          }
        }
      }
      catch
      {
        // A worker thread has no caller to pass the exception to.
      }
      finally
      {
        // The worker alone disposes the event; the Set in the caller can find it disposed and
        // catches that.
        statementOver.Dispose();
      }
    })
    {
      // A background thread does not keep the process alive while it waits out a timeout.
      IsBackground = true,
      Name = "CAT DuckDB query timeout"
    };

    worker.Start();

    try
    {
      return Execute(command, advanceToLastResult);
    }
    catch (OperationCanceledException) when (Volatile.Read(ref timedOut))
    {
      throw new TimeoutException($"The query did not finish within {"second".ToQuantity(timeoutInSeconds)} (Timeout).");
    }
    finally
    {
      lock (gate)
      {
        // Set under the same lock the worker checks, so from here on the worker cannot cancel.
        finished = true;
      }

      // The statement is over one way or another: wake the worker, or it waits
      // out the whole timeout.
      try
      {
        statementOver.Set();
      }
      catch (ObjectDisposedException)
      {
        // The worker has already disposed it, and has gone.
      }
    }
  }

  private static DbDataReader Execute(DuckDBCommand command, Boolean advanceToLastResult)
  {
    DuckDBDataReader reader = command.ExecuteReader();

    if (advanceToLastResult == false)
    {
      return reader;
    }

    // The results are walked here, while the command can still be cancelled.
    try
    {
      // Each NextResult runs the next statement of the batch, so errors and the timeout come up
      // inside this call.
      while (reader.NextResult())
      {
      }

      return reader;
    }
    catch
    {
      // The caller never gets the reader, so it is disposed here.
      reader.Dispose();
      throw;
    }
  }
}
