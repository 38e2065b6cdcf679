using System;
using System.Collections.Generic;

namespace FunctionChartExport
{
    internal static class ExceptionFormatter
    {
        /// <summary>
        /// A short text of an exception: its message, then the messages of its inner exceptions,
        /// one a line, so the first line is the outer message.
        /// </summary>
        internal static string Format(Exception ex)
        {
            var lines = new List<string>();
            for (Exception e = ex; e != null; e = e.InnerException)
                lines.Add(e.Message);
            return string.Join(Environment.NewLine, lines);
        }
    }
}
