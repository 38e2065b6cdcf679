/*
 * Reads a project's language setup and moves its project texts into and out of spreadsheet files
 * through the engineering API. Each public method does its work in a thread-pool task and returns
 * an anonymous object with a success flag, either result data or an error string, and a list of
 * ExportMessage entries; exceptions are turned into that same shape. Export resolves a source
 * language and target languages with ResolveLanguage, gathers text categories and device objects
 * with the private helpers, and writes one file through AtomicFileWriter. Import passes a file to
 * the project and turns the LogSummary of its log into messages.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Globalization;
using System.Threading.Tasks;
using Siemens.Engineering;
using Siemens.Engineering.HW;
using App.MultiLingual;
using TiaOpennessWrapper.Models;

namespace HmiExport
{
    /// <summary>
    /// Holds no state: every method takes the project as a parameter, so one instance can serve any
    /// project.
    /// </summary>
    public class ProjectTextService
    {
        // ============ PROJECT LANGUAGES / PROJECT TEXTS ============

        /// <summary>
        /// Resolves a culture name (e.g. "en-US") to a project language, preferring the active languages.
        /// </summary>
        private static Language ResolveLanguage(LanguageSettings settings, string cultureName)
        {
            CultureInfo culture;
            // GetCultureInfo throws CultureNotFoundException for a culture name it does not know;
            // that case is mapped to null so callers can report the name as not being a project
            // language instead of failing.
            try
            {
                culture = CultureInfo.GetCultureInfo(cultureName);
            }
            catch (CultureNotFoundException)
            {
                return null;
            }
            // The active list is searched first, so a culture that is both active and listed comes
            // back as the active entry. The full Languages list is searched only when the culture
            // is not active, and a valid culture the project lacks yields null.
            var active = settings.ActiveLanguages.Find(culture);
            return active ?? settings.Languages.Find(culture);
        }

        /// <summary>
        /// Returns the project's text categories.
        /// </summary>
        private static List<TextCategory> GetProjectTextCategories(Project project)
        {
            var result = new List<TextCategory>();
            // Enumeration failures are swallowed, so the caller gets whatever categories were read
            // before the failure, possibly an empty list.
            try
            {
                foreach (TextCategory tc in project.TextCategories)
                {
                    result.Add(tc);
                }
            }
            catch { }
            return result;
        }

        /// <summary>
        /// Returns all exportable engineering objects of the project: devices, nested device groups and devices in the ungrouped group.
        /// </summary>
        private static List<IEngineeringObject> GetProjectExportObjects(Project project)
        {
            var result = new List<IEngineeringObject>();
            // Top-level devices are read outside any try, so a failure here propagates to the
            // caller's catch, unlike the group and ungrouped steps below.
            foreach (Device device in project.Devices)
            {
                result.Add(device);
            }
            try
            {
                // Each top-level group is walked recursively, so devices in nested subgroups are
                // included too.
                foreach (DeviceUserGroup group in project.DeviceGroups)
                {
                    AddDevicesFromGroup(group, result);
                }
            }
            catch { }
            try
            {
                // The null-conditional guards against both a missing ungrouped group and a missing
                // Devices collection.
                if (project.UngroupedDevicesGroup?.Devices != null)
                {
                    foreach (Device device in project.UngroupedDevicesGroup.Devices)
                    {
                        result.Add(device);
                    }
                }
            }
            catch { }
            return result;
        }

        /// <summary>
        /// Adds the group's own devices first, then recurses into each subgroup found at runtime.
        /// </summary>
        private static void AddDevicesFromGroup(DeviceGroup group, List<IEngineeringObject> result)
        {
            foreach (Device device in group.Devices)
            {
                result.Add(device);
            }
            try
            {
                // Subgroups are read through a property named "Groups" looked up by reflection; if
                // the runtime type has no such property, GetProperty returns null and recursion
                // stops at this level.
                var subGroupsProperty = group.GetType().GetProperty("Groups");
                var subGroups = subGroupsProperty?.GetValue(group) as System.Collections.IEnumerable;
                if (subGroups != null)
                {
                    foreach (object subGroup in subGroups)
                    {
                        // Items that are not a DeviceGroup are ignored.
                        if (subGroup is DeviceGroup nested)
                        {
                            AddDevicesFromGroup(nested, result);
                        }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Builds a TiaProjectLanguageSettings listing every project language with an active flag,
        /// plus the editing and reference culture names, each null when unset.
        /// </summary>
        public Task<object> GetLanguageSettingsAsync(Project currentProject)
        {
            return Task.Run(() =>
            {
                var messages = new List<ExportMessage>();
                try
                {
                    if (currentProject == null)
                        return (object)new { success = false, error = "No project selected", messages = messages };

                    var settings = currentProject.LanguageSettings;

                    // Active language cultures lookup
                    var activeCultures = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    // Active culture names go into a case-insensitive set, so each language's
                    // IsActive check below is a single lookup.
                    foreach (Language active in settings.ActiveLanguages)
                    {
                        activeCultures.Add(active.Culture.Name);
                    }

                    var languages = new TiaProjectLanguageSettings
                    {
                        EditingLanguage = settings.EditingLanguage?.Culture.Name,
                        ReferenceLanguage = settings.ReferenceLanguage?.Culture.Name
                    };

                    foreach (Language language in settings.Languages)
                    {
                        languages.Languages.Add(new TiaLanguageInfo
                        {
                            Culture = language.Culture.Name,
                            DisplayName = language.Culture.DisplayName,
                            IsActive = activeCultures.Contains(language.Culture.Name)
                        });
                    }

                    return (object)new { success = true, languages = languages, messages = messages };
                }
                catch (Exception ex)
                {
                    // The full exception text goes into the message detail, while the returned
                    // error carries only the message.
                    messages.Add(ExportMessage.Error("ProjectLanguages", "Languages", ex.Message, ex.ToString()));
                    return (object)new { success = false, error = ex.Message, messages = messages };
                }
            });
        }

        /// <summary>
        /// Exports texts from one source language into a single xlsx file for all resolved targets.
        /// With overwrite false, an existing file is left untouched and the call still reports
        /// success.
        /// </summary>
        public Task<object> ExportProjectTextsAsync(Project currentProject, string outputDirectory, string sourceLanguage, string[] targetLanguages, bool overwrite = true)
        {
            return Task.Run(() =>
            {
                var messages = new List<ExportMessage>();
                try
                {
                    if (currentProject == null)
                        return (object)new { success = false, error = "No project selected", messages = messages };

                    var languageSettings = currentProject.LanguageSettings;

                    // Resolve source language (default: project reference language)
                    Language source = string.IsNullOrWhiteSpace(sourceLanguage)
                        ? languageSettings.ReferenceLanguage
                        : ResolveLanguage(languageSettings, sourceLanguage);

                    // A null source has two causes: no reference language when sourceLanguage is
                    // blank, or an unresolvable name otherwise; the error text tells them apart.
                    if (source == null)
                        return (object)new { success = false, error = string.IsNullOrWhiteSpace(sourceLanguage) ? "Project has no reference language set" : "Source language '" + sourceLanguage + "' is not a project language", messages = messages };

                    // Resolve target languages (default: all active project languages)
                    var targets = new List<Language>();
                    // Explicit targets that cannot be resolved become warnings, not errors:
                    // "en-US" plus an unknown name exports en-US only. A null or empty array falls
                    // back to all active languages.
                    if (targetLanguages != null && targetLanguages.Length > 0)
                    {
                        foreach (string culture in targetLanguages)
                        {
                            Language target = ResolveLanguage(languageSettings, culture);
                            if (target == null)
                            {
                                messages.Add(ExportMessage.Warning("ProjectTexts", "Language", "Target language '" + culture + "' is not a project language - skipped"));
                                continue;
                            }
                            targets.Add(target);
                        }
                    }
                    else
                    {
                        foreach (Language language in languageSettings.ActiveLanguages)
                        {
                            targets.Add(language);
                        }
                    }

                    // If every requested target was skipped, or no language is active, the export
                    // stops and any skip warnings stay in messages.
                    if (targets.Count == 0)
                        return (object)new { success = false, error = "No target languages available for export", messages = messages };

                    Directory.CreateDirectory(outputDirectory);
                    var targetNames = new List<string>();
                    foreach (Language t in targets) targetNames.Add(t.Culture.Name);

                    var writtenFiles = new List<string>();
                    // The name depends only on the source culture, e.g. "de-DE" gives
                    // ProjectTexts_de-DE.xlsx. Exports with the same source but different targets
                    // therefore use the same path.
                    string exportFile = Path.Combine(outputDirectory, "ProjectTexts_" + source.Culture.Name + ".xlsx");

                    // This branch leaves writtenFiles empty, so the result reports alreadyExists
                    // true and file null.
                    if (File.Exists(exportFile) && !overwrite)
                    {
                        messages.Add(ExportMessage.Info("ProjectTexts", "ProjectTexts", "File already exists - skipped"));
                    }
                    else
                    {
                        // Build explicit category/object lists up front.
                        var categories = GetProjectTextCategories(currentProject);
                        // Categories and objects are collected before the write, so the delegate
                        // below only performs the export call.
                        var objects = GetProjectExportObjects(currentProject);

                        AtomicFileWriter.WriteFileAtomically(exportFile, delegate(FileInfo file)
                        {
                            // The project writes to the FileInfo handed over by AtomicFileWriter,
                            // not directly to exportFile.
                            currentProject.ExportProjectTexts(file, source, targets, categories, objects);
                        });

                        // Reached only after WriteFileAtomically returns; an exception skips the
                        // success record and goes to the catch.
                        writtenFiles.Add(exportFile);
                        messages.Add(ExportMessage.Success("ProjectTexts", "ProjectTexts", exportFile, "Exported project texts (" + source.Culture.Name + " -> " + string.Join(", ", targetNames) + ")"));
                    }

                    // At most one file is written, so primaryFile is that file or null.
                    string primaryFile = writtenFiles.Count > 0 ? writtenFiles[0] : null;
                    return (object)new { success = true, alreadyExists = writtenFiles.Count == 0, file = primaryFile, filesWritten = writtenFiles, sourceLanguage = source.Culture.Name, targetLanguages = targetNames, messages = messages };
                }
                catch (Exception ex)
                {
                    messages.Add(ExportMessage.Error("ProjectTexts", "ProjectTexts", ex.Message, ex.ToString()));
                    return (object)new { success = false, error = ex.Message, messages = messages };
                }
            });
        }

        /// <summary>
        /// Imports project texts from one file; replace is passed unchanged to ImportProjectTexts.
        /// </summary>
        public Task<object> ImportProjectTextsAsync(Project currentProject, string file, bool replace = false)
        {
            return Task.Run(() =>
            {
                var messages = new List<ExportMessage>();
                try
                {
                    if (currentProject == null)
                        return (object)new { success = false, error = "No project selected", messages = messages };

                    // Checked before the API call so a missing file gives a readable error instead
                    // of an exception.
                    if (!File.Exists(file))
                        return (object)new { success = false, error = "File not found: " + file, messages = messages };

                    var result = currentProject.ImportProjectTexts(new FileInfo(file), replace);

                    string stateText = result.State.ToString();
                    // Only the Error state counts as failure; a Warning state still reports
                    // success.
                    bool success = result.State != ProjectTextResultState.Error;

                    string originalFile = null;
                    // Reading result.Path may yield null or throw; either way originalFile stays
                    // null before it is passed to LogSummary.Load.
                    try { originalFile = result.Path?.FullName; } catch { }
                    var log = LogSummary.Load(originalFile);

                    if (success)
                    {
                        // The warning case takes its count from the log and points to
                        // log.ViewPath, falling back to the import file.
                        messages.Add(result.State == ProjectTextResultState.Warning
                            ? ExportMessage.Warning("ProjectTexts", "ProjectTexts", string.Format("Imported project texts with {0} warning(s)", log.WarningCount()), null, log.ViewPath ?? file)
                            : ExportMessage.Success("ProjectTexts", "ProjectTexts", file, "Imported project texts from " + Path.GetFileName(file)));
                    }
                    else
                    {
                        messages.Add(ExportMessage.Error("ProjectTexts", "ProjectTexts", "Import of project texts failed (state: " + stateText + ")", null, log.ViewPath ?? file));
                    }

                    // After the summary message, each log entry group becomes its own error or
                    // warning message, chosen by IsError.
                    foreach (LogSummary.LogMessageGroup line in log.Entries())
                    {
                        messages.Add(line.IsError()
                            ? ExportMessage.Error("ProjectTexts", "ProjectTexts", line.Summary())
                            : ExportMessage.Warning("ProjectTexts", "ProjectTexts", line.Summary()));
                    }
                    // The first error entry's message is appended to the error text: state Error
                    // with message "X" gives "Project texts import finished with state: Error -
                    // X".
                    string errorText = log.Entries().FirstOrDefault(m => m.IsError())?.Message();

                    // The fields take log values as named here: possibleSettings from
                    // WarningCount, usedSettings from ErrorCount, and sourceLanguages from the
                    // entry summaries; error is null on success.
                    return (object)new { success = success, state = stateText, file = file, originalFile = log.ViewPath, possibleSettings = log.WarningCount(), usedSettings = log.ErrorCount(), sourceLanguages = log.Entries().Select(m => m.Summary()).ToList(), error = success ? null : "Project texts import finished with state: " + stateText + (errorText != null ? " - " + errorText : ""), messages = messages };
                }
                catch (Exception ex)
                {
                    // Exceptions from ImportProjectTexts or from reading the log end here,
                    // replacing any messages built so far with one error result.
                    messages.Add(ExportMessage.Error("ProjectTexts", "ProjectTexts", ex.Message, ex.ToString()));
                    return (object)new { success = false, error = ex.Message, messages = messages };
                }
            });
        }
    }
}
