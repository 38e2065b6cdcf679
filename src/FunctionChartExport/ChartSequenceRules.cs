using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace FunctionChartExport
{
    /// <summary>The run sequence of the charts: their order, the task each runs in, and how TIA Portal changed them.</summary>
    internal static class ChartSequenceRules
    {
        /// <summary>The elements in the run order given by name; names it does not hold keep their order after them.</summary>
        internal static List<XElement> Ordered(IEnumerable<XElement> elements, Func<XElement, string> key, IReadOnlyList<string> runOrder)
        {
            int Rank(XElement e) => runOrder?.Contains(key(e)) == true ? runOrder.ToList().IndexOf(key(e)) : int.MaxValue;
            return elements.OrderBy(Rank).ToList();
        }

        /// <summary>What changed for the charts that were there before: their order and their tasks; null when nothing did.</summary>
        internal static string DescribeSequenceChange(IReadOnlyList<string> before, IReadOnlyList<string> after,
            IReadOnlyDictionary<string, string> tasksBefore, IReadOnlyDictionary<string, string> tasksAfter)
        {
            var was = before.Where(after.Contains).ToList();
            var now = after.Where(before.Contains).ToList();
            var changes = new List<string>();
            if (!was.SequenceEqual(now))
                changes.Add("the order " + string.Join(", ", was) + " became " + string.Join(", ", now));
            foreach (string chart in now)
                if (tasksBefore.TryGetValue(chart, out string task) && tasksAfter.TryGetValue(chart, out string taskNow) && task != taskNow)
                    changes.Add(chart + " moved from task " + task + " to " + taskNow);
            return changes.Count > 0 ? string.Join("; ", changes) : null;
        }

        internal static string DescribeTaskChange(string chart, string task) =>
            task == null ? "TIA Portal runs the new chart " + chart + " in no task - give it one in Charts > Chart sequence & extras."
                : "TIA Portal runs the new chart " + chart + " in task " + task + " - check its place in Charts > Chart sequence & extras.";

        /// <summary>The task reference of the run sequence entry in a chart document, for the line of a message.</summary>
        internal static XElement FindTaskElement(XDocument document) =>
            document?.Root?.Descendants(ChartXmlWriter.Name("Statement")).Elements(ChartXmlWriter.Name("LinkList")).Elements(ChartXmlWriter.Name("AssociatedTask")).FirstOrDefault();

        /// <summary>The task of every chart with a run sequence entry, by chart name.</summary>
        internal static Dictionary<string, string> ReadProperties(XDocument document)
        {
            var tasks = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (XElement task in document.Descendants(ChartXmlWriter.Name("Task")))
                tasks.TryAdd((string)task.Attribute("ID") ?? "", (string)task.Attribute("Name") ?? "");
            var result = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (XElement statement in document.Descendants(ChartXmlWriter.Name("Statement")))
            {
                string target = ((string)statement.Element(ChartXmlWriter.Name("LinkList"))?.Element(ChartXmlWriter.Name("AssociatedTask"))?.Attribute("TargetID") ?? "").TrimStart('#');
                if (tasks.TryGetValue(target, out string name))
                    result.TryAdd((string)statement.Attribute("Name") ?? "", name);
            }
            return result;
        }
    }
}
