/*
 * Maps PLC export and import requests onto the project service: alarm text lists, technology
 * objects, XML files or folders, and XLSX files or folders. Every method first lets the connection
 * guard vet the service from the delegate and only then reads its named values, so a refused
 * connection takes precedence over a missing parameter. The two XML routes share
 * ImportXmlToTiaAsync and differ only in the path they pass and the recursive flag. They alone
 * check that their path exists, and if it does not they answer through NotFound with a finished
 * task rather than calling the service.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using HmiExport;
using TiaOpennessWrapper.Models;

namespace TiaOpennessWrapper.Interop.Handlers
{
    internal class PlcMethodsHandler
    {
        private readonly Func<TiaProjectService?> _getService;

        internal PlcMethodsHandler(Func<TiaProjectService?> getService)
        {
            _getService = getService;
        }

        internal Task<object?> ExportPlcAlarmTextLists(dynamic parameters)
        {
            if (!TiaConnectionGuard.TryGetService(_getService(), out var svc, out var err))
                return Task.FromResult<object?>(err);
            var deviceName = TiaRequestBinder.GetRequiredString(parameters, "deviceName");
            var exportPath = TiaRequestBinder.GetRequiredString(parameters, "exportPath");
            return svc!.ExportPlcAlarmTextListsAsync(deviceName, exportPath);
        }

        /// <summary>
        /// overwriteExisting defaults to true, while deleteOrphanedFolders stays false unless the
        /// request turns it on.
        /// </summary>
        internal Task<object?> ExportTechnologyObjects(dynamic parameters)
        {
            if (!TiaConnectionGuard.TryGetService(_getService(), out var svc, out var err))
                return Task.FromResult<object?>(err);
            var deviceName = TiaRequestBinder.GetRequiredString(parameters, "deviceName");
            var exportPath = TiaRequestBinder.GetRequiredString(parameters, "exportPath");
            var overwriteExisting = TiaRequestBinder.GetOptionalBool(parameters, "overwriteExisting", true);
            var deleteOrphanedFolders = TiaRequestBinder.GetOptionalBool(parameters, "deleteOrphanedFolders", false);
            return svc!.ExportTechnologyObjectsAsync(deviceName, exportPath, overwriteExisting, deleteOrphanedFolders);
        }

        /// <summary>
        /// The order of steps matters here. The required deviceName and xmlFilePath throw before
        /// the file check, and the file check runs before the service call, so a missing file never
        /// reaches ImportXmlToTiaAsync. The recursive argument is fixed to false on this route.
        /// </summary>
        internal Task<object?> ImportXmlFileToTia(dynamic parameters)
        {
            if (!TiaConnectionGuard.TryGetService(_getService(), out var svc, out var err))
                return Task.FromResult<object?>(err);
            var deviceName = TiaRequestBinder.GetRequiredString(parameters, "deviceName");
            var xmlFilePath = TiaRequestBinder.GetRequiredString(parameters, "xmlFilePath");
            var overwrite = TiaRequestBinder.GetOptionalBool(parameters, "overwrite", false);
            // The quota counts a file here and a folder on the folder route, so each route takes its kind only.
            if (!File.Exists(xmlFilePath)) return NotFound("XML file not found: " + xmlFilePath);
            return svc!.ImportXmlToTiaAsync(deviceName, xmlFilePath, false, overwrite);
        }

        internal Task<object?> ImportXmlFolderToTia(dynamic parameters)
        {
            if (!TiaConnectionGuard.TryGetService(_getService(), out var svc, out var err))
                return Task.FromResult<object?>(err);
            var deviceName = TiaRequestBinder.GetRequiredString(parameters, "deviceName");
            var folderPath = TiaRequestBinder.GetRequiredString(parameters, "folderPath");
            // Subfolders are walked unless the request says otherwise, as the quota count does.
            var recursive = TiaRequestBinder.GetOptionalBool(parameters, "recursive", true);
            var overwrite = TiaRequestBinder.GetOptionalBool(parameters, "overwrite", false);
            if (!Directory.Exists(folderPath)) return NotFound("Folder not found: " + folderPath);
            return svc!.ImportXmlToTiaAsync(deviceName, folderPath, recursive, overwrite);
        }

        /// <summary>
        /// Builds a failure answer with Success false, the given text and an empty ExportMessage
        /// list, wrapped in an already completed task, so the caller gets a finished
        /// Task&lt;object?&gt; just as the other branches return.
        /// </summary>
        private static Task<object?> NotFound(string error)
        {
            return Task.FromResult<object?>(new { Success = false, Error = error, Messages = new List<ExportMessage>() });
        }

        /// <summary>
        /// Unlike the XML routes, neither XLSX method checks its path on disk, so a missing file or
        /// folder is left to the service. overwrite defaults to false here, as it does for XML.
        /// </summary>
        internal Task<object?> ImportXlsxFileToTia(dynamic parameters)
        {
            if (!TiaConnectionGuard.TryGetService(_getService(), out var svc, out var err))
                return Task.FromResult<object?>(err);
            var deviceName = TiaRequestBinder.GetRequiredString(parameters, "deviceName");
            var xlsxFilePath = TiaRequestBinder.GetRequiredString(parameters, "xlsxFilePath");
            var overwrite = TiaRequestBinder.GetOptionalBool(parameters, "overwrite", false);
            return svc!.ImportXlsxFileToTiaAsync(deviceName, xlsxFilePath, overwrite);
        }

        internal Task<object?> ImportXlsxFolderToTia(dynamic parameters)
        {
            if (!TiaConnectionGuard.TryGetService(_getService(), out var svc, out var err))
                return Task.FromResult<object?>(err);
            var deviceName = TiaRequestBinder.GetRequiredString(parameters, "deviceName");
            var folderPath = TiaRequestBinder.GetRequiredString(parameters, "folderPath");
            var overwrite = TiaRequestBinder.GetOptionalBool(parameters, "overwrite", false);
            return svc!.ImportXlsxFolderToTiaAsync(deviceName, folderPath, overwrite);
        }
    }
}
