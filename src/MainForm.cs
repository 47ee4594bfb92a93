/*
 * Finds Windows services whose display names match a fixed WMI pattern, reports their start modes
 * and run states, and lets the user disable them, run the Enable action, or stop and start them in
 * a ranked order. UpdateStatus is the hub: the constructor, a 30-second timer and most handlers
 * call it to rebuild the label, warning and Disable/Enable buttons from a fresh WMI query. Long
 * handlers wrap their work in StartLongOperation and EndLongOperation, which set isTaskRunning so
 * UpdateStatus leaves the buttons alone meanwhile. Before disabling, start modes are written to a
 * CSV backup under the common application data folder. expertModeActive decides whether running
 * services block an action or are stopped first.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Management;
using System.Security.Principal;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;

namespace NordeTia
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// CommonApplicationData is a machine-wide folder, not a per-user one, so every account on
        /// the machine shares this folder and the backup inside it.
        /// </summary>
        private readonly string backupDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "NordeTia");
        /// <summary>
        /// Set in the constructor instead of inline because a field initializer cannot read another
        /// instance field such as backupDir. BtnEnable_Click tests whether this file exists to
        /// choose its path.
        /// </summary>
        private readonly string backupFile;
        private System.Windows.Forms.Timer refreshTimer;
        /// <summary>
        /// Only BtnExpertMode_Click flips this flag. It changes what UpdateStatus enables, makes
        /// Disable stop running services first instead of refusing, and gates both dropdown menus.
        /// </summary>
        private bool expertModeActive = false;
        /// <summary>
        /// True between StartLongOperation and EndLongOperation. The full Disable, Enable, Force
        /// Stop and Force Start handlers refuse to begin while it is set. UpdateStatus skips its
        /// button and warning updates, so a timer tick cannot unlock Disable or Enable in the
        /// middle of a run.
        /// </summary>
        private bool isTaskRunning = false;
        /// <summary>
        /// Written by StartLongOperation and UpdateCurrentTask and cleared by EndLongOperation. The
        /// window title carries the same text while a task runs.
        /// </summary>
        private string currentTask = "";
        private CancellationTokenSource cancellationTokenSource;

        /// <summary>
        /// The order matters. Controls must exist before LogMessage or UpdateStatus touch them. The
        /// admin check ends the process before any WMI or registry access. The backup folder must
        /// exist before a disable can write into it. The timer starts only after the first status
        /// pass has filled the label.
        /// </summary>
        public MainForm()
        {
            backupFile = Path.Combine(backupDir, "last_backup.csv");
            InitializeComponent();
            CheckAdminRights();
            EnsureBackupDirectory();
            UpdateStatus();
            StartRefreshTimer();
            LogMessage("NordeTia ready", Color.Blue);
        }

        private void CheckAdminRights()
        {
            // The role test reads the current process token, so under UAC an unelevated process of
            // an administrator account also fails it.
            WindowsPrincipal principal = new WindowsPrincipal(WindowsIdentity.GetCurrent());
            if (!principal.IsInRole(WindowsBuiltInRole.Administrator))
            {
                MessageBox.Show("This application requires administrator privileges to manage Windows services.\n\n" +
                    "Please restart as administrator.", "Administrator Rights Required", 
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                // Environment.Exit ends the process from inside the constructor with exit code 1,
                // so the form is never shown and no later constructor step runs.
                Environment.Exit(1);
            }
        }

        private void EnsureBackupDirectory()
        {
            try
            {
                // A failure here only logs a warning. A later SaveCurrentStates would then fail to
                // write, and its exception would end that disable run before any start mode
                // changes.
                if (!Directory.Exists(backupDir))
                {
                    Directory.CreateDirectory(backupDir);
                }
            }
            catch (Exception ex)
            {
                LogMessage($"Warning: Could not create backup directory: {ex.Message}", Color.Orange);
            }
        }

        private void LogMessage(string message, Color color)
        {
            // A call from a worker thread is marshalled to the UI thread with a synchronous Invoke
            // that re-enters this method, so the append below always runs on the thread that owns
            // rtbLog.
            if (rtbLog.InvokeRequired)
            {
                rtbLog.Invoke(new Action(() => LogMessage(message, color)));
                return;
            }
            
            // Setting SelectionColor just before AppendText colours the newly appended line. Each
            // line is stamped with local time, for example "[14:05:09] Status refreshed".
            rtbLog.SelectionColor = color;
            rtbLog.AppendText($"[{DateTime.Now:HH:mm:ss}] {message}\r\n");
            rtbLog.ScrollToCaret();
            // DoEvents pumps pending messages so the log repaints while a handler is still running
            // on the UI thread. Queued clicks and timer ticks can therefore also run at this
            // point.
            Application.DoEvents();
        }

        private void LogMessage(string message)
        {
            LogMessage(message, Color.Black);
        }

        private void ShowMessage(string title, string message, MessageBoxIcon icon)
        {
            MessageBox.Show(message, title, MessageBoxButtons.OK, icon);
        }

        private List<ServiceInfo> GetExperionServices()
        {
            // The list is created outside the try, so a WMI failure partway through still returns
            // whatever was collected, possibly nothing. Callers treat an empty list as no matching
            // services.
            var services = new List<ServiceInfo>();
            try
            {
                // Matches any service whose display name contains the pattern text anywhere.
                // Callers then leave out entries whose display name contains "deployment agent".
                string query = "SELECT * FROM Win32_Service WHERE DisplayName LIKE '%Experion%'";
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(query))
                using (ManagementObjectCollection results = searcher.Get())
                {
                    // Each ManagementObject is disposed once its properties are copied into a
                    // ServiceInfo, so no WMI objects stay open after the loop.
                    foreach (ManagementObject obj in results)
                    using (obj)
                    {
                        // Missing WMI properties become empty strings, so later Contains and
                        // equality tests never see null. StartMode keeps the WMI spelling, such as
                        // Auto, Manual or Disabled, which is what the rest of the class compares
                        // against.
                        services.Add(new ServiceInfo
                        {
                            Name = obj["Name"]?.ToString() ?? "",
                            DisplayName = obj["DisplayName"]?.ToString() ?? "",
                            StartMode = obj["StartMode"]?.ToString() ?? "",
                            State = obj["State"]?.ToString() ?? "",
                            DelayedAutoStart = GetDelayedAutoStart(obj["Name"]?.ToString() ?? "")
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                LogMessage($"Error getting Experion services: {ex.Message}", Color.Red);
            }
            return services;
        }

        private bool GetDelayedAutoStart(string serviceName)
        {
            try
            {
                // A missing key gives null through key?, so an unknown service name yields false
                // instead of an exception.
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey($"SYSTEM\\CurrentControlSet\\Services\\{serviceName}"))
                {
                    object value = key?.GetValue("DelayedAutoStart");
                    // Only a stored 1 counts. A 0, an absent value, or anything Convert cannot
                    // turn into an int gives false; the last case goes through the catch below.
                    return value != null && Convert.ToInt32(value) == 1;
                }
            }
            catch
            {
                return false;
            }
        }

        private bool GetOriginalDelayedAutoStart(string serviceName)
        {
            try
            {
                // Unlike GetDelayedAutoStart, a 0 or absent registry value does not end the test
                // here. The service still counts as delayed when its name or display name matches
                // IsKnownDelayedService, and each true result is logged in grey with its reason.
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey($"SYSTEM\\CurrentControlSet\\Services\\{serviceName}"))
                {
                    if (key != null)
                    {
                        // First check if DelayedAutoStart exists in registry
                        object value = key.GetValue("DelayedAutoStart");
                        if (value != null && Convert.ToInt32(value) == 1)
                        {
                            LogMessage($"Service {serviceName}: Found DelayedAutoStart=1 in registry", Color.Gray);
                            return true;
                        }
                        
                        // Check if this is a known delayed service
                        object displayNameValue = key.GetValue("DisplayName");
                        // An absent DisplayName value leaves an empty string, so only the service
                        // name can then match a pattern.
                        string displayName = displayNameValue?.ToString() ?? "";
                        
                        // Known services that should be delayed based on service name or display name
                        if (IsKnownDelayedService(serviceName, displayName))
                        {
                            LogMessage($"Service {serviceName}: Known delayed service pattern", Color.Gray);
                            return true;
                        }
                    }
                }
                
                return false;
            }
            catch (Exception ex)
            {
                LogMessage($"Error checking DelayedAutoStart for {serviceName}: {ex.Message}", Color.Red);
                return false;
            }
        }

        private bool IsKnownDelayedService(string serviceName, string displayName)
        {
            string[] knownDelayedPatterns = {
                "eNAP", "PscEvent", "HSCScheduler", "ACERM", "EMDBServer"
            };
            
            // Case-insensitive substring test against both names. For example, a service name
            // "hscschedulersvc" matches the HSCScheduler pattern despite the casing, and a display
            // name containing eNAP anywhere also matches.
            return knownDelayedPatterns.Any(known => 
                serviceName.IndexOf(known, StringComparison.OrdinalIgnoreCase) >= 0 ||
                displayName.IndexOf(known, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        private void UpdateStatus()
        {
            try
            {
                // Every call runs a fresh WMI query plus one registry read per service, so the
                // status reflects the live system and not any list a handler is holding.
                var services = GetExperionServices();
                // With nothing matched, both action buttons are locked and the method returns
                // before the isTaskRunning check. This path therefore applies even while a task
                // runs.
                if (!services.Any())
                {
                    lblStatus.Text = "Status: No Experion Services Found";
                    lblStatus.ForeColor = Color.Gray;
                    btnDisable.Enabled = false;
                    btnEnable.Enabled = false;
                    lblWarning.Visible = false;
                    return;
                }

                int total = services.Count;
                // Running leaves out deployment agent services, but total and the start-mode
                // counts include them. Start modes other than Auto, Manual and Disabled, such as
                // Boot or System, fall into none of the three counts.
                int running = services.Count(s => s.State == "Running" && !s.DisplayName.ToLower().Contains("deployment agent"));
                int automatic = services.Count(s => s.StartMode == "Auto");
                int disabled = services.Count(s => s.StartMode == "Disabled");
                int manual = services.Count(s => s.StartMode == "Manual");

                string statusText;
                Color statusColor;

                // Worked example with 10 services: 6 disabled, 3 auto and 1 manual gives 6 > 4, so
                // DISABLED. 5 auto, 3 disabled and 2 manual gives 5 >= 5, so ENABLED. 4 auto, 3
                // disabled and 3 manual fails both tests and shows MIXED.
                if (disabled > (automatic + manual))
                {
                    statusText = $"Services DISABLED ({disabled}/{total} disabled)";
                    statusColor = Color.DarkRed;
                }
                else if (automatic >= (disabled + manual))
                {
                    statusText = $"Services ENABLED ({automatic}/{total} auto)";
                    statusColor = Color.DarkGreen;
                }
                else
                {
                    statusText = $"Services MIXED ({automatic} auto, {manual} manual, {disabled} disabled)";
                    statusColor = Color.DarkOrange;
                }

                // Add running count if any services are running
                if (running > 0)
                {
                    // For example, 6 of 10 disabled with 2 running shows "Status: Services
                    // DISABLED (6/10 disabled) - 2 RUNNING" in blue, whatever the start-mode
                    // verdict was.
                    statusText += $" - {running} RUNNING";
                    statusColor = Color.Blue; // Override color to indicate active services
                }

                lblStatus.Text = $"Status: {statusText}";
                lblStatus.ForeColor = statusColor;

                // Update button states and warnings only if no task is running
                if (!isTaskRunning)
                {
                    // In expert mode, Enable stays clickable even when nothing is disabled, and
                    // Disable needs at least one Auto service. Running services block neither
                    // button here; they only change the warning text.
                    if (expertModeActive)
                    {
                        // Expert mode: enable all buttons with force operations
                        btnDisable.Enabled = automatic > 0;
                        btnEnable.Enabled = true; // Always allow force enable in expert mode
                        btnDisable.Text = "Force Disable";
                        btnEnable.Text = "Force Enable";
                        
                        if (running > 0)
                        {
                            lblWarning.Text = "EXPERT MODE - Will force stop running services!";
                            lblWarning.ForeColor = Color.Red;
                            lblWarning.Visible = true;
                        }
                        else
                        {
                            lblWarning.Text = "EXPERT MODE ACTIVE - All safety checks disabled";
                            lblWarning.ForeColor = Color.Red;
                            lblWarning.Visible = true;
                        }
                    }
                    else if (running > 0)
                    {
                        // Normal mode: block operations when services are running
                        btnDisable.Enabled = false;
                        // Enable stays available while services run, but only when at least one is
                        // disabled. Disable stays locked until no non-agent service is running.
                        btnEnable.Enabled = disabled > 0;
                        btnDisable.Text = "Disable Services";
                        btnEnable.Text = "Enable Services";
                        lblWarning.Text = "Please stop all Experion services using Service Control Panel first";
                        lblWarning.ForeColor = Color.Red;
                        lblWarning.Visible = true;
                    }
                    else
                    {
                        // Normal mode: no running services, enable buttons normally
                        btnDisable.Enabled = automatic > 0;
                        btnEnable.Enabled = disabled > 0;
                        btnDisable.Text = "Disable Services";
                        btnEnable.Text = "Enable Services";
                        lblWarning.Visible = false;
                    }
                }
            }
            catch (Exception ex)
            {
                LogMessage($"Error updating status: {ex.Message}", Color.Red);
            }
        }

        private void StartRefreshTimer()
        {
            refreshTimer = new System.Windows.Forms.Timer();
            // A Windows Forms timer raises Tick on the UI thread, so UpdateStatus can touch
            // controls directly. It can also fire between the awaits of a long handler, where
            // isTaskRunning keeps it from changing the buttons.
            refreshTimer.Interval = 30000; // 30 seconds
            refreshTimer.Tick += (s, e) => UpdateStatus();
            refreshTimer.Start();
        }

        /// <summary>
        /// Nothing awaits an async void handler, so errors inside the try are caught and shown
        /// here. The stops and delays are awaited, which keeps the window responsive.
        /// </summary>
        private async void BtnDisable_Click(object sender, EventArgs e)
        {
            if (isTaskRunning)
            {
                LogMessage("Another task is already running - please wait", Color.Orange);
                return;
            }

            // This snapshot drives the running check and the backup decision. It is also the list
            // the disable loop walks, unless a force stop refetches it.
            var services = GetExperionServices();
            
            // Enhanced running service detection with force stop option
            bool proceedWithForceStop = false;
            // Outside expert mode, a running service ends the handler before StartLongOperation.
            // No backup is written and no start mode is changed.
            if (services.Any(s => s.State == "Running" && !s.DisplayName.ToLower().Contains("deployment agent")))
            {
                if (!expertModeActive)
                {
                    LogMessage("Services must be stopped before disabling", Color.Red);
                    UpdateStatus();
                    return;
                }
                else
                {
                    // Expert mode: automatically force stop without asking
                    LogMessage("Expert mode: Auto force stopping services before disable", Color.DarkOrange);
                    proceedWithForceStop = true;
                }
            }

            // Save current states before disabling, but only if current config is not already disabled
            var currentDisabledCount = services.Where(s => !s.DisplayName.ToLower().Contains("deployment agent") && s.StartMode == "Disabled").Count();
            // Both counts leave out deployment agent services, the same set the disable loop will
            // touch.
            var totalExperionServices = services.Where(s => !s.DisplayName.ToLower().Contains("deployment agent")).Count();
            
            // Example: 10 non-agent services with 5 or more disabled means no backup is saved, so
            // the earlier backup of enabled start modes is kept when a second run finds protected
            // or running services still enabled. With 4 of 10 disabled, the file is overwritten.
            bool shouldSaveBackup = currentDisabledCount * 2 < totalExperionServices; // Don't backup if already mostly disabled
            
            try
            {
                // Start long operation indication
                StartLongOperation("Disable");
                
                // Force stop if requested
                if (proceedWithForceStop)
                {
                    // Stops run highest GetStopPriority first: HSCSupervisor and IOP names first,
                    // SQL names last. The list comes from the snapshot taken at the click. A
                    // failed stop is logged and the loop moves on.
                    var runningServices = services.Where(s => s.State == "Running" && !s.DisplayName.ToLower().Contains("deployment agent")).ToList();
                    LogMessage($"Force stopping {runningServices.Count} services before disable...", Color.DarkOrange);
                    LogMessage("Desktop Server DA will be stopped; if its status changes to Stopped (Disabled), proceed to other SCADA services", Color.Blue);
                    
                    foreach (var service in runningServices.OrderByDescending(s => GetStopPriority(s.DisplayName)))
                    {
                        // Update current task indicator
                        UpdateCurrentTask($"Force stopping {service.DisplayName}");
                        LogMessage($"Force stopping {service.DisplayName}...", Color.DarkOrange);
                        
                        try
                        {
                            // The stop runs on a pool thread and is awaited, so the UI stays
                            // responsive. A timeout surfaces here as the exception thrown by
                            // WaitForStatus.
                            await StopServiceWithTimeout(service.Name, 60); // 60 second timeout
                            LogMessage($"✓ {service.DisplayName} stopped", Color.Green);
                            
                            // Update status after each service stop
                            UpdateStatus();
                            await Task.Delay(500); // Brief pause to show progress
                        }
                        catch (Exception ex)
                        {
                            LogMessage($"✗ Error stopping {service.DisplayName}: {ex.Message}", Color.Red);
                            UpdateStatus(); // Update status even on error
                        }
                    }
                    
                    // Re-fetch services after force stop
                    services = GetExperionServices();
                }
                
                // The save happens before any start mode changes, so the file holds the modes as
                // they were. It writes every matched service, deployment agents included, using
                // the list refetched after any force stop.
                if (shouldSaveBackup)
                {
                    LogMessage("Saving current service states...", Color.DarkBlue);
                    SaveCurrentStates(services);
                }
                else
                {
                    LogMessage("Services already mostly disabled - preserving existing backup", Color.Gray);
                }
                
                LogMessage("Disabling non-critical services...");

                int disabled = 0;
                int alreadyDisabled = 0;
                int locked = 0;
                int failed = 0;

                // Each non-agent service ends in exactly one outcome: already disabled, left
                // running, protected, disabled, or failed. Running ones are logged but counted in
                // none of the summary totals.
                foreach (var service in services.Where(s => !s.DisplayName.ToLower().Contains("deployment agent")))
                {
                    // Update current task indicator
                    UpdateCurrentTask($"Disabling {service.DisplayName}");
                    
                    if (service.StartMode == "Disabled")
                    {
                        LogMessage($"  Already disabled: {service.DisplayName}", Color.Gray);
                        alreadyDisabled++;
                        continue;
                    }

                    // A service still running here keeps its start mode. In expert mode this
                    // happens only when it was still running at the refetch, for example after a
                    // failed force stop.
                    if (service.State == "Running")
                    {
                        LogMessage($"  Running (will stop at 2:31): {service.DisplayName}", Color.DarkGreen);
                        // Services at 2:31, don't touch them - leave in current state
                        continue;
                    }

                    // Check if this is a protected service that cannot be modified
                    bool isProtectedService = service.DisplayName.ToLower().Contains("advanced server") ||
                                            service.DisplayName.ToLower().Contains("hscindysetupsvc") ||
                                            service.DisplayName.ToLower().Contains("os log service") ||
                                            service.DisplayName.ToLower().Contains("os tag import export");

                    // Protected names are matched as lower-case substrings of the display name.
                    // Those services are counted as locked and never changed.
                    if (isProtectedService)
                    {
                        LogMessage($"  Skipped {service.DisplayName}: protected service", Color.Gray);
                        locked++;
                        continue;
                    }

                    try
                    {
                        // Log delayed auto-start status but don't special-case disable
                        if (service.DelayedAutoStart)
                        {
                            LogMessage($"  {service.DisplayName}: Has DelayedAutoStart=1, now disabling...", Color.Gray);
                        }
                        
                        // SetServiceStartMode reports a nonzero WMI code as a string instead of
                        // throwing, so that case lands in failed. Only thrown exceptions reach the
                        // catches below.
                        string result = SetServiceStartMode(service.Name, "Disabled");
                        
                        if (result == "Success")
                        {
                            LogMessage($"  ✓ {service.DisplayName}", Color.Blue);
                            disabled++;
                        }
                        else
                        {
                            LogMessage($"  ✗ {service.DisplayName}: {result}", Color.Red);
                            failed++;
                        }
                    }
                    catch (System.Runtime.InteropServices.COMException comEx) when (comEx.Message.Contains("Access denied"))
                    {
                        // An access-denied COM error counts as locked, like a protected service,
                        // and not as failed. It therefore does not turn the final dialog into a
                        // warning.
                        LogMessage($"  Skipped {service.DisplayName}: protected system service", Color.Gray);
                        locked++;
                    }
                    catch (Exception ex)
                    {
                        LogMessage($"  ✗ {service.DisplayName}: {ex.Message}", Color.Red);
                        failed++;
                    }
                }

                // Post-disable check: Ensure no disabled services are running
                LogMessage("Checking for disabled services that are still running...", Color.DarkGray);
                // The loop tests Disabled before Running, so a service that was already disabled
                // but still running was only counted as already disabled. It gets stopped here,
                // from this fresh query.
                var currentServices = GetExperionServices();
                var disabledRunning = currentServices.Where(s => 
                    s.StartMode == "Disabled" && 
                    s.State == "Running" && 
                    !s.DisplayName.ToLower().Contains("deployment agent")
                ).ToList();

                int stoppedCount = 0;
                if (disabledRunning.Any())
                {
                    LogMessage($"Found {disabledRunning.Count} disabled services still running - stopping them...", Color.DarkOrange);
                    
                    foreach (var service in disabledRunning)
                    {
                        try
                        {
                            LogMessage($"Stopping disabled service {service.DisplayName}...", Color.Orange);
                            using (ServiceController sc = new ServiceController(service.Name))
                            {
                                // Only a Running service is sent Stop. StopPending is logged and
                                // left alone, other states pass silently, and neither adds to
                                // stoppedCount.
                                if (sc.Status == ServiceControllerStatus.Running)
                                {
                                    sc.Stop();
                                    try
                                    {
                                        // After 30 seconds WaitForStatus throws
                                        // System.ServiceProcess.TimeoutException. The full name
                                        // matters because System.TimeoutException is a different
                                        // type; any other error falls to the outer catch.
                                        sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
                                        LogMessage($"✓ {service.DisplayName} stopped", Color.Green);
                                        stoppedCount++;
                                    }
                                    catch (System.ServiceProcess.TimeoutException)
                                    {
                                        LogMessage($"✗ {service.DisplayName} - stop timeout", Color.Red);
                                    }
                                }
                                else if (sc.Status == ServiceControllerStatus.StopPending)
                                {
                                    LogMessage($"? {service.DisplayName} - already stopping", Color.Blue);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            LogMessage($"✗ {service.DisplayName} - Error: {ex.Message}", Color.Red);
                        }
                    }
                    
                    if (stoppedCount > 0)
                    {
                        LogMessage($"Stopped {stoppedCount} disabled services that were still running", Color.Green);
                    }
                }
                else
                {
                    LogMessage("✓ No disabled services are running - all good!", Color.Green);
                }

                LogMessage($"Summary: {disabled} disabled, {alreadyDisabled} already disabled, {locked} locked, {failed} failed, {stoppedCount} running stopped");
                // The dialog is modal, so the steps below wait until it closes. Any failed change
                // turns the icon into a warning; locked or skipped services do not.
                ShowMessage("Disable Complete", $"Disabled: {disabled}\nAlready disabled: {alreadyDisabled}\nLocked: {locked}\nErrors: {failed}\nDisabled services now stopped: {stoppedCount}", 
                    failed > 0 ? MessageBoxIcon.Warning : MessageBoxIcon.Information);
                
                // Force status update after disable operations
                Application.DoEvents();
                await Task.Delay(500);
                // This refresh runs while isTaskRunning is still true, so it only updates the
                // label. The refresh in finally, after EndLongOperation, is the one that sets the
                // buttons.
                UpdateStatus();
                Application.DoEvents();
            }
            catch (Exception ex)
            {
                LogMessage($"Error during disable: {ex.Message}", Color.Red);
                ShowMessage("Error", $"Error: {ex.Message}", MessageBoxIcon.Error);
            }
            finally
            {
                // EndLongOperation must run before the UpdateStatus below. If isTaskRunning were
                // still true, that refresh would leave Disable and Enable locked from
                // StartLongOperation.
                EndLongOperation();
                
                // Final status update after operation completes
                Application.DoEvents();
                UpdateStatus();
            }
        }

        private async void BtnEnable_Click(object sender, EventArgs e)
        {
            if (isTaskRunning)
            {
                LogMessage("Another task is already running - please wait", Color.Orange);
                return;
            }

            try
            {
                // Check if backup file exists
                if (!File.Exists(backupFile))
                {
                    LogMessage("No backup file found - using intelligent restore", Color.Orange);
                    
                    // Use intelligent restore when no backup exists
                    await EnableServices();
                    
                    // Always refresh status after restore operation
                    Application.DoEvents();
                    await Task.Delay(500);
                    UpdateStatus();
                    // Returning from inside the try still runs the finally, so EndLongOperation
                    // and another refresh follow even though no long operation was started.
                    return;
                }

                // Start long operation indication
                StartLongOperation("Enable");
                
                // Load backup data and restore services
                await EnableServices();
                
                // Always refresh status after backup restore attempt
                Application.DoEvents();
                await Task.Delay(500);
                UpdateStatus();
            }
            catch (Exception ex)
            {
                LogMessage($"Error during enable: {ex.Message}", Color.Red);
                ShowMessage("Error", $"Error: {ex.Message}", MessageBoxIcon.Error);
            }
            finally
            {
                EndLongOperation();
                
                // Final status update after operation completes
                Application.DoEvents();
                UpdateStatus();
            }
        }

        private void BtnRefresh_Click(object sender, EventArgs e)
        {
            // Runs the same pass as the timer, including the button updates when no task is
            // running.
            UpdateStatus();
            LogMessage("Status refreshed", Color.Gray);
        }

        private void BtnServiceControl_Click(object sender, EventArgs e)
        {
            try
            {
                // The executable is looked up at one fixed path under the 32-bit Program Files
                // folder. If the file is absent, the user gets a warning dialog and no process
                // starts. This handler does not refresh the status afterwards.
                string experionPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Honeywell", "Experion PKS", "Utilities", "SSServices", "SSServices.exe");
                if (File.Exists(experionPath))
                {
                    // Process.Start returns without waiting, so the panel runs independently of
                    // this form.
                    System.Diagnostics.Process.Start(experionPath);
                    LogMessage("Launched Experion PKS Control Panel", Color.DarkGreen);
                }
                else
                {
                    LogMessage($"SSServices.exe not found at: {experionPath}", Color.Orange);
                    MessageBox.Show(
                        $"Experion PKS Control Panel not found.\n\n" +
                        $"Expected location: {experionPath}\n\n" +
                        $"Please verify Honeywell Experion PKS is installed.", 
                        "Service Control Panel Not Found",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);
                }
            }
            catch (Exception ex)
            {
                LogMessage($"Error launching Service Control Panel: {ex.Message}", Color.Red);
            }
        }

        private async void BtnWindowsServices_Click(object sender, EventArgs e)
        {
            try
            {
                LogMessage("Starting Windows Services validation...", Color.DarkBlue);
                
                // Find PowerShell validation script
                string scriptPath = Path.Combine(Application.StartupPath, "ValidateServices.ps1");
                
                // The script is expected next to this executable. A missing file ends the handler
                // with a warning that points the user to the control panel button.
                if (!File.Exists(scriptPath))
                {
                    LogMessage("✗ Validation script not found", Color.Red);
                    ShowMessage("Script Not Found", 
                        $"The Experion services validation script was not found at:\n{scriptPath}\n\n" +
                        $"Please use 'Experion PKS Control Panel' to manage services instead.", 
                        MessageBoxIcon.Warning);
                    return;
                }
                
                // Start PowerShell process with the validation script
                System.Diagnostics.ProcessStartInfo psi = new System.Diagnostics.ProcessStartInfo
                {
                    FileName = "powershell.exe",
                    Arguments = $"-ExecutionPolicy Bypass -File \"{scriptPath}\"",
                    WindowStyle = System.Diagnostics.ProcessWindowStyle.Normal,
                    UseShellExecute = true
                };
                
                // UseShellExecute opens PowerShell in its own window, and -ExecutionPolicy Bypass
                // lets the script file run whatever the machine's policy is. The handler does not
                // wait for the script to exit.
                System.Diagnostics.Process.Start(psi);
                LogMessage("Launched External PowerShell Validation Tool", Color.Green);
                LogMessage("Validation tool will open in separate PowerShell window...", Color.Blue);
                
                // Wait a bit and then refresh status
                await Task.Delay(3000);
                // The refresh follows a fixed three-second wait, not the end of the script. Later
                // changes made by the script show only at the next timer tick or Refresh.
                UpdateStatus();
            }
            catch (Exception ex)
            {
                LogMessage($"Error launching validation tool: {ex.Message}", Color.Red);
                ShowMessage("Error", 
                    $"Failed to launch validation tool: {ex.Message}\n\nPlease use 'Experion PKS Control Panel' to manage services.", 
                    MessageBoxIcon.Error);
            }
        }

        private async void BtnForceStop_Click(object sender, EventArgs e)
        {
            if (isTaskRunning)
            {
                LogMessage("Another task is already running - please wait", Color.Orange);
                return;
            }

            // Only running non-agent services are offered. An empty list ends the handler before
            // any confirmation or locking.
            var services = GetExperionServices();
            var runningServices = services.Where(s => s.State == "Running" && 
                !s.DisplayName.ToLower().Contains("deployment agent")).ToList();

            if (!runningServices.Any())
            {
                LogMessage("No running services to stop", Color.Gray);
                ShowMessage("No Services to Stop", "No Experion services are currently running", MessageBoxIcon.Information);
                return;
            }

            var result = MessageBox.Show(
                $"Force stop {runningServices.Count} running Experion services?\n\nThis may take several minutes and cannot be undone.",
                "Confirm Force Stop",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Question);

            // Declining returns before StartLongOperation, so nothing is locked or changed.
            if (result != DialogResult.Yes)
                return;

            try
            {
                // Start long operation indication
                StartLongOperation("Force Stop");
                
                LogMessage($"Force stopping {runningServices.Count} services...");

                // Sort by priority - stop HSCSupervisor and IOP services first
                runningServices = runningServices.OrderByDescending(s => GetStopPriority(s.DisplayName)).ToList();

                foreach (var service in runningServices)
                {
                    // Re-check service status before attempting to stop (it might have been stopped by previous operations)
                    try
                    {
                        // The snapshot may be stale after earlier stops, so each service's live
                        // status is read again. Anything not Running, or whose status cannot be
                        // read, is skipped without counting as an error.
                        using (ServiceController sc = new ServiceController(service.Name))
                        {
                            if (sc.Status != ServiceControllerStatus.Running)
                            {
                                LogMessage($"Skipping {service.DisplayName} - already {sc.Status}", Color.Gray);
                                continue;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        LogMessage($"Could not check status of {service.DisplayName}: {ex.Message}", Color.Gray);
                        continue;
                    }
                    
                    UpdateCurrentTask($"Force stopping {service.DisplayName}");
                    LogMessage($"Force stopping {service.DisplayName}...", Color.DarkOrange);
                    
                    try
                    {
                        // Failures are handled per service, so one timeout or refused stop does
                        // not end the loop.
                        await StopServiceWithTimeout(service.Name, 60); // 60 second timeout
                        LogMessage($"✓ {service.DisplayName} stopped", Color.Green);
                        
                        // Update status after each service stop
                        UpdateStatus();
                        await Task.Delay(500); // Brief pause to show progress
                    }
                    catch (Exception ex)
                    {
                        LogMessage($"✗ Error stopping {service.DisplayName}: {ex.Message}", Color.Red);
                        UpdateStatus(); // Update status even on error
                    }
                }

                LogMessage("Force stop operation completed", Color.Blue);
                ShowMessage("Force Stop Complete", "Services stopped. Check status for any remaining running services.", MessageBoxIcon.Information);
                
                // Final status update to catch any delayed stops
                Application.DoEvents();
                // The one-second pause lets late stops show in this recount. The buttons
                // themselves are only reset by the refresh in finally.
                await Task.Delay(1000);
                UpdateStatus();
            }
            catch (Exception ex)
            {
                LogMessage($"Error during force stop: {ex.Message}", Color.Red);
                ShowMessage("Error", $"Error: {ex.Message}", MessageBoxIcon.Error);
            }
            finally
            {
                EndLongOperation();
                
                // Final status update after operation completes
                Application.DoEvents();
                UpdateStatus();
            }
        }

        private async void BtnForceStart_Click(object sender, EventArgs e)
        {
            if (isTaskRunning)
            {
                LogMessage("Another task is already running - please wait", Color.Orange);
                return;
            }

            var services = GetExperionServices();
            // Candidates are non-agent services set to Auto that are not running. Manual and
            // Disabled services are never started here, whatever their state.
            var automaticServices = services.Where(s => s.StartMode == "Auto" && 
                !s.DisplayName.ToLower().Contains("deployment agent") && s.State != "Running").ToList();

            if (!automaticServices.Any())
            {
                LogMessage("No automatic services to start", Color.Gray);
                ShowMessage("No Services to Start", "No automatic Experion services need to be started", MessageBoxIcon.Information);
                return;
            }

            var result = MessageBox.Show(
                $"Force start {automaticServices.Count} automatic Experion services?",
                "Confirm Force Start",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Question);

            if (result != DialogResult.Yes)
                return;

            try
            {
                // Start long operation indication
                StartLongOperation("Force Start");
                
                LogMessage($"Force starting {automaticServices.Count} services...");
                // This dialog is modal, so the starts begin only after the user closes it.
                ShowMessage("Force Start", $"Starting {automaticServices.Count} automatic services.\n\nThis may take 5-10 minutes.", MessageBoxIcon.Information);

                // Sort by dependency order
                automaticServices = automaticServices.OrderBy(s => GetStartPriority(s.DisplayName)).ToList();

                // Ascending GetStartPriority starts SQL names (rank 0) first, then ordinary
                // services (rank 1), then HSCSupervisor and IOP names (rank 2): the reverse of the
                // stop order.
                foreach (var service in automaticServices)
                {
                    UpdateCurrentTask($"Starting {service.DisplayName}");
                    LogMessage($"Starting {service.DisplayName}...", Color.Green);
                    
                    try
                    {
                        // Each start gets 120 seconds. A timeout or a service that refuses to
                        // start is logged, and the loop goes on to the next one.
                        await StartServiceWithTimeout(service.Name, 120); // 2 minute timeout
                        LogMessage($"✓ {service.DisplayName} started", Color.Green);
                        
                        // Update status after each service start
                        UpdateStatus();
                        await Task.Delay(1000); // Brief pause to show progress
                    }
                    catch (Exception ex)
                    {
                        LogMessage($"✗ Error starting {service.DisplayName}: {ex.Message}", Color.Red);
                        UpdateStatus(); // Update status even on error
                    }
                }

                LogMessage("Force start operation completed", Color.Green);
                ShowMessage("Force Start Complete", "Services started. Check status for final results.", MessageBoxIcon.Information);
                
                // Final status update to catch any delayed starts
                Application.DoEvents();
                await Task.Delay(2000);
                UpdateStatus();
            }
            catch (Exception ex)
            {
                LogMessage($"Error during force start: {ex.Message}", Color.Red);
                ShowMessage("Error", $"Error: {ex.Message}", MessageBoxIcon.Error);
            }
            finally
            {
                EndLongOperation();
                
                // Final status update after operation completes
                Application.DoEvents();
                UpdateStatus();
            }
        }

        private void BtnForceStopDropdown_Click(object sender, EventArgs e)
        {
            if (!expertModeActive) return;

            // A new menu is built on every click and disposed once it has closed; the dispose is
            // posted, so the chosen item's click starts first.
            var menu = new ContextMenuStrip();
            menu.Closed += (s, args) => BeginInvoke((Action)menu.Dispose);
            // The first item reuses the full force-stop handler, which checks isTaskRunning
            // itself. The group strings must match GetServiceGroup's return values exactly,
            // because the group methods compare them with ==.
            menu.Items.Add("Stop All Service Groups", null, (s, args) => BtnForceStop_Click(s, args));
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("Stop ET Services Only", null, async (s, args) => await StopServiceGroupOnly("ET"));
            menu.Items.Add("Stop HSC Services Only", null, async (s, args) => await StopServiceGroupOnly("HSC"));
            menu.Items.Add("Stop SQL Services Only", null, async (s, args) => await StopServiceGroupOnly("SQL"));
            menu.Items.Add("Stop CC Services Only", null, async (s, args) => await StopServiceGroupOnly("CC"));
            menu.Items.Add("Stop Other Services Only", null, async (s, args) => await StopServiceGroupOnly("Other"));
            
            // Showing at the button's height places the menu directly below the arrow button.
            menu.Show(btnForceStopDropdown, new Point(0, btnForceStopDropdown.Height));
        }

        private void BtnForceStartDropdown_Click(object sender, EventArgs e)
        {
            if (!expertModeActive) return;

            var menu = new ContextMenuStrip();
            menu.Closed += (s, args) => BeginInvoke((Action)menu.Dispose);
            // Same layout as the stop menu. The first item reuses the full force-start handler,
            // and each group key must equal a GetServiceGroup result.
            menu.Items.Add("Start All Service Groups", null, (s, args) => BtnForceStart_Click(s, args));
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("Start ET Services Only", null, async (s, args) => await StartServiceGroupOnly("ET"));
            menu.Items.Add("Start HSC Services Only", null, async (s, args) => await StartServiceGroupOnly("HSC"));
            menu.Items.Add("Start SQL Services Only", null, async (s, args) => await StartServiceGroupOnly("SQL"));
            menu.Items.Add("Start CC Services Only", null, async (s, args) => await StartServiceGroupOnly("CC"));
            menu.Items.Add("Start Other Services Only", null, async (s, args) => await StartServiceGroupOnly("Other"));
            
            menu.Show(btnForceStartDropdown, new Point(0, btnForceStartDropdown.Height));
        }

        /// <summary>
        /// Unlike the full force stop, this only sets isTaskRunning (StartLongOperation locks the
        /// other buttons) without checking it, does not re-check live status before stopping, and
        /// stops services in WMI order without a priority sort.
        /// </summary>
        private async Task StopServiceGroupOnly(string groupName)
        {
            // Membership is computed per running non-agent service from both names. For example, a
            // running service whose name starts with hsc falls in HSC, unless either name contains
            // SQL.
            var allServices = GetExperionServices();
            var groupServices = allServices.Where(s => 
                s.State == "Running" && 
                !s.DisplayName.ToLower().Contains("deployment agent") &&
                GetServiceGroup(s.Name, s.DisplayName) == groupName).ToList();

            if (!groupServices.Any())
            {
                LogMessage($"No running {groupName} services to stop", Color.Gray);
                return;
            }

            var result = MessageBox.Show(
                $"Stop {groupServices.Count} running {groupName} services?",
                $"Confirm Stop {groupName} Services",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Question);

            if (result != DialogResult.Yes) return;

            // Locking begins only after confirmation, so an empty group or a No answer leaves the
            // buttons untouched.
            StartLongOperation($"Stop {groupName} Services");
            LogMessage($"Stopping {groupServices.Count} {groupName} services...");

            foreach (var service in groupServices)
            {
                UpdateCurrentTask($"Stopping {service.DisplayName}");
                LogMessage($"Stopping {service.DisplayName}...", Color.Orange);
                
                try
                {
                    await StopServiceWithTimeout(service.Name, 60);
                    LogMessage($"✓ {service.DisplayName} stopped", Color.Green);
                    UpdateStatus();
                    await Task.Delay(500);
                }
                catch (Exception ex)
                {
                    LogMessage($"✗ Error stopping {service.DisplayName}: {ex.Message}", Color.Red);
                    UpdateStatus();
                }
            }

            LogMessage($"{groupName} service stop completed", Color.Blue);
            // Per-service errors are caught inside the loop, so the loop completes.
            // EndLongOperation then unlocks the buttons before the final refresh sets Disable and
            // Enable.
            EndLongOperation();
            UpdateStatus();
        }

        /// <summary>
        /// Like the group stop, this sets isTaskRunning without checking it. It does sort by start
        /// priority, just as the full force start does.
        /// </summary>
        private async Task StartServiceGroupOnly(string groupName)
        {
            var allServices = GetExperionServices();
            // Like the full force start, only Auto services that are not running qualify. A group
            // holding only Manual services reports nothing to start.
            var groupServices = allServices.Where(s => 
                s.State != "Running" && 
                s.StartMode == "Auto" && 
                !s.DisplayName.ToLower().Contains("deployment agent") &&
                GetServiceGroup(s.Name, s.DisplayName) == groupName).ToList();

            if (!groupServices.Any())
            {
                LogMessage($"No automatic {groupName} services to start", Color.Gray);
                return;
            }

            var result = MessageBox.Show(
                $"Start {groupServices.Count} automatic {groupName} services?",
                $"Confirm Start {groupName} Services",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Question);

            if (result != DialogResult.Yes) return;

            StartLongOperation($"Start {groupName} Services");
            LogMessage($"Starting {groupServices.Count} {groupName} services...");
            groupServices = groupServices.OrderBy(s => GetStartPriority(s.DisplayName)).ToList();

            foreach (var service in groupServices)
            {
                UpdateCurrentTask($"Starting {service.DisplayName}");
                LogMessage($"Starting {service.DisplayName}...", Color.Green);
                
                try
                {
                    await StartServiceWithTimeout(service.Name, 120);
                    LogMessage($"✓ {service.DisplayName} started", Color.Green);
                    UpdateStatus();
                    await Task.Delay(1000);
                }
                catch (Exception ex)
                {
                    LogMessage($"✗ Error starting {service.DisplayName}: {ex.Message}", Color.Red);
                    UpdateStatus();
                }
            }

            LogMessage($"{groupName} service start completed", Color.Blue);
            EndLongOperation();
            UpdateStatus();
        }

        private void BtnExpertMode_Click(object sender, EventArgs e)
        {
            // Each click flips the mode. Both branches rely on the UpdateStatus at the end to set
            // the Disable and Enable captions and enabled states; while a task runs, those wait
            // for a later refresh.
            expertModeActive = !expertModeActive;
            
            if (expertModeActive)
            {
                btnExpertMode.BackColor = Color.Red;
                btnExpertMode.ForeColor = Color.White;
                // Only the caption changes in expert mode; the click still launches the same
                // validation script.
                btnWindowsServices.Text = "Services Filtered On";
                this.Text = "NordeTia - Experion Service Manager v2.8.8 [EXPERT MODE]";
                
                // Show force operations
                btnDisable.Location = new Point(15, 55);
                btnEnable.Location = new Point(165, 55);
                // The force buttons and their arrows are shown only in expert mode.
                // EndLongOperation re-enables them in either mode, but while hidden they cannot be
                // clicked.
                btnForceStop.Visible = true;
                btnForceStopDropdown.Visible = true;
                btnForceStart.Visible = true;
                btnForceStartDropdown.Visible = true;
                
                LogMessage("⚠️ EXPERT MODE ACTIVATED - All safety checks bypassed!", Color.Red);
                LogMessage("WARNING: You can now force stop/start services bypassing normal restrictions", Color.OrangeRed);
                
                ShowMessage("Expert Mode Simplified", 
                    "⚠️ EXPERT MODE ACTIVATED!\n\n" +
                    "Available Expert Operations:\n" +
                    "• Disable Services → Automatically stops running services first\n" +
                    "• Enable Services → Always allowed (bypass restrictions)\n" +
                    "• Force Stop Services → Stop services regardless of state\n" +
                    "• Force Start Services → Start services in dependency order\n\n" +
                    "Note: Self-healing functionality has been removed to prevent conflicts with normal operations.\n\n" +
                    "Use Expert Mode with caution as it bypasses safety checks.", 
                    MessageBoxIcon.Warning);
            }
            else
            {
                btnExpertMode.BackColor = this.BackColor;
                btnExpertMode.ForeColor = Color.DarkGray;
                btnWindowsServices.Text = "Windows Services";
                this.Text = "NordeTia - Experion Service Manager v2.8.8";
                
                // Hide force operations - return to normal layout
                btnDisable.Location = new Point(15, 55);
                btnEnable.Location = new Point(165, 55);
                btnForceStop.Visible = false;
                btnForceStopDropdown.Visible = false;
                btnForceStart.Visible = false;
                btnForceStartDropdown.Visible = false;
                
                LogMessage("Expert mode deactivated - Normal operations restored", Color.Blue);
            }
            
            // Update status to reflect the new button states
            UpdateStatus();
        }

        /// <summary>
        /// Locks the action buttons for the length of one handler. isTaskRunning keeps the timer's
        /// UpdateStatus from unlocking Disable and Enable until EndLongOperation.
        /// </summary>
        private void StartLongOperation(string operationName)
        {
            // isTaskRunning is set first, so any UpdateStatus that runs through DoEvents later in
            // the run leaves the buttons alone. Refresh and the two launcher buttons stay enabled
            // throughout.
            isTaskRunning = true;
            currentTask = operationName;
            btnDisable.Enabled = false;
            btnEnable.Enabled = false;
            btnForceStop.Enabled = false;
            btnForceStart.Enabled = false;
            btnForceStopDropdown.Enabled = false;
            btnForceStartDropdown.Enabled = false;
            // EndLongOperation restores the default cursor and the normal title.
            this.Cursor = Cursors.WaitCursor;
            this.Text = $"NordeTia - Experion Service Manager v2.8.8 - {operationName}...";
        }

        private void UpdateCurrentTask(string description)
        {
            currentTask = description;
            // Outside a task only the field changes, so the title keeps its normal text.
            if (isTaskRunning) this.Text = $"NordeTia - Experion Service Manager v2.8.8 - {description}...";
        }

        /// <summary>
        /// Disable and Enable get their states from the UpdateStatus that every caller runs next.
        /// </summary>
        private void EndLongOperation()
        {
            isTaskRunning = false;
            currentTask = "";
            btnForceStop.Enabled = true;
            btnForceStart.Enabled = true;
            btnForceStopDropdown.Enabled = true;
            btnForceStartDropdown.Enabled = true;
            this.Cursor = Cursors.Default;
            // The title is rebuilt from expertModeActive, so the expert suffix comes back when the
            // mode is on.
            this.Text = "NordeTia - Experion Service Manager v2.8.8" + (expertModeActive ? " [EXPERT MODE]" : "");
        }

        /// <summary>
        /// Overwrites last_backup.csv with one row a service: name, start mode, delayed flag. An I/O
        /// error reaches the caller, which then changes nothing.
        /// </summary>
        private void SaveCurrentStates(List<ServiceInfo> services)
        {
            // Example row for a service named Svc1 set to Auto with no delay: "Svc1,Auto,False".
            // The flag goes through bool.ToString, so it reads True or False, and fields are
            // joined with commas as they are, without quoting.
            var lines = new List<string> { "Name,StartMode,DelayedAutoStart" };
            lines.AddRange(services.Select(s => $"{s.Name},{s.StartMode},{s.DelayedAutoStart}"));
            File.WriteAllLines(backupFile, lines);
            LogMessage($"Saved {services.Count} service states to {backupFile}", Color.DarkBlue);
        }

        /// <summary>
        /// Returns "Success" or what went wrong. WMI takes "Automatic" where the program says "Auto".
        /// </summary>
        private string SetServiceStartMode(string serviceName, string startMode)
        {
            // Name is the key of Win32_Service, so at most one object comes back. The loop returns
            // on the first one, and an empty result falls through to "Service not found".
            string query = $"SELECT * FROM Win32_Service WHERE Name = '{EscapeWqlString(serviceName)}'";
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(query))
            {
                foreach (ManagementObject service in searcher.Get())
                {
                    // For example, Auto is sent as Automatic, while Disabled or Manual pass
                    // through unchanged. InvokeMethod returns the method's result as an object,
                    // and any code other than 0 is reported with its number.
                    uint code = Convert.ToUInt32(service.InvokeMethod("ChangeStartMode", new object[] { startMode == "Auto" ? "Automatic" : startMode }));
                    return code == 0 ? "Success" : $"ChangeStartMode failed with code {code}";
                }
            }
            return "Service not found";
        }

        private Task StopServiceWithTimeout(string serviceName, int timeoutSeconds)
        {
            // The blocking ServiceController calls run on a pool thread, so callers can await them
            // from the UI thread. An already stopped service returns at once, a StopPending one is
            // only waited on, and any other state is sent Stop first. If Stopped is not reached
            // within timeoutSeconds, WaitForStatus throws System.ServiceProcess.TimeoutException
            // to the awaiting caller.
            return Task.Run(() =>
            {
                using (ServiceController sc = new ServiceController(serviceName))
                {
                    if (sc.Status == ServiceControllerStatus.Stopped) return;
                    if (sc.Status != ServiceControllerStatus.StopPending) sc.Stop();
                    sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(timeoutSeconds));
                }
            });
        }

        private Task StartServiceWithTimeout(string serviceName, int timeoutSeconds)
        {
            // Mirror of the stop helper. Running returns at once, StartPending is only waited on,
            // and any other state is started. Missing the timeout throws
            // System.ServiceProcess.TimeoutException to the awaiting caller.
            return Task.Run(() =>
            {
                using (ServiceController sc = new ServiceController(serviceName))
                {
                    if (sc.Status == ServiceControllerStatus.Running) return;
                    if (sc.Status != ServiceControllerStatus.StartPending) sc.Start();
                    sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(timeoutSeconds));
                }
            });
        }

        /// <summary>
        /// Higher stops first: HSCSupervisor and IOP services before the rest, SQL services last.
        /// </summary>
        private int GetStopPriority(string displayName)
        {
            // The checks run in order, so a name containing both iop and sql ranks 2. Matching
            // uses lower-cased substrings, so iop anywhere in the name counts. For example, a
            // display name with "SQL Server" gives 0, and one with neither text gives 1.
            string name = displayName.ToLower();
            if (name.Contains("hscsupervisor") || name.Contains("iop")) return 2;
            if (name.Contains("sql")) return 0;
            return 1;
        }

        /// <summary>
        /// Lower starts first: the stop rank read upward, so SQL services start first and
        /// HSCSupervisor and IOP services last.
        /// </summary>
        private int GetStartPriority(string displayName)
        {
            return GetStopPriority(displayName);
        }

        private string GetServiceGroup(string serviceName, string displayName)
        {
            // SQL is tested first on either name, so it wins over any prefix. Prefixes are then
            // tested on the service name only, in the order HSC, CC, ET. A name starting with cc
            // gives CC. A name starting with hsc but containing sql gives SQL. A display name
            // starting with HSC, paired with a service name that does not, gives Other.
            if (serviceName.IndexOf("SQL", StringComparison.OrdinalIgnoreCase) >= 0 ||
                displayName.IndexOf("SQL", StringComparison.OrdinalIgnoreCase) >= 0)
                return "SQL";
            foreach (string prefix in new[] { "HSC", "CC", "ET" })
            {
                if (serviceName.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return prefix;
            }
            return "Other";
        }
    }
}
