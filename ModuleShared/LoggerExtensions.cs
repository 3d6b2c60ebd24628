/*
 * Logs an exception and its inner-exception chain at Error or Debug level. For each exception it
 * writes the type name, an indexed type-and-message line and a cleaned stack trace.
 */
using System;

namespace ModuleShared
{
	public static class LoggerExtensions
	{

		public static void WriteException(this ILogger log, Exception ex)
		{
			var currentEx = ex;
			int exCount = 0;
			int maxCount = 10;
			while (currentEx != null)
			{
				// Type names have "Win32" and "Mono" replaced, so Win32Exception is logged as
				// PlatformException.
				log.Error(currentEx.GetType().Name.Replace("Win32", "Platform").Replace("Mono", "Framework"));

				//Output the type of the exception, the message and the stacktrace
				log.Error($"[{exCount}] ({currentEx.GetType().Name.Replace("Win32", "Platform").Replace("Mono", "Framework")}) : {currentEx.Message}");
				log.Error(Utilities.CleanStacktrace(currentEx.StackTrace));
				currentEx = currentEx.InnerException;
				exCount += 1;
				// Stops after 11 exceptions (indexes 0 to 10), which bounds output for very deep
				// chains.
				if (exCount > maxCount)
					break;
			}
		}

		public static void WriteExceptionDebug(this ILogger log, Exception ex)
		{
			var currentEx = ex;
			int exCount = 0;
			int maxCount = 10;
			while (currentEx != null)
			{
				log.Debug(currentEx.GetType().Name.Replace("Win32", "Platform").Replace("Mono", "Framework"));

				//Output the type of the exception, the message and the stacktrace
				log.Debug($"[{exCount}] ({currentEx.GetType().Name.Replace("Win32", "Platform").Replace("Mono", "Framework")}) : {currentEx.Message}");
				log.Debug(Utilities.CleanStacktrace(currentEx.StackTrace));
				currentEx = currentEx.InnerException;
				exCount += 1;
				if (exCount > maxCount)
					break;
			}
		}
	}
}
