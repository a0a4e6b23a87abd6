namespace IXVIVAN.meltaNex.CommonServices.Helper
{
  using IXVIVAN.meltaNex.CommonServices.Logging;
  using System;
  using System.IO;
  using System.Threading;
  using System.Threading.Tasks;

  /// <summary>
  /// Wraps file system checks that can block on unreachable network paths with a one-second limit.
  /// </summary>
  internal static class Timeout
  {
    /// <summary>
    /// Checks the existence of a file on the given path under a certain time out
    /// </summary>
    /// <param name="path">The path of the file to check for existence</param>
    /// <returns></returns>
    /// <remarks>The timeout value is 1 second.
    /// If the check does not finish in this time, the method will return true for a path on a local fixed drive and null otherwise.</remarks>
    public static bool? FileExists(string path)
    {
      return HandleTimeout(() => File.Exists(path), path, timeInSeconds, nameof(FileExists), false, printMessage: true);
    }

    /// <summary>
    /// Checks the existence of a directory on the given path under a certain time out
    /// </summary>
    /// <param name="path">The path of the directory to check for existence</param>
    /// <returns></returns>
    /// <remarks>The timeout value is 1 second.
    /// If the check does not finish in this time, the method will return the value null.</remarks>
    public static bool? DirectoryExists(string path)
    {
      return HandleTimeout(() => Directory.Exists(path), path, timeInSeconds, nameof(DirectoryExists), true, printMessage: false);
    }
    /// <summary>
    /// The one-second limit shared by both existence checks.
    /// </summary>
    private static readonly TimeSpan timeInSeconds = TimeSpan.FromSeconds(1);
    private static bool? HandleTimeout(Func<bool> doSomething, string path, TimeSpan timeout, string operationName, bool initialState, bool printMessage)
    {
      // With initialState true the wait below returns at once; with false it waits up to 500 ms
      // for the task to start.
      using (var waitHandle = new EventWaitHandle(initialState, EventResetMode.ManualReset))
      {
        var task = Task.Run(() =>
        {
          // Signals that the task has started before the possibly blocking call runs.
          waitHandle.Set();
          return doSomething();
        });

        // The 500 ms wait comes before the timeout starts, so a file check can take up to about
        // 1.5 seconds in total.
        waitHandle.WaitOne(500);

        try
        {
          if (task.Wait(timeout))
          {
            // Result is read only after a successful wait, so it does not block.
            return task.Result;
          }
        }
        catch (AggregateException ex)
        {
          // A fault in the check is treated like a timeout and goes on to the fallback below.
          Logger.Instance().Log(ICSEventId.ICS0001, nameof(Timeout) + "." + operationName, operationName + " task was cancelled due to an unhandled exception", EventKind.Technical, LogLevel.Error, ex);
        }
      }

      // True only for a local fixed drive in a file check; everything else gives null, meaning
      // unknown.
      if (SpeedUp(path, timeout, printMessage))
      {
        return true;
      }

      return null;
    }

    /// <summary>
    /// Despite its name, printMessage decides whether a local fixed drive may count as existing
    /// after a timeout.
    /// </summary>
    private static bool SpeedUp(string path, TimeSpan timeout, bool printMessage)
    {
      Logger.Instance().Log(ICSEventId.ICS0146, nameof(Timeout) + "." + nameof(HandleTimeout), $"Timeout after {timeout.TotalMilliseconds} milliseconds for path {path}", EventKind.Functional, LogLevel.Warning);

      if (!printMessage)
      {
        return false;
      }

      var pathRoot = string.Empty;
      try
      {
        pathRoot = Path.GetPathRoot(path);
      }
      catch (ArgumentException ex)
      {
        Logger.Instance().Log(ICSEventId.ICS0123, nameof(Timeout) + "." + nameof(HandleTimeout), $"Path {path} is not valid.", EventKind.Functional, LogLevel.Error, ex);
        return false;
      }

      try
      {
        // A relative path has an empty root, so DriveInfo throws and the result is false.
        if (new DriveInfo(pathRoot).DriveType == DriveType.Fixed)
        {
          Logger.Instance().Log(ICSEventId.ICSNone, nameof(Timeout) + "." + nameof(HandleTimeout), $"Path {path} is local. Unexpected timeout will be ignored.", EventKind.Functional, LogLevel.Info);
          return true;
        }
        else
        {
          return false;
        }
      }
      catch (ArgumentException)
      {
        return false;
      }
    }
  }
}
