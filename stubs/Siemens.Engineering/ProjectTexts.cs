// Stand-in for TIA Portal's Openness API (Siemens.Engineering): in-memory, for running this project without TIA Portal.
using System.Xml.Linq;
using ClosedXML.Excel;

namespace Siemens.Engineering;

public enum ProjectTextResultState { Success, Warning, Error }

public sealed record ProjectTextResult(ProjectTextResultState State, FileInfo Path);

/// <summary>
/// Project texts are the MultilingualText properties of the objects. The .xlsx has one row per
/// text: Object (names from below the project down to the owner, joined by "/"), Category (the
/// property's name, e.g. "Comment"), then one column per culture, the source language first.
/// </summary>
public partial class Project
{
    public void ExportProjectTexts(FileInfo path, Language sourceLanguage, IEnumerable<Language> targetLanguages,
        IEnumerable<TextCategory> textCategories, IEnumerable<IEngineeringObject> objects)
    {
        var cultures = targetLanguages.Prepend(sourceLanguage).Select(l => l.Culture).Distinct().ToList();
        var categories = textCategories.Select(c => c.Name).ToHashSet();
        using var book = new XLWorkbook();
        var sheet = book.AddWorksheet("Project texts");
        string[] header = ["Object", "Category", .. cultures.Select(c => c.Name)];
        for (int column = 0; column < header.Length; column++) sheet.Cell(1, column + 1).Value = header[column];
        int row = 1;
        foreach (var (key, category, text) in objects.OfType<EngineeringObject>().SelectMany(TextsBelow).Distinct())
        {
            if (categories.Count > 0 && !categories.Contains(category)) continue;
            row++;
            sheet.Cell(row, 1).Value = key;
            sheet.Cell(row, 2).Value = category;
            for (int i = 0; i < cultures.Count; i++)
                sheet.Cell(row, i + 3).Value = text.Items.FirstOrDefault(item => item.Language.Culture.Equals(cultures[i]))?.Text ?? "";
        }
        book.SaveAs(path.FullName);
    }

    /// <summary>
    /// Sets the texts of a file written by ExportProjectTexts (empty cells change nothing; the
    /// source column only when <paramref name="updateSourceLanguage"/>), and writes the log
    /// (LogEntry elements, with an .html view beside it) next to the file.
    /// </summary>
    public ProjectTextResult ImportProjectTexts(FileInfo path, bool updateSourceLanguage)
    {
        var log = new List<(string Type, string Message)>();
        var texts = TextsBelow(this).GroupBy(t => (t.Key, t.Category)).ToDictionary(g => g.Key, g => g.First().Text);
        int changed = 0;
        using (var book = new XLWorkbook(path.FullName))
        {
            var sheet = book.Worksheets.First();
            var header = sheet.Row(1).CellsUsed().Select(c => c.GetString().Trim()).ToList();
            if (header.Count < 3 || header[0] != "Object" || header[1] != "Category")
                log.Add(("Error", $"'{path.Name}' is not a project text file: its first row must read Object, Category and the languages"));
            else
            {
                var columns = header.Skip(2).Select((culture, i) => (Column: i + 3, Culture: culture,
                    Language: LanguageSettings.Languages.FirstOrDefault(l => l.Culture.Name.Equals(culture, StringComparison.OrdinalIgnoreCase)))).ToList();
                foreach (var unknown in columns.Where(c => c.Language == null))
                    log.Add(("Warning", $"Column {unknown.Column} '{unknown.Culture}' is not a language of the project - skipped"));
                foreach (var line in sheet.RowsUsed().Where(r => r.RowNumber() > 1))
                {
                    var key = (line.Cell(1).GetString(), line.Cell(2).GetString());
                    if (!texts.TryGetValue(key, out var text))
                    {
                        log.Add(("Warning", $"Row {line.RowNumber()}: the project has no {key.Item2} text of '{key.Item1}'"));
                        continue;
                    }
                    foreach (var (column, _, language) in columns)
                    {
                        var value = line.Cell(column).GetString();
                        if (language == null || value.Length == 0 || (column == 3 && !updateSourceLanguage)) continue;
                        var item = text.Items.Find(language) ?? text.Items.Add(new MultilingualTextItem { Language = language });
                        if (item.Text != value) (item.Text, changed) = (value, changed + 1);
                    }
                }
            }
        }
        log.Add(("Information", $"{changed} text(s) changed from '{path.Name}'"));
        var state = log.Any(l => l.Type == "Error") ? ProjectTextResultState.Error
            : log.Any(l => l.Type == "Warning") ? ProjectTextResultState.Warning : ProjectTextResultState.Success;
        var logFile = new FileInfo(System.IO.Path.Combine(path.DirectoryName!, System.IO.Path.GetFileNameWithoutExtension(path.Name) + "_ImportLog.xml"));
        new XDocument(new XElement("ImportLog", new XAttribute("file", path.FullName), new XAttribute("state", state),
            log.Select(l => new XElement("LogEntry", new XAttribute("type", l.Type), new XElement("Message", l.Message))))).Save(logFile.FullName);
        new XDocument(new XElement("html", new XElement("body", new XElement("h1", $"Import of project texts from {path.Name}: {state}"),
            new XElement("table", log.Select(l => new XElement("tr", new XElement("td", l.Type), new XElement("td", l.Message)))))))
            .Save(System.IO.Path.ChangeExtension(logFile.FullName, ".html"));
        return new ProjectTextResult(state, logFile);
    }

    /// <summary>Every MultilingualText property value of <paramref name="root"/> and the objects below it.</summary>
    static IEnumerable<(string Key, string Category, MultilingualText Text)> TextsBelow(EngineeringObject root) =>
        from owner in root.Descendants()
        from property in owner.Properties()
        where property.PropertyType == typeof(MultilingualText)
        let text = property.GetValue(owner) as MultilingualText
        where text != null
        select (KeyOf(owner), property.Name, text);

    static string KeyOf(EngineeringObject owner)
    {
        var names = new List<string>();
        for (var node = owner; node != null && node is not Project; node = node.Parent as EngineeringObject)
            if (node.ObjectName is { Length: > 0 } name) names.Insert(0, name);
        return string.Join("/", names);
    }
}
