using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using Melmedex.Utilities;

namespace Melmedex.Rsm.Utilities
{
	/// <summary>
	/// Helpers for building full traces and message lists from exceptions and for inspecting stack frames,
	/// used throughout RSM classes.
	/// </summary>
	[AutoLoad(typeof(LogService))]
	public static class Diagnostics
	{
		/// <summary>
		/// This method takes the stack trace for each inner-exception of the supplied exception and adds it
		/// to a <see cref="StringBuilder"/> for ease of printing or logging. It also detects aggregate exceptions
		/// and drills down into those as well.
		/// </summary>
		/// <param name="exception"></param>
		/// <returns></returns>
		public static string FullExceptionTrace(this Exception exception)
		{
			// A top-level aggregate gets a "--- " header and one section per inner exception. Any
			// other exception is printed innermost first. A null exception yields an empty string
			// because the chain walk never starts.
			var sb             = new System.Text.StringBuilder();
			var aggregateError = exception as AggregateException;
			if (aggregateError != null)
			{
				AddStackTraceForAggregateException(sb, aggregateError);
			}
			else
			{
				AddStackTraceForNonAggregateException(sb, exception);
			}
			return sb.ToString();
		}

		/// <summary>
		/// Utility method for finding inner-exceptions of a given type within an exception.
		/// This method will also dig into aggregate exceptions.
		/// </summary>
		/// <typeparam name="T"></typeparam>
		/// <param name="exception"></param>
		/// <param name="foundException"></param>
		/// <returns></returns>
		internal static bool FindException<T>(Exception exception, out T foundException) where T : class
		{
			var aggr = exception as AggregateException;
			if (aggr != null)
			{
				// Flatten lifts the inners of nested aggregates to one level, so the search only
				// recurses for aggregates found further down an inner exception's chain.
				var aggrFlattened = aggr.Flatten();
				return FindExceptionAggregate(aggrFlattened, out foundException);
			}
			return FindExceptionNonAggregate(exception, out foundException);
		}

		private static bool FindExceptionNonAggregate<T>(Exception exception, out T foundException) where T : class
		{
			foundException = null;
			// Walks outermost to innermost and returns the first match, so an outer exception of
			// type T wins over a deeper one. foundException is null whenever false is returned.
			for (var e = exception; e != null; e = e.InnerException)
			{
				if (e is T)
				{
					foundException = e as T;
					return true;
				}
				// Inner exceptions are searched in order. If none matches, the walk goes on to
				// this aggregate's InnerException.
				if (e is AggregateException)
				{
					if (FindExceptionAggregate(e as AggregateException, out foundException))
					{
						return true;
					}
				}
			}
			return false;
		}

