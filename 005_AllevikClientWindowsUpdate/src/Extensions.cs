/*
 * Formats an exception and its inner exceptions as indented text for a log. A local recursive
 * function follows the InnerException chain at one indent level. On reaching an AggregateException
 * it recurses into each inner exception one level deeper and stops following that chain. Entries
 * are joined with blank lines, and a regex then shortens the source paths in the stack traces.
 */
namespace Allevik.Client.Windows.Update {
  using System;
  using System.Collections.Generic;
  using System.Text.RegularExpressions;

  public static class Extensions {
    public static string GetDetails(this Exception exception) {
      // The delegate starts as null so that the lambda assigned below can call itself.
      Func<Exception, int, string> getDetails = null;

      getDetails = (Exception ex, int indent) => {
        var lines = new List<string>();
        var isFirst = true;
        while (ex != null) {
          // Each level adds three spaces, so indent 2 gives six spaces.
          var indentStr = new string(' ', indent * 3);
          if (string.IsNullOrWhiteSpace(ex.StackTrace) == false) {
            // Replacing each newline re-indents the stack trace and multi-line messages to match
            // their entry, and "-- " marks only the first exception of a chain.
            lines.Add((indentStr + (isFirst ? "-- " : "   ") + ex.GetType().Name + ": " + ex.Message + Environment.NewLine + ex.StackTrace).Replace("\n", "\n" + indentStr));
          }
          else {
            lines.Add((indentStr + (isFirst ? "-- " : "   ") + ex.GetType().Name + ": " + ex.Message).Replace("\n", "\n" + indentStr));
          }
          var aggregate = ex as AggregateException;
          if (aggregate != null) {
            foreach (var e in aggregate.InnerExceptions) {
              lines.Add(getDetails(e, indent + 1));
            }
            // An aggregate's InnerException is its first inner exception, which was just printed,
            // so following it would repeat it.
            break;
          }
          else {
            ex = ex.InnerException;
            isFirst = false;
          }
        }
        return string.Join(string.Format("{0}{0}", Environment.NewLine), lines);
      };

      // Shortens stack-trace source paths to the part after a Photon or Allevik folder.
      return Regex.Replace(getDetails(exception, 0), @"in .*\\(Photon|Allevik)\\(?<path>.*).cs", "in ${path}.cs", RegexOptions.IgnoreCase);
    }
  }
}
