/*
 * Runs a device download as a background task and returns an anonymous result object with a
 * success flag, an error text and a flat list of result messages. DownloadAsync parses the
 * reinitialization mode and the scope, finds the device, a download provider in its item tree and
 * a target interface, then calls the provider's Download. A per-call DownloadSession answers each
 * pre- and post-download dialog through two callbacks, records reinitialization decisions and
 * keeps a capped log. Credentials reach the device through an OnlineLegitimation handler that is
 * attached only for the duration of the download call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using App.MultiLingual;
using Siemens.Engineering;
using Siemens.Engineering.Connection;
using Siemens.Engineering.Download;
using Siemens.Engineering.Download.Configurations;
using Siemens.Engineering.HW;
using Siemens.Engineering.Online;
using Siemens.Engineering.Online.Configurations;

namespace HmiExport
{
    public class DownloadService
    {
        private readonly DeviceLocator devices;

        public DownloadService(DeviceLocator devices)
        {
            this.devices = devices ?? throw new ArgumentNullException("devices");
        }

        /// <summary>
        /// Connect to a device and download configuration/software.
        /// </summary>
        public async Task<object> DownloadAsync(Project project, string deviceId, string scope, string userName, string password, string reinitMode)
        {
            // Every failure path returns a result object instead of throwing, and each one carries
            // the messages list, even if it is still empty.
            return await Task.Run<object>(delegate
            {
                List<object> messages = new List<object>();
                ReinitOption keepMode;
                string error;
                // This check runs before the project null check, so a bad mode is reported even
                // when no project is selected; it returns early without reinitialize or
                // keepedDataAsIs fields.
                bool parsed = ReinitializationOptions.TryParseReinitialization(reinitMode, out keepMode, out error);
                if (!parsed)
                {
                    return new
                    {
                        success = false,
                        error = error,
                        messages = messages
                    };
                }
                // The session is created outside the try so the catch block can still read the
                // reinitialization state and log it gathered before an exception.
                DownloadSession session = new DownloadSession(keepMode, password);
                try
                {
                    if (project == null)
                    {
                        return new
                        {
                            success = false,
                            error = "No project selected",
                            messages = messages
                        };
                    }
                    string scopeError;
                    bool scopeParsed = TryParseScope(scope, out DownloadOptions mode, out scopeError);
                    if (!scopeParsed)
                    {
                        return new
                        {
                            success = false,
                            error = scopeError,
                            messages = messages
                        };
                    }
                    Device device = devices.FindDevice(deviceId);
                    if (device == null)
                    {
                        return new
                        {
                            success = false,
                            error = "Device not found: " + deviceId,
                            messages = messages
                        };
                    }
                    DownloadProvider provider = FindDownloadProvider(device.DeviceItems);
                    if (provider == null)
                    {
                        return new
                        {
                            success = false,
                            error = "No download provider found on device (is it a PLC with an accessible CPU?)",
                            messages = messages
                        };
                    }
                    ConnectionConfiguration configuration = provider.Configuration;
                    global::Siemens.Engineering.Connection.IConfiguration targetInterface = FindTargetInterface(configuration);
                    if (targetInterface == null)
                    {
                        return new
                        {
                            success = false,
                            error = "No usable connection target interface found for this device (check PG/PC interface configuration in TIA Portal)",
                            messages = messages
                        };
                    }
                    // The handler closes over this call's user name and password, so credentials
                    // from one call never leak into another.
                    OnlineConfigurationDelegate onlineConfigurationDelegate = delegate (global::Siemens.Engineering.Online.Configurations.OnlineConfiguration onlineConfig)
                    {
                        ApplyCredentials(onlineConfig, userName, password);
                    };
                    // The handler is attached just before Download and detached in the finally
                    // block, so it never stays on the shared configuration, whether the download
                    // succeeds or throws.
                    configuration.OnlineLegitimation += onlineConfigurationDelegate;
                    try
                    {
                        // The provider hands each dialog configuration to the session callbacks;
                        // the session may throw from the pre-download callback when
                        // reinitialization is not allowed.
                        DownloadResult downloadResult = provider.Download(targetInterface, session.ApplyPreDownloadSelection, session.ApplyPostDownloadSelection, mode);
                        AppendMessages(downloadResult.Messages, messages, 0);
                        string state = downloadResult.State.ToString();
                        // Information and Warning count as success; any other state is a failure,
                        // e.g. Error with 2 errors and 1 warning gives "Download finished with 2
                        // error(s) and 1 warning(s)".
                        bool succeeded = downloadResult.State == DownloadResultState.Success || downloadResult.State == DownloadResultState.Information || downloadResult.State == DownloadResultState.Warning;
                        return new
                        {
                            success = succeeded,
                            state = state,
                            scope = scope,
                            errorCount = downloadResult.ErrorCount,
                            warningCount = downloadResult.WarningCount,
                            messages = messages,
                            reinitialize = session.BuildResult(),
                            keepedDataAsIs = session.LogEntries(),
                            error = (succeeded ? null : (session.ReinitNotAllowed() ? "TIA Portal must reinitialize data blocks for this download (their structure in the PLC differs from the project). Reinitializing was not allowed, so nothing was downloaded." : $"Download finished with {downloadResult.ErrorCount} error(s) and {downloadResult.WarningCount} warning(s)"))
                        };
                    }
                    finally
                    {
                        configuration.OnlineLegitimation -= onlineConfigurationDelegate;
                    }
                }
                catch (Exception ex)
                {
                    // When the session recorded NotAllowed, the fixed reinitialization text
                    // replaces the exception message, since that is the cause the session knows
                    // about.
                    return new
                    {
                        success = false,
                        error = (session.ReinitNotAllowed() ? "TIA Portal must reinitialize data blocks for this download (their structure in the PLC differs from the project). Reinitializing was not allowed, so nothing was downloaded." : ex.Message),
                        messages = messages,
                        reinitialize = session.BuildResult(),
                        keepedDataAsIs = session.LogEntries()
                    };
                }
            });
        }

        /// <summary>
        /// Fills whichever credential configuration the online connection asks for; any exception
        /// while setting values is swallowed, so the connection attempt goes on with whatever was
        /// set.
        /// </summary>
        private static void ApplyCredentials(global::Siemens.Engineering.Online.Configurations.OnlineConfiguration configuration, string name, string password)
        {
            try
            {
                if (configuration is OnlineAuthenticationConfiguration onlineAuthenticationConfiguration)
                {
                    OnlineCredentials onlineCredentials = onlineAuthenticationConfiguration.OnlineCredentials;
                    // A non-empty name selects a project user with that name; an empty or null
                    // name falls back to an anonymous user.
                    if (!string.IsNullOrEmpty(name))
                    {
                        onlineCredentials.Type = UserType.ProjectUser;
                        onlineCredentials.Name = name;
                    }
                    else
                    {
                        onlineCredentials.Type = UserType.Anonymous;
                    }
                    // The password is set only when non-empty, in both branches.
                    if (!string.IsNullOrEmpty(password))
                    {
                        onlineCredentials.SetPassword(ToSecureString(password));
                    }
                }
                else if (configuration is OnlinePasswordConfiguration onlinePasswordConfiguration && !string.IsNullOrEmpty(password))
                {
                    onlinePasswordConfiguration.SetPassword(ToSecureString(password));
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// A null scope defaults to "changes"; matching trims and ignores case, so "
        /// HardwareAndSoftware " yields the combined Hardware and Software flags.
        /// </summary>
        private static bool TryParseScope(string scope, out DownloadOptions mode, out string error)
        {
            error = null;
            switch ((scope ?? "changes").Trim().ToLowerInvariant())
            {
                case "changes":
                    mode = DownloadOptions.Changes;
                    return true;
                case "software":
                    mode = DownloadOptions.Software;
                    return true;
                case "hardwareandsoftware":
                    mode = DownloadOptions.Hardware | DownloadOptions.Software;
                    return true;
                default:
                    mode = DownloadOptions.None;
                    // The message quotes the scope as given, not the trimmed lowercase form used
                    // for matching.
                    error = "Invalid scope '" + scope + "'. Expected: changes | software | hardwareAndSoftware";
                    return false;
            }
        }

        /// <summary>
        /// Scans the modes and PC interfaces in order and takes the first target interface of the
        /// first PC interface that has any; returns null when none exist.
        /// </summary>
        private static global::Siemens.Engineering.Connection.IConfiguration FindTargetInterface(ConnectionConfiguration configuration)
        {
            foreach (ConfigurationMode mode in configuration.Modes.Cast<ConfigurationMode>())
            {
                foreach (ConfigurationPcInterface pcInterface in mode.PcInterfaces.Cast<ConfigurationPcInterface>())
                {
                    ConfigurationTargetInterface configurationTargetInterface = pcInterface.TargetInterfaces.Cast<ConfigurationTargetInterface>().FirstOrDefault();
                    if (configurationTargetInterface != null)
                    {
                        // With more than one target on that PC interface, the chosen first one is
                        // also applied to the configuration; a single target is returned without
                        // applying.
                        if (pcInterface.TargetInterfaces.Count > 1)
                        {
                            configuration.ApplyConfiguration(configurationTargetInterface);
                        }
                        return configurationTargetInterface;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Depth-first search: an item is checked before its children, and its whole subtree before
        /// its later siblings, so the first provider in that order wins.
        /// </summary>
        private static DownloadProvider FindDownloadProvider(DeviceItemComposition composition)
        {
            foreach (DeviceItem item in composition)
            {
                DownloadProvider service = item.GetService<DownloadProvider>();
                if (service != null)
                {
                    return service;
                }
                DownloadProvider result = FindDownloadProvider(item.DeviceItems);
                if (result != null)
                {
                    return result;
                }
            }
            return null;
        }

        private static global::System.Security.SecureString ToSecureString(string value)
        {
            global::System.Security.SecureString secureString = new global::System.Security.SecureString();
            // A null value yields an empty secure string instead of throwing.
            string text = value ?? string.Empty;
            for (int i = 0; i < text.Length; i++)
            {
                secureString.AppendChar(text[i]);
            }
            // Made read-only before it is handed to the password setters.
            secureString.MakeReadOnly();
            return secureString;
        }

        /// <summary>
        /// Flattens the nested message tree in pre-order; top-level messages get depth 0, their
        /// children 1, and so on, so the tree can be rebuilt from order and depth.
        /// </summary>
        private void AppendMessages(DownloadResultMessageComposition messages, List<object> output, int depth)
        {
            foreach (DownloadResultMessage message in messages)
            {
                output.Add(new
                {
                    dateTime = message.DateTime.ToString("yyyy-MM-dd HH:mm:ss"),
                    message = message.Message,
                    path = (string)null,
                    messageType = message.State.ToString(),
                    errorCount = message.ErrorCount,
                    warningCount = message.WarningCount,
                    depth = depth
                });
                if (message.Messages != null && message.Messages.Count > 0)
                {
                    AppendMessages(message.Messages, output, depth + 1);
                }
            }
        }

        /// <summary>
        /// Holds one download's state: the requested reinitialization mode, the password for
        /// download password dialogs, the reinitialization outcome and a log of answered dialogs.
        /// </summary>
        private sealed class DownloadSession
        {
            /// <summary>
            /// Once 50 log entries exist, later entries are dropped without notice.
            /// </summary>
            private const int MaxLogEntries = 50;

            private readonly ReinitOption reinitMode;

            private readonly string downloadPassword;

            /// <summary>
            /// Set only by keep-or-reinitialize dialogs, and once true it stays true for the
            /// session.
            /// </summary>
            private bool dataBlockToBeInitialized;

            /// <summary>
            /// Stays null until a reinitialization dialog is seen, which is what makes BuildResult
            /// return null for downloads that never asked.
            /// </summary>
            private ReinitOption? appliedMode;

            private readonly List<string> reasons = new List<string>();

            private readonly List<object> logEntries = new List<object>();

            internal DownloadSession(ReinitOption keepMode, string password)
            {
                reinitMode = keepMode;
                downloadPassword = password;
            }

            internal List<object> LogEntries()
            {
                return logEntries;
            }

            internal bool ReinitNotAllowed()
            {
                // The HasValue check keeps an unset value from matching even if the enum default
                // equals NotAllowed.
                return appliedMode.GetValueOrDefault() == ReinitOption.NotAllowed && appliedMode.HasValue;
            }

            internal object BuildResult()
            {
                ReinitOption keepMode;
                if (appliedMode.HasValue)
                {
                    keepMode = appliedMode.Value;
                }
                else
                {
                    return null;
                }
                // Reasons are the distinct non-blank dialog texts, joined with newlines.
                return new
                {
                    applied = true,
                    keepMode = ReinitializationOptions.FormatReinitialization(keepMode),
                    dataBlockToBeInitialized = dataBlockToBeInitialized,
                    reasons = string.Join("\n", reasons)
                };
            }

            /// <summary>
            /// Answers each pre-download dialog by its concrete type and logs the answer; unmatched
            /// types are logged with a null answer and left unchanged.
            /// </summary>
            internal void ApplyPreDownloadSelection(global::Siemens.Engineering.Download.Configurations.DownloadConfiguration config)
            {
                string answer = null;
                if (config is DataBlockReinitializationOrKeepActualValues reinit)
                {
                    // Recording comes before the allowed check, so a cancelled download still
                    // reports its mode and reasons.
                    RecordReinitialization(config, isReinitialize: true, reinitMode);
                    EnsureReinitializationAllowed(config, reinitMode);
                    // Only Reinitialize selects reinitializing; every other mode keeps the actual
                    // data values.
                    reinit.CurrentSelection = ((reinitMode == ReinitOption.Reinitialize) ? DataBlockReinitializationOrKeepActualValuesSelections.ReinitializeDataBlocks : DataBlockReinitializationOrKeepActualValuesSelections.KeepActualDataValues);
                    answer = reinit.CurrentSelection.ToString();
                }
                else if (config is DataBlockReinitialization dataBlockReinit)
                {
                    // This dialog only offers stopping and reinitializing, so the mode is
                    // normalized first and the check below decides whether that answer is allowed.
                    ReinitOption keepMode = ReinitializationOptions.NormalizeReinitialization(reinitMode);
                    RecordReinitialization(config, isReinitialize: false, keepMode);
                    EnsureReinitializationAllowed(config, keepMode);
                    dataBlockReinit.CurrentSelection = DataBlockReinitializationSelections.StopPlcAndReinitialize;
                    answer = dataBlockReinit.CurrentSelection.ToString();
                }
                else if (config is SecretManagementDownload secret)
                {
                    secret.CurrentSelection = SecretManagementPreDownloadSelections.Nothing;
                    answer = secret.CurrentSelection.ToString();
                }
                else if (config is DownloadPasswordConfiguration password)
                {
                    // The same password as the online login is used; without one the dialog is
                    // left unanswered.
                    if (!string.IsNullOrEmpty(downloadPassword))
                    {
                        password.SetPassword(ToSecureString(downloadPassword));
                        answer = "password";
                    }
                }
                else if (config is StopModules stop)
                {
                    // Stops all modules, and the following branches choose a consistent download,
                    // all blocks, and accept a differing target and active tests, so the download
                    // is not held up by these prompts.
                    stop.CurrentSelection = StopModulesSelections.StopAll;
                    answer = stop.CurrentSelection.ToString();
                }
                else if (config is ConsistentBlocksDownload consistent)
                {
                    consistent.CurrentSelection = ConsistentBlocksDownloadSelections.ConsistentDownload;
                    answer = consistent.CurrentSelection.ToString();
                }
                else if (config is AllBlocksDownload allBlocks)
                {
                    allBlocks.CurrentSelection = AllBlocksDownloadSelections.DownloadAllBlocks;
                    answer = allBlocks.CurrentSelection.ToString();
                }
                else if (config is DifferentTargetConfiguration differentTarget)
                {
                    differentTarget.CurrentSelection = DifferentTargetConfigurationSelections.AcceptAll;
                    answer = differentTarget.CurrentSelection.ToString();
                }
                else if (config is ActiveTestCanBeAborted activeTest)
                {
                    activeTest.CurrentSelection = ActiveTestCanBeAbortedSelections.AcceptAll;
                    answer = activeTest.CurrentSelection.ToString();
                }
                else if (config is ActiveTestCanPreventDownload preventCpu)
                {
                    preventCpu.CurrentSelection = ActiveTestCanPreventDownloadSelections.AcceptAll;
                    answer = preventCpu.CurrentSelection.ToString();
                }
                AddLogEntry("pre", config, answer);
            }

            /// <summary>
            /// Confirms post-download check prompts and starts the modules again.
            /// </summary>
            internal void ApplyPostDownloadSelection(global::Siemens.Engineering.Download.Configurations.DownloadConfiguration config)
            {
                string answer = null;
                if (config is DownloadCheckConfiguration reCheck)
                {
                    reCheck.Checked = true;
                    answer = "checked";
                }
                else if (config is StartModules start)
                {
                    start.CurrentSelection = StartModulesSelections.StartModule;
                    answer = start.CurrentSelection.ToString();
                }
                AddLogEntry("post", config, answer);
            }

            /// <summary>
            /// Logs a cancellation entry and throws; the throw skips the regular log entry for this
            /// dialog, so it appears once as cancelled.
            /// </summary>
            private void EnsureReinitializationAllowed(global::Siemens.Engineering.Download.Configurations.DownloadConfiguration config, ReinitOption mode)
            {
                if (mode == ReinitOption.NotAllowed)
                {
                    AddLogEntry("pre", config, "cancelled - reinitializing was not allowed");
                    throw new InvalidOperationException("TIA Portal must reinitialize data blocks for this download (their structure in the PLC differs from the project). Reinitializing was not allowed, so nothing was downloaded.");
                }
            }

            private void RecordReinitialization(global::Siemens.Engineering.Download.Configurations.DownloadConfiguration config, bool isReinitialize, ReinitOption mode)
            {
                // The helper combines the value from earlier dialogs with this dialog's mode, so
                // several reinitialization dialogs in one download yield one recorded mode.
                appliedMode = ReinitializationOptions.ResolveReinitialization(appliedMode, mode);
                dataBlockToBeInitialized |= isReinitialize;
                string text = ReadDialogText(config);
                // Duplicate texts from repeated dialogs are kept once.
                if (!string.IsNullOrWhiteSpace(text) && !reasons.Contains(text))
                {
                    reasons.Add(text);
                }
            }

            private void AddLogEntry(string hook, global::Siemens.Engineering.Download.Configurations.DownloadConfiguration config, string answer)
            {
                if (LogEntries().Count >= MaxLogEntries)
                {
                    return;
                }
                LogEntries().Add(new
                {
                    hook = hook,
                    typeName = config.GetType().Name,
                    dialogText = ReadDialogText(config),
                    answer = answer
                });
            }

            private static string ReadDialogText(global::Siemens.Engineering.Download.Configurations.DownloadConfiguration config)
            {
                try
                {
                    // Reading the message can fail for some dialog types; such failures yield null
                    // instead of breaking the callback.
                    return config.Message;
                }
                catch
                {
                    return null;
                }
            }
        }
    }
}
