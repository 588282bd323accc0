using System;
using System.Collections.ObjectModel;
using Melmedex.Utilities;

namespace Melmedex.Rsm.Utilities
{
  /// <summary>
  /// Collection of methods and properties to handle setting exception handler for unhandled exceptions.
  /// </summary>
  [AutoLoad(typeof(LogService))]
  public static class ExceptionHandling
  {

    /// <summary>
    /// Unhandled exception handler method.  Writes the message out to log
    /// </summary>
    /// <param name="sender">The sender.</param>
    /// <param name="unhandledExceptionEventArgs">The <see cref="UnhandledExceptionEventArgs"/> instance containing the event data.</param>
    public static void UnhandledExceptionHandler
    (
      object sender,
      UnhandledExceptionEventArgs unhandledExceptionEventArgs
    )
    {
      // Matches UnhandledExceptionEventHandler for AppDomain.UnhandledException. It only logs; it
      // does not keep the process from exiting when the event reports termination.
      LogService.Fatal("Unhandled Exception has occurred and the program will exit.");
      LogService.LogException(LogLevel.FATAL, (Exception) unhandledExceptionEventArgs.ExceptionObject);
    }
  }
}
