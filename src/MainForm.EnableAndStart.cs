/*
 * Re-enables or restores Windows service startup settings and force-starts single services for the
 * main form. EnableServices runs as a guarded form task: it checks for conflicts, cancels any
 * running task, starts its own, and always ends it and refreshes status in its finally block. In
 * expert mode it sets each backup row, or else each currently disabled service, to Auto without
 * starting anything; otherwise it applies every row of a backup CSV, asking for a file when the
 * default one is missing. ReadBackup parses that CSV, and SetServiceStartMode applies a mode
 * through a synchronous overload plus the DelayedAutoStart registry value. ForceStartService makes
 * up to three sc start attempts and falls back to a WMI state update on the last one.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;

namespace NordeTia {
    public partial class MainForm : Form {
        /// <summary>
        /// Returns before doing anything if CheckTaskConflict reports a conflict; otherwise a
        /// running task is cancelled first so this one can be started alone. Once StartTask
        /// succeeds, every exit path, including the early returns inside try, passes through
        /// finally, so EndTask and UpdateStatus always run.
        /// </summary>
        private async Task EnableServices() {
            if (CheckTaskConflict("Enable Services")) return;

            if (isTaskRunning) {
                await CancelCurrentTask();
            }

            // Returning here, outside try, keeps EndTask from being called for a task that never
            // started.
            if (!StartTask("Enable Services")) {
                LogMessage("Could not start enable task", Color.Red);
                return;
            }

            try {
                // EXPERT MODE: Enable only - DO NOT START SERVICES
                if (expertModeActive) {
                    LogMessage("FORCE ENABLING SERVICE STARTUP - EXPERT MODE", Color.Red);
                    LogMessage("Note: This will change startup configuration but not start services", Color.Orange);
                    LogMessage("Use the 'Force Start Services' button to actually start them", Color.Orange);

                    // 1. Try to use the backup CSV first (if it exists)
                    // Otherwise use Registry reading with smart detection
                    List<ServiceInfo> servicesToEnable = null;

                    // First check if the backup file exists
                    if (File.Exists(backupFile))
                    {
                        // In this branch only each row's Name and DelayedAutoStart are used; the
                        // row's own StartMode is ignored because every service is set to Auto
                        // below.
                        servicesToEnable = await ReadBackup(backupFile);
                        LogMessage(string.Format("Using backup file for DelayedAutoStart settings: {0}", backupFile), Color.Gray);
                    }
                    else
                    {
                        // Fall back to Registry detection
                        var allServices = GetExperionServices();
                        // The comparison is exact, so only services reporting "Disabled" are
                        // re-enabled here; Manual or Auto services are left alone.
                        var disabledServices = allServices.Where(s => s.StartMode == "Disabled").ToList();

                        // Smart enable: Use Automatic (Delayed) for services that should be delayed
                        servicesToEnable = new List<ServiceInfo>();
                        foreach (var service in disabledServices)
                        {
                            // Check if this service should be enabled with delayed start
                            bool useDelayed = GetOriginalDelayedAutoStart(service.Name);

                            servicesToEnable.Add(new ServiceInfo
                            {
                                Name = service.Name,
                                DisplayName = service.DisplayName,
                                StartMode = "Auto",
                                DelayedAutoStart = useDelayed
                            });
                        }
                        LogMessage("No backup found - using registry DelayedAutoStart detection", Color.Orange);
                    }

                    // An empty list returns without a message box; finally still ends the task.
                    if (!servicesToEnable.Any()) {
                        LogMessage("No services to force enable", Color.Gray);
                        return;
                    }

                    // Failures are counted rather than thrown, so one service that cannot be
                    // changed does not stop the rest of the loop.
                    int errors = 0;
                    foreach (var service in servicesToEnable) {
                        // Show if this service will start delayed
                        string delayedIndicator = service.DelayedAutoStart ? " (Delayed)" : "";
                        LogMessage(string.Format("Force enabling: {0} -> Auto{1}", service.Name, delayedIndicator), Color.DarkOrange);

                        // Passing "Auto" makes SetServiceStartMode also write the DelayedAutoStart
                        // registry value; no service is started.
                        bool result = await SetServiceStartMode(service.Name, "Auto", service.DelayedAutoStart);
                        if (result)
                        {
                            LogMessage(string.Format("[ENABLED] {0} -> Auto{1}", service.Name, delayedIndicator), Color.Green);
                        }
                        else
                        {
                            LogMessage(string.Format("[FAILED] Could not enable {0}", service.Name), Color.Red);
                            errors++;
                        }
                    }

                    // The confirmation box appears only when every service succeeded; with any
                    // failure only the log reports the count.
                    if (errors == 0) {
                        LogMessage("All services configuration enabled", Color.DarkGreen);
                        MessageBox.Show("All Experion services startup configuration has been enabled.\n\nUse 'Force Start Services' to actually start them.", "Services Configuration Enabled", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                    else {
                        LogMessage(string.Format("Force enable completed with {0} error(s)", errors), Color.DarkOrange);
                    }
                    // Skips the normal restore path; the finally block still runs.
                    return;
                }

                // Normal restore logic starts here...
                string restorePath = backupFile;
                // When the default backup is missing the user chooses a file; cancelling the
                // dialog ends the task with nothing changed.
                if (!File.Exists(restorePath)) {
                    using (OpenFileDialog openDialog = new OpenFileDialog()) {
                        openDialog.Filter = "CSV files (*.csv)|*.csv|All files (*.*)|*.*";
                        openDialog.Title = "Select NordeTia backup CSV";
                        if (openDialog.ShowDialog() != DialogResult.OK) {
                            LogMessage("Restore canceled", Color.Gray);
                            return;
                        }
                        restorePath = openDialog.FileName;
                    }
                }

                // Because ReadBackup drops unreadable rows, an empty result can mean a header-only
                // file or a file whose rows were all invalid.
                List<ServiceInfo> restoreRows = await ReadBackup(restorePath);
                if (!restoreRows.Any()) {
                    LogMessage("Backup file is empty", Color.Gray);
                    return;
                }

                int restoreErrors = 0;
                foreach (var row in restoreRows) {
                    string delayedInfo = row.DelayedAutoStart ? " (Delayed)" : "";
                    LogMessage(string.Format("Restoring: {0} -> {1}{2}", row.Name, row.StartMode, delayedInfo), Color.Black);

                    // Unlike the expert branch, the row's own StartMode is applied.
                    // DelayedAutoStart is written only when that mode is exactly "Auto": a row
                    // "Svc,Manual,True" sets Manual and leaves the registry flag as it was.
                    bool result = await SetServiceStartMode(row.Name, row.StartMode, row.DelayedAutoStart);
                    if (result)
                    {
                        LogMessage("[OK] " + row.Name + " restored", Color.Green);
                    }
                    else
                    {
                        LogMessage("[ERROR] Failed to restore " + row.Name, Color.Red);
                        restoreErrors++;
                    }
                }

                if (restoreErrors == 0) {
                    LogMessage(string.Format("All services restored from '{0}'", restorePath), Color.DarkGreen);
                    MessageBox.Show("All Experion services have been successfully enabled/restored.", "Services Enabled", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                else {
                    LogMessage(string.Format("Restore finished with {0} error(s)", restoreErrors), Color.DarkOrange);
                }
            }
            catch (Exception ex) {
                // An exception ends the whole loop, so services after the failing one are not
                // restored.
                LogMessage("Error enabling services: " + ex.Message, Color.Red);
            }
            finally {
                EndTask();
                UpdateStatus();
            }
        }

        /// <summary>
        /// Reads what SaveCurrentStates writes: a header, then Name,StartMode,DelayedAutoStart rows.
        /// Blank lines are skipped, and so is a row that does not parse, after it is logged.
        /// </summary>
        private async Task<List<ServiceInfo>> ReadBackup(string path) {
            var rows = new List<ServiceInfo>();
            // The file is read on the thread pool to keep the UI responsive; a missing or locked
            // file throws to the caller's catch.
            string[] lines = await Task.Run(() => File.ReadAllLines(path));
            // The first line is always dropped as the header, even if it holds data.
            foreach (string line in lines.Skip(1).Where(l => !string.IsNullOrWhiteSpace(l))) {
                // Splitting on a bare comma means a field containing a comma yields more than
                // three fields and the row is skipped. Example: "Svc,Auto,True" gives Name Svc,
                // StartMode Auto, delayed true, while "Svc,Auto,yes" fails bool.TryParse and is
                // logged and skipped. StartMode is kept as written.
                string[] fields = line.Split(',');
                bool delayed;
                if (fields.Length != 3 || fields[0].Trim() == "" || !bool.TryParse(fields[2].Trim(), out delayed)) {
                    LogMessage(string.Format("Skipping unreadable backup row: {0}", line), Color.Orange);
                    continue;
                }
                rows.Add(new ServiceInfo { Name = fields[0].Trim(), StartMode = fields[1].Trim(), DelayedAutoStart = delayed });
            }
            return rows;
        }

        /// <summary>
        /// Sets the start mode, and for Auto also the DelayedAutoStart flag; other modes keep the
        /// flag, so a disabled service still shows it to GetOriginalDelayedAutoStart. Logs and
        /// returns false on any failure.
        /// </summary>
        private async Task<bool> SetServiceStartMode(string serviceName, string startMode, bool delayedAutoStart) {
            try {
                // Calls the two-argument overload on the thread pool; only the exact string
                // "Success" counts, and any other returned text is logged as the reason.
                string result = await Task.Run(() => SetServiceStartMode(serviceName, startMode));
                if (result != "Success") {
                    LogMessage(string.Format("Could not set {0} to {1}: {2}", serviceName, startMode, result), Color.Red);
                    return false;
                }
                if (startMode == "Auto") {
                    // Opens the service key under HKLM for writing. A missing key or denied access
                    // ends in the catch below with false, even though the start mode was already
                    // changed.
                    using (RegistryKey key = Registry.LocalMachine.OpenSubKey(string.Format("SYSTEM\\CurrentControlSet\\Services\\{0}", serviceName), true)) {
                        // Stored as a DWORD, 1 for delayed and 0 otherwise.
                        key.SetValue("DelayedAutoStart", delayedAutoStart ? 1 : 0, RegistryValueKind.DWord);
                    }
                }
                return true;
            }
            catch (Exception ex) {
                LogMessage(string.Format("Error setting {0} to {1}: {2}", serviceName, startMode, ex.Message), Color.Red);
                return false;
            }
        }

        /// <summary>
        /// "Auto" for a disabled service, which sc refuses to start; null leaves the mode as it is.
        /// </summary>
        private string GetServiceDesiredStartType(string serviceName) {
            // An unknown service makes the null-conditional yield null, so the comparison is false
            // and null is returned. Example: Disabled gives "Auto", Manual gives null.
            return GetServiceByName(serviceName)?.StartMode == "Disabled" ? "Auto" : null;
        }

        /// <summary>
        /// Returns true when the service reaches Running, when no start is needed, or when the WMI
        /// fallback succeeds; false on cancellation or after all attempts fail.
        /// </summary>
        private async Task<bool> ForceStartService(string serviceName) {
            for (int attempt = 1; attempt <= 3; attempt++) {
                // Check cancellation
                if (cancellationTokenSource != null && cancellationTokenSource.Token.IsCancellationRequested) {
                    // Cancellation is checked only at the top of each attempt; a null token source
                    // means the loop cannot be cancelled.
                    LogMessage(string.Format("Service start cancelled for {0}", serviceName), Color.Orange);
                    return false;
                }

                LogMessage(string.Format("Starting service attempt {0}/3: {1}", attempt, serviceName), Color.Gray);

                try {
                    // Start prerequisites and wait (first attempt only)
                    if (attempt == 1) {
                        // Prerequisites are started only once; retries assume they are already up.
                        await StartPrerequisiteServices(serviceName);
                    }

                    // Check current state
                    if (!await CheckServiceStartCondition(serviceName)) {
                        // A false condition means starting is not needed, which is reported as
                        // success.
                        return true;
                    }

                    // Get desired type
                    string startType = GetServiceDesiredStartType(serviceName);

                    // Set start type
                    if (!string.IsNullOrEmpty(startType)) {
                        // Re-enables a disabled service with its original delayed flag before sc
                        // start; a failure here is only logged, and sc start is tried anyway.
                        await SetServiceStartMode(serviceName, startType, GetOriginalDelayedAutoStart(serviceName));
                    }

                    // Use sc start
                    var scStartInfo = new ProcessStartInfo {
                        FileName = "sc.exe",
                        Arguments = string.Format("start \"{0}\"", serviceName),
                        UseShellExecute = false,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true,
                        CreateNoWindow = true
                    };

                    // Output and error are redirected but never read; success is judged only from
                    // the exit code.
                    using (var scProcess = Process.Start(scStartInfo)) {
                        // WaitForExit returns false after 10 seconds if sc.exe has not finished; the
                        // exit code is then not read and the attempt counts as not started.
                        bool exited = scProcess.WaitForExit(10000); // Wait up to 10 seconds for start to initiate
                        if (exited && (scProcess.ExitCode == 0 || scProcess.ExitCode == 1056)) // Success or already running
                        {
                            // Wait up to 30 seconds for service to fully reach Running state
                            bool started = await WaitForServiceState(serviceName, ServiceControllerStatus.Running, 30000);
                            if (started)
                            {
                                LogMessage(string.Format("Service {0} successfully started on attempt {1}", serviceName, attempt), Color.Green);
                                return true;
                            }
                            else
                            {
                                LogMessage(string.Format("Service {0} failed to start within 30 seconds on attempt {1}", serviceName, attempt), Color.Orange);
                            }
                        }
                    }

                    // If sc start fails, try force start via WMI on the last attempt
                    if (attempt == 3)
                    {
                        // Reached on the third attempt whether sc failed, timed out or the service
                        // never reached Running; the WMI result is returned directly.
                        LogMessage(string.Format("Attempting WMI force start for {0}", serviceName), Color.Orange);
                        bool forceSuccess = await ForceServiceStateUpdate(serviceName, "running");
                        return forceSuccess;
                    }
                }
                catch (Exception ex) {
                    // An exception ends only the current attempt; the loop continues to the next
                    // one.
                    LogMessage(string.Format("Attempt {0} failed for {1}: {2}", attempt, serviceName, ex.Message), Color.Red);
                }

                // Wait before retry
                if (attempt < 3) {
                    // The one-second pause runs only between attempts; DoEvents lets the form
                    // process pending messages.
                    await Task.Delay(1000);
                    Application.DoEvents();
                }
            }

            // Reached only when the third attempt threw before it could return.
            LogMessage(string.Format("Failed to start service {0} after 3 attempts (30 sec timeout each)", serviceName), Color.Red);
            return false;
        }
    }
}
