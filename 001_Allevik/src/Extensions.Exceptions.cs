using System;
using System.Collections.Generic;

namespace Allevik
{
	public static partial class Extensions
	{
		/// <summary>
		/// The exception and its inner exceptions, each with its type, message and stack trace,
		/// separated by a blank line; an aggregate's inner exceptions are indented below it.
		/// </summary>
		public static string GetDetails(this Exception exception)
		{
			return GetDetails(exception, 0);
		}

		private static string GetDetails(Exception exception, int indent)
		{
			var lines = new List<string>();
			var indentText = new string(' ', indent * 3);
			for (var isFirst = true; exception != null; exception = exception.InnerException, isFirst = false)
			{
				var text = indentText + (isFirst ? "-- " : "   ") + exception.GetType().Name + ": " + exception.Message;
				if (!string.IsNullOrWhiteSpace(exception.StackTrace))
				{
					text += Environment.NewLine + exception.StackTrace;
				}
				lines.Add(text.Replace("\n", "\n" + indentText));
				if (exception is AggregateException aggregate)
				{
					foreach (var inner in aggregate.InnerExceptions)
					{
						lines.Add(GetDetails(inner, indent + 1));
					}
					break;
				}
			}
			return string.Join(Environment.NewLine + Environment.NewLine, lines);
		}
	}
}
