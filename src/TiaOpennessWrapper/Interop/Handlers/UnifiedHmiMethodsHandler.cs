/*
 * Serves Unified HMI requests: importing a file, deleting orphaned objects, creating folders and
 * binding an SVG widget. Each method asks the connection guard about the service from the delegate
 * before reading anything, and on refusal returns the guard's error as a finished task. Otherwise
 * it hands back the service method's task unchanged. Deleting and creating both take a previewOnly
 * flag that is false unless the request sends true.
 */
using System;
using System.Threading.Tasks;
using HmiExport;

namespace TiaOpennessWrapper.Interop.Handlers
{
    internal class UnifiedHmiMethodsHandler
    {
        private readonly Func<TiaProjectService?> _getService;

        internal UnifiedHmiMethodsHandler(Func<TiaProjectService?> getService)
        {
            _getService = getService;
        }

        internal Task<object?> ImportUnifiedHmiFileToTia(dynamic parameters)
        {
            if (!TiaConnectionGuard.TryGetService(_getService(), out var svc, out var err))
                return Task.FromResult<object?>(err);
            var deviceName = TiaRequestBinder.GetRequiredString(parameters, "deviceName");
            var filePath = TiaRequestBinder.GetRequiredString(parameters, "filePath");
            return svc!.ImportUnifiedHmiFileAsync(deviceName, filePath);
        }

        /// <summary>
        /// folder is required and must be non-empty; otherwise ArgumentException is thrown
        /// synchronously from this method rather than through the returned task.
        /// </summary>
        internal Task<object?> DeleteOrphanedHmiObjects(dynamic parameters)
        {
            if (!TiaConnectionGuard.TryGetService(_getService(), out var svc, out var err))
                return Task.FromResult<object?>(err);
            var deviceName = TiaRequestBinder.GetRequiredString(parameters, "deviceName");
            var folder = TiaRequestBinder.GetRequiredString(parameters, "folder");
            var previewOnly = TiaRequestBinder.GetOptionalBool(parameters, "previewOnly", false);
            return svc!.DeleteOrphanedHmiObjectsAsync(deviceName, folder, previewOnly);
        }

        /// <summary>
        /// folders becomes an empty array, never null, when the request has no such entry or sends
        /// a single string instead of a list. Null items are dropped, and every other item is
        /// turned into a string with the invariant culture.
        /// </summary>
        internal Task<object?> CreateHmiFolders(dynamic parameters)
        {
            if (!TiaConnectionGuard.TryGetService(_getService(), out var svc, out var err))
                return Task.FromResult<object?>(err);
            var deviceName = TiaRequestBinder.GetRequiredString(parameters, "deviceName");
            var folders = TiaRequestBinder.GetOptionalStringArray(parameters, "folders");
            var previewOnly = TiaRequestBinder.GetOptionalBool(parameters, "previewOnly", false);
            return svc!.CreateHmiFoldersAsync(deviceName, folders, previewOnly);
        }

        /// <summary>
        /// The seven string settings stay null when absent, while IsEnabled and IsVisible default
        /// to true, so only a request that sends false turns either one off.
        /// </summary>
        internal Task<object?> BindSvgHmiWidget(dynamic parameters)
        {
            if (!TiaConnectionGuard.TryGetService(_getService(), out var svc, out var err))
                return Task.FromResult<object?>(err);
            var deviceName = TiaRequestBinder.GetRequiredString(parameters, "deviceName");
            var widgetFilePath = TiaRequestBinder.GetRequiredString(parameters, "widgetFilePath");
            // WidgetBinder reads these ImportSettings by their own names: name is the bindings file,
            // path the instance, comment the screen, category the item, tag the tag table, version the
            // connection, author the partner PLC, isEnabled a screen of its own, isVisible keep bindings.
            var settings = new ImportSettings
            {
                Name = TiaRequestBinder.GetOptionalString(parameters, "name", null),
                Path = TiaRequestBinder.GetOptionalString(parameters, "path", null),
                Comment = TiaRequestBinder.GetOptionalString(parameters, "comment", null),
                Category = TiaRequestBinder.GetOptionalString(parameters, "category", null),
                Tag = TiaRequestBinder.GetOptionalString(parameters, "tag", null),
                Version = TiaRequestBinder.GetOptionalString(parameters, "version", null),
                Author = TiaRequestBinder.GetOptionalString(parameters, "author", null),
                IsEnabled = TiaRequestBinder.GetOptionalBool(parameters, "isEnabled", true),
                IsVisible = TiaRequestBinder.GetOptionalBool(parameters, "isVisible", true)
            };
            return svc!.BindSvgHmiWidgetAsync(deviceName, widgetFilePath, settings);
        }
    }
}
