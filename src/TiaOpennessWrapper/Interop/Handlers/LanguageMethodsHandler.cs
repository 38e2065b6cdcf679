/*
 * Routes language, project-text and graphics requests to a TiaProjectService fetched through the
 * supplied delegate on every call. Each handler asks TiaConnectionGuard for the service first. If
 * that fails, it returns the guard's error object as an already completed task rather than
 * throwing. Otherwise it reads named values from the dynamic parameter bag and returns the
 * service's task unchanged.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;
using HmiExport;

namespace TiaOpennessWrapper.Interop.Handlers
{
    internal class LanguageMethodsHandler
    {
        /// <summary>
        /// Its result is not stored, so each request sees whatever service the delegate currently
        /// yields, which may be null as the type allows.
        /// </summary>
        private readonly Func<TiaProjectService?> _getService;

        internal LanguageMethodsHandler(Func<TiaProjectService?> getService)
        {
            _getService = getService;
        }

        internal Task<object?> GetProjectLanguages(dynamic parameters)
        {
            if (!TiaConnectionGuard.TryGetService(_getService(), out var svc, out var err))
                return Task.FromResult<object?>(err);
            return svc!.GetProjectLanguagesAsync();
        }

        internal Task<object?> ExportProjectTexts(dynamic parameters)
        {
            if (!TiaConnectionGuard.TryGetService(_getService(), out var svc, out var err))
                return Task.FromResult<object?>(err);
            var exportPath = TiaRequestBinder.GetRequiredString(parameters, "exportPath");
            var sourceLanguage = TiaRequestBinder.GetOptionalString(parameters, "sourceLanguage", null);
            var targetLanguages = GetOptionalStringArray(parameters, "targetLanguages");
            // Existing files are overwritten unless the caller sends false; the same default holds
            // for both graphics operations.
            var overwriteExisting = TiaRequestBinder.GetOptionalBool(parameters, "overwriteExisting", true);
            return svc!.ExportProjectTextsAsync(exportPath, sourceLanguage, targetLanguages, overwriteExisting);
        }

        internal Task<object?> ImportProjectTexts(dynamic parameters)
        {
            if (!TiaConnectionGuard.TryGetService(_getService(), out var svc, out var err))
                return Task.FromResult<object?>(err);
            var xlsxFilePath = TiaRequestBinder.GetRequiredString(parameters, "xlsxFilePath");
            // Unlike the overwrite flags, this defaults to false when the parameter is absent.
            var updateSourceLanguage = TiaRequestBinder.GetOptionalBool(parameters, "updateSourceLanguage", false);
            return svc!.ImportProjectTextsAsync(xlsxFilePath, updateSourceLanguage);
        }

        internal Task<object?> ExportProjectGraphics(dynamic parameters)
        {
            if (!TiaConnectionGuard.TryGetService(_getService(), out var svc, out var err))
                return Task.FromResult<object?>(err);
            var referencedBy = TiaRequestBinder.GetOptionalString(parameters, "referencedBy", null);
            var exportPath = TiaRequestBinder.GetRequiredString(parameters, "exportPath");
            var names = TiaRequestBinder.GetOptionalStringArray(parameters, "names");
            // Blank or whitespace-only values such as "  " become null, so the service never
            // receives an empty string here.
            object? rb = string.IsNullOrWhiteSpace(referencedBy) ? null : referencedBy;
            var overwriteExisting = TiaRequestBinder.GetOptionalBool(parameters, "overwriteExisting", true);
            return svc!.ExportProjectGraphicsAsync(exportPath, rb, names, overwriteExisting);
        }

        internal Task<object?> ImportProjectGraphics(dynamic parameters)
        {
            if (!TiaConnectionGuard.TryGetService(_getService(), out var svc, out var err))
                return Task.FromResult<object?>(err);
            var path = TiaRequestBinder.GetRequiredString(parameters, "path");
            var overwriteExisting = TiaRequestBinder.GetOptionalBool(parameters, "overwriteExisting", true);
            return svc!.ImportProjectGraphicsAsync(path, overwriteExisting);
        }

        /// <summary>
        /// Reads the value only when the parameters implement IDictionary&lt;string, object?&gt;;
        /// any other bag yields null. Entries are converted with ToString and blank ones dropped:
        /// ["A", "", null, "B"] gives ["A", "B"]. Any exception is swallowed and also yields null.
        /// </summary>
        private static string[]? GetOptionalStringArray(object parameters, string name)
        {
            try
            {
                var bag = parameters as IDictionary<string, object?>;
                if (bag == null || !bag.TryGetValue(name, out var val) || val == null) return null;
                // Strings are excluded because a string is itself an enumerable of characters and
                // would otherwise be split.
                if (val is IEnumerable enumerable && !(val is string))
                {
                    var list = new List<string>();
                    foreach (var item in enumerable)
                    {
                        var s = item?.ToString();
                        if (!string.IsNullOrWhiteSpace(s)) list.Add(s!);
                    }
                    // An array whose entries are all blank is reported as null, the same as a
                    // missing parameter.
                    return list.Count > 0 ? list.ToArray() : null;
                }
                return null;
            }
            catch { return null; }
        }
    }
}