		private static bool FindExceptionAggregate<T>(AggregateException aggEx, out T foundException) where T : class
		{
			foundException = null;
			foreach (var ex in aggEx.InnerExceptions)
			{
				if (FindExceptionNonAggregate(ex, out foundException))
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Utility method for classes that need the string messages from the exception's inner-exceptions.
		/// This method accounts for <see cref="AggregateException"/> that can hold multiple inner-Exceptions,
		/// which only has the default inner-exception property. This method will traverse an Aggregation Exception.
		/// </summary>
		/// <param name="exception"></param>
		/// <returns></returns>
		public static ReadOnlyCollection<string> GetAllExceptionMessages(Exception exception)
		{
			var messages       = new List<string>();
			var aggregateError = exception as AggregateException;
			if (aggregateError != null)
			{
				AddMessagesAggregateException(aggregateError, messages, 0);
			}
			else
			{
				AddMessagesNonAggregateException(exception, messages, 0);
			}
			return messages.AsReadOnly();
		}

		private static void AddMessagesNonAggregateException(Exception exception, List<string> messages, int level)
		{
			// One dash per level, then a space: level 2 gives "-- " and level 0 gives no prefix.
			var prefix = "";
			for (int i = 0; i < level; i++)
			{
				prefix += "-";
			}
			if (prefix.Length > 0)
			{
				prefix += " ";
			}
			for (var e = exception; e != null; e = e.InnerException)
			{
				// Ignore Target Invocation Exceptions, they rarely add any information
				if (e is TargetInvocationException)
				{
					continue;
				}
				if (e is AggregateException)
				{
					// The recursive call covers every inner exception, and an aggregate's
					// InnerException is its first inner one. Breaking here keeps that chain from
					// being listed twice.
					AddMessagesAggregateException(e as AggregateException, messages, ++level);
					break;
				}
				messages.Add(prefix + e.Message);
			}
		}

		private static void AddMessagesAggregateException(AggregateException exception, List<string> messages, int level)
		{
			// Flatten to get all the inner exceptions 
			var flat = exception.Flatten();
			foreach (var innerException in flat.InnerExceptions)
			{
				AddMessagesNonAggregateException(innerException, messages, level);
			}
		}

		/// <summary>
		/// This method is responsible for walking an Aggregate Exception's InnerExceptions recursively and building a stack
		/// trace. Nested aggregate exceptions are preceded by one dash per-nested level.
		/// </summary>
		/// <param name="sb">String builder to append to</param>
		/// <param name="exception">The aggregate exception with which to retrieve inner exceptions for</param>
		private static void AddStackTraceForAggregateException(System.Text.StringBuilder sb, AggregateException exception)
		{
			// Nested aggregates are not flattened here. Each one writes its own header and stack
			// trace before its inners.
			sb.Append("--- ");
			sb.AppendLine(string.Format("{0}: {1}", exception.GetType(), exception.Message));
			sb.AppendLine(exception.StackTrace);
			foreach (var innerException in exception.InnerExceptions)
			{
				if (innerException is AggregateException) // flatten whenever possible
				{
					AddStackTraceForAggregateException(sb, innerException as AggregateException);
				}
				else
				{
					sb.Append("--- ");
					AddStackTraceForNonAggregateException(sb, innerException);
				}
			}
		}

		/// <summary>
		/// Method that iterates an exception, and it's inner exceptions and concatenates together a full trace
		/// to simply formatting and grokking the error.
		/// </summary>
		/// <param name="sb">The string builder.</param>
		/// <param name="exception">The exception.</param>
		private static void AddStackTraceForNonAggregateException(System.Text.StringBuilder sb, Exception exception)
		{
			var all = new List<Exception>();
			for (var e = exception; e != null; e = e.InnerException)
			{
				all.Add(e);
			}
			// Reversed so the root cause comes first and each outer wrapper follows after a "--- "
			// separator.
			all.Reverse();
			var first = true;
			foreach (var e in all)
			{
				if (first)
				{
					first = false;
				}
				else
				{
					sb.Append("--- ");
				}
				AddInfoForException(sb, e);
			}
		}

		private static void AddInfoForException(System.Text.StringBuilder sb, Exception exception)
		{
			sb.AppendLine(string.Format("{0}: {1}", exception.GetType(), exception.Message));
			// Loader exceptions name the types that failed to load. This branch writes them and
			// its own call stack instead of the attributed members below.
			if (exception is ReflectionTypeLoadException)
			{
				GetDebugByExceptionType(sb, exception as ReflectionTypeLoadException);
				return;
			}
			if (exception is AggregateException)
			{
				AddStackTraceForAggregateException(sb, exception as AggregateException);
				return;
			}
			// Only public members are found, inherited ones included. A getter that throws makes
			// the whole trace call throw.
			foreach (var info in from memberInfo in exception.GetType().GetFields()
													 where memberInfo.GetCustomAttributes(typeof(IncludeInTraceAttribute), true).Length > 0
													 select memberInfo)
			{
				sb.AppendLine(string.Format("{0}: {1}", info.Name, info.GetValue(exception)));
			}
			foreach (var info in from memberInfo in exception.GetType().GetProperties()
													 where memberInfo.GetCustomAttributes(typeof(IncludeInTraceAttribute), true).Length > 0
													 select memberInfo)
			{
				sb.AppendLine(string.Format("{0}: {1}", info.Name, info.GetValue(exception, null)));
			}
			// best guess on that exception has.
			sb.AppendLine(exception.StackTrace);
		}

		/// <summary>
		/// Retrieves info for a reflection exception.
		/// </summary>
		/// <param name="debugString"></param>
		/// <param name="exception"></param>
		private static void GetDebugByExceptionType(System.Text.StringBuilder debugString, ReflectionTypeLoadException exception)
		{
			debugString.AppendLine("Detail:");
			foreach (Exception ex in exception.LoaderExceptions)
			{
				debugString.Append("  ");
				debugString.AppendLine(ex.Message);
			}
			debugString.AppendLine("Call stack:");
			debugString.AppendLine(exception.StackTrace);
		}

		/// <summary>
		/// Inspects all frames in the execution flow, and find the earliest frame that is
		/// not contained in the given set of namespaces (and/or methods). Namespaces can
		/// be specified in any level, from the full namespace to the method name.
		/// </summary>
		/// <param name="skipFrames">The number of frames to skip during the initial inspection.</param>
		/// <param name="namespacesAndMethodsToIgnore">The namespaces and methods to ignore.</param>
		/// <returns></returns>
		public static StackFrame FirstInterestingFrame(uint skipFrames, params string[] namespacesAndMethodsToIgnore)
		{
			// Passing true asks for file and line info where symbols exist. Frame 0 is this
			// method, so the search starts at 1 + skipFrames.
			var currentStackTrace = new StackTrace(true);
			for (int idx = 1 + (int)skipFrames; idx < currentStackTrace.FrameCount; idx++)
			{
				StackFrame currentStackFrame = currentStackTrace.GetFrame(idx);
				bool interestingFrame        = true;
				string currentNamespace      = currentStackFrame.GetMethod().DeclaringType.Namespace;
				if (namespacesAndMethodsToIgnore != null)
				{
					foreach (string namespaceOrClassName in namespacesAndMethodsToIgnore)
					{
						// An entry matches only a frame's exact namespace or exact method name; a
						// parent namespace does not match.
						if (currentNamespace == namespaceOrClassName)
						{
							interestingFrame = false;
						}
						if (currentStackFrame.GetMethod().Name == namespaceOrClassName)
						{
							interestingFrame = false;
						}
					}
				}
				// Framework frames are always skipped: "System" and its child namespaces, but not
				// names such as "SystemX".
				if (currentNamespace == "System" || (currentNamespace != null && currentNamespace.StartsWith("System.")))
				{
					interestingFrame = false;
				}
				if (interestingFrame)
				{
					return currentStackFrame;
				}
			}
			// When every frame is filtered out, the first frame after the skipped ones is
			// returned. If skipFrames runs past the stack, frame 1 is used.
			return 1 + skipFrames < currentStackTrace.FrameCount ? currentStackTrace.GetFrame((int)(1 + skipFrames)) : currentStackTrace.GetFrame(1);
		}

		/// <summary>
		/// Retrieves the name of the file, method and line number of the file from a given stack frame.
		/// </summary>
		/// <param name="frame">The frame.</param>
		/// <returns>Formatted string containing the file, method name and line number.</returns>
		public static string MessageOriginFromStackFrame(StackFrame frame)
		{
			var sb = new System.Text.StringBuilder();
			// Output is "file(line,col)", "file(line)" or "file" depending on which numbers are
			// known (0 means unknown), e.g. "Job.cs(42,7)". Without a file name it falls back to
			// the declaring type's full name and the method name.
			if (frame.GetFileName() != null)
			{
				sb.Append(frame.GetFileName());
				if (frame.GetFileLineNumber() != 0)
				{
					sb.AppendFormat("({0}", frame.GetFileLineNumber());
					if (frame.GetFileColumnNumber() != 0)
					{
						sb.AppendFormat(",{0})", frame.GetFileColumnNumber());
					}
					else
					{
						sb.Append(")");
					}
				}
			}
			else
			{
				sb.AppendFormat("{0}.{1}", frame.GetMethod().DeclaringType.FullName, frame.GetMethod().Name);
			}
			return sb.ToString();
		}

		/// <summary>
		/// Adds fields or properties decorated with this attribute will be
		/// added to exceptions' FullExceptionTrace.
		/// </summary>
		[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
		public class IncludeInTraceAttribute : Attribute
		{
		}
	}
}
