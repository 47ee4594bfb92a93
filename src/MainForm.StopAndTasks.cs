/*
 * Stops Windows services by force and manages the form's single cancellable task slot.
 * ForceStopService makes up to three attempts. Each attempt checks for cancellation, stops
 * dependent services on the first pass, and asks CheckServiceStopCondition whether a stop is still
 * needed. It then tries `sc.exe stop` and, if that does not end in Stopped, kills the hosting
 * process found through WMI. Dependency lookups go through WMI queries escaped by EscapeWqlString.
 * StartTask, EndTask, CancelCurrentTask and CheckTaskConflict share cancellationTokenSource,
 * isTaskRunning and currentTask, where a non-null token source marks the slot as taken.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.ServiceProcess;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Management;
using System.Text.RegularExpressions;
using System.Diagnostics;

namespace NordeTia
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Returns true once the service is stopped, whether gracefully, by process kill, or
        /// because it was already stopped; returns false on cancellation or after three failed
        /// attempts.
        /// </summary>
        private async Task<bool> ForceStopService(string serviceName)
        {
        for (int attempt = 1; attempt <= 3; attempt++)
        {
            try
            {
                // Cancellation is checked only here, at the start of each attempt, so an attempt
                // already under way runs to its end.
                if (cancellationTokenSource?.Token.IsCancellationRequested == true)
                {
                    LogMessage($"Service stop cancelled for {serviceName}", Color.Orange);
                    return false;
                }

                LogMessage($"Stopping service attempt {attempt}/3: {serviceName}", Color.Gray);

                // On the first attempt, stop all dependent services
                if (attempt == 1)
                    await StopDependentServices(serviceName);

                // Check current state
                if (!await CheckServiceStopCondition(serviceName))
                    return true;

                // Try to stop the service directly with a timeout
                var scStopInfo = new ProcessStartInfo
                {
                    FileName = "sc.exe",
                    Arguments = $"stop \"{serviceName}\"",
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true
                };

                // If sc.exe fails, exits non-zero, or the service does not reach Stopped within
                // the 10000 ms wait, control falls through to the process kill below in the same
                // attempt.
                using (var p = Process.Start(scStopInfo))
                {
                    // An sc.exe that has not exited after 5 seconds goes on to process termination.
                    if (p.WaitForExit(5000) && p.ExitCode == 0) // 5 second timeout
                    {
                        // Wait for service to actually stop
                        if (await WaitForServiceState(serviceName, ServiceControllerStatus.Stopped, 10000))
                        {
                            LogMessage($"Service {serviceName} successfully stopped on attempt {attempt}", Color.Green);
                            return true;
                        }
                    }
                }

                // If direct stop failed, try to kill the process
                LogMessage($"Graceful stop failed for {serviceName}, attempting process termination", Color.Orange);
                // A successful kill still needs ForceServiceStateUpdate to report success;
                // otherwise the attempt counts as failed and the loop retries.
                var killed = await KillServiceProcessById(serviceName);
                if (killed)
                {
                    // Short pause before the state update, giving the service control manager time
                    // to notice the process exit.
                    await Task.Delay(500);
                    if (await ForceServiceStateUpdate(serviceName, "stopped"))
                    {
                        LogMessage($"Service {serviceName} force stopped on attempt {attempt}", Color.Green);
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception, including from Process.Start or the helper calls, only ends this
                // attempt; the loop goes on to the next one.
                LogMessage($"Attempt {attempt} failed for {serviceName}: {ex.Message}", Color.Red);
            }

            // Waits only between attempts, so a final failure is reported without an extra delay:
            // three failed attempts cost at least two seconds of pauses.
            if (attempt < 3)
            {
                await Task.Delay(1000);
                Application.DoEvents(); // Keep UI responsive between attempts
            }
        }

        LogMessage($"Failed to stop service {serviceName} after 3 attempts", Color.Red);
        return false;
        }

        /// <summary>
        /// Looks up the service's hosting process ID through WMI and kills that process with
        /// `taskkill /F`. Only the first result with a non-zero ID is used, and the return value is
        /// taskkill's exit code compared with zero. A missing service, a null or zero process ID,
        /// or any exception yields false.
        /// </summary>
        private async Task<bool> KillServiceProcessById(string serviceName)
        {
        try
        {
            using (var searcher = new ManagementObjectSearcher($"SELECT ProcessId FROM Win32_Service WHERE Name = '{EscapeWqlString(serviceName)}'"))
            {
                foreach (ManagementObject service in searcher.Get())
                {
                    var pid = service["ProcessId"];
                    // Win32_Service reports ProcessId 0 for a service with no running process, so
                    // there is nothing to kill in that case.
                    if (pid != null && Convert.ToInt32(pid) != 0)
                    {
                        var info = new ProcessStartInfo
                        {
                            FileName = "cmd.exe",
                            Arguments = $"/c taskkill /F /PID {pid}",
                            UseShellExecute = false,
                            RedirectStandardOutput = true,
                            RedirectStandardError = true,
                            CreateNoWindow = true
                        };

                        using (var process = Process.Start(info))
                        {
                            // Waits without a timeout, so a hung taskkill blocks here.
                            process.WaitForExit();
                            return process.ExitCode == 0;
                        }
                    }
                }
            }
            return false;
        }
        catch { return false; }
        }

        /// <summary>
        /// Orders services so that each one comes before the services it depends on, which is the
        /// order for stopping them. Each pass takes every service whose dependencies are no longer
        /// in remaining and inserts it at the front. A service taken in a later pass therefore
        /// lands ahead of its dependencies. Example: with [B, A] where A depends on B, pass one
        /// takes B, giving [B], and pass two takes A, giving [A, B].
        /// </summary>
        private async Task<List<ServiceInfo>> SortServicesByDependencies(List<ServiceInfo> services)
        {
        var ordered = new List<ServiceInfo>();
        var remaining = new List<ServiceInfo>(services);

        while (remaining.Any())
        {
            bool progress = false;
            // Walking backwards keeps RemoveAt safe. Inserting at index 0 while walking backwards
            // also keeps services taken in the same pass in their original relative order.
            for (int i = remaining.Count - 1; i >= 0; i--)
            {
                var service = remaining[i];
                var dependencies = await GetServiceDependencies(service.Name);
                // Checked against the live remaining list. A dependency removed earlier in this
                // same pass therefore already counts as resolved.
                if (!dependencies.Any(d => remaining.Any(r => r.Name == d)))
                {
                    ordered.Insert(0, service);
                    remaining.RemoveAt(i);
                    progress = true;
                }
            }

            // Circular or unresolved dependencies: append the rest as they are
            if (!progress && remaining.Any())
            {
                // Leftovers from a cycle go to the end in their current order, and the break
                // ensures the loop ends.
                ordered.AddRange(remaining);
                break;
            }
        }
        return ordered;
        }

        /// <summary>
        /// Returns the names of the services that serviceName depends on, which are the Antecedent
        /// side of each Win32_DependentService link. A query failure is swallowed and returns
        /// whatever names were collected so far, possibly none.
        /// </summary>
        private async Task<List<string>> GetServiceDependencies(string serviceName)
        {
        var dependencies = new List<string>();
        try
        {
            // The WQL string literal needs its backslashes doubled, so the object path
            // `\\.\root\cimv2:Win32_Service.Name="…"` is written with each backslash escaped once
            // for WQL and once for C#.
            using (var searcher = new ManagementObjectSearcher(
                $"SELECT * FROM Win32_DependentService WHERE Dependent='\\\\\\\\.\\\\root\\\\cimv2:Win32_Service.Name=\"{EscapeWqlString(serviceName)}\"'"))
            {
                foreach (ManagementObject obj in searcher.Get())
                {
                    var antecedent = obj["Antecedent"] as string;
                    if (!string.IsNullOrEmpty(antecedent))
                    {
                        // Antecedent is a WMI object path; the capture takes the quoted Name value
                        // from it.
                        var match = Regex.Match(antecedent, "Name=\"([^\"]+)\"");
                        if (match.Success)
                        {
                            dependencies.Add(match.Groups[1].Value);
                        }
                    }
                }
            }
        }
        catch { }
        return dependencies;
        }

        private static string EscapeWqlString(string value)
        {
        // Backslashes are doubled before quotes are escaped, so the backslash added in front of a
        // quote is not doubled again. For example, `a'b` becomes `a\'b`. A null value becomes an
        // empty string.
        return (value ?? string.Empty).Replace("\\", "\\\\").Replace("'", "\\'");
        }

        /// <summary>
        /// Signals the running task's token, then polls every 100 ms for up to 10 seconds for
        /// isTaskRunning to clear. If it is still set, the slot is freed with EndTask. Always
        /// returns true, and returns at once when no task holds the slot.
        /// </summary>
        private async Task<bool> CancelCurrentTask()
        {
        if (isTaskRunning && cancellationTokenSource != null)
        {
            LogMessage($"Cancelling task: {currentTask}", Color.Orange);

            try
            {
                this.Cursor = Cursors.WaitCursor;
                this.Text = "NordeTia - Experion Service Manager v2.8.8 - Cancelling...";

                cancellationTokenSource.Cancel();

                // Wait for graceful cancellation with timeout
                var timeout = DateTime.Now.AddSeconds(10);
                while (isTaskRunning && DateTime.Now < timeout)
                {
                    await Task.Delay(100);
                    Application.DoEvents(); // Keep UI responsive
                }

                if (isTaskRunning)
                {
                    LogMessage($"Force terminating task: {currentTask}", Color.Red);
                    // Releases the slot even though the task's code may still be running; that
                    // code keeps its own reference to the now disposed token source.
                    EndTask();
                }

                return true;
            }
            finally
            {
                // Runs even if Cancel or a callback throws, so the cursor and title are always
                // restored.
                this.Cursor = Cursors.Default;
                this.Text = "NordeTia - Experion Service Manager v2.8.8";
            }
        }
        return true;
        }

        /// <summary>
        /// Takes the cancellable task slot, refusing while another task holds its token. A long
        /// operation holds no token, so a task started inside one goes straight on.
        /// </summary>
        private bool StartTask(string taskName)
        {
        // A second StartTask fails until EndTask clears the token source, so every successful
        // StartTask needs a matching EndTask.
        if (cancellationTokenSource != null)
        {
            return false;
        }
        cancellationTokenSource = new CancellationTokenSource();
        isTaskRunning = true;
        currentTask = taskName;
        return true;
        }

        private void EndTask()
        {
        // Dispose then null: later checks test for null, so clearing the field is what frees the
        // slot.
        cancellationTokenSource?.Dispose();
        cancellationTokenSource = null;
        isTaskRunning = false;
        currentTask = "";
        }

        /// <summary>
        /// Returns true when taskName must not start: another task holds the slot and the user
        /// chose to keep it. No is the default button.
        /// </summary>
        private bool CheckTaskConflict(string taskName)
        {
        if (cancellationTokenSource == null)
        {
            return false;
        }
        var result = MessageBox.Show($"Task '{currentTask}' is currently in progress.\n\nDo you want to cancel it and start '{taskName}'?",
            "Task In Progress", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2);
        // Answering Yes only allows the new task to proceed; nothing is cancelled here, so the
        // caller must free the slot before StartTask can succeed.
        if (result == DialogResult.Yes)
        {
            return false;
        }
        LogMessage($"{taskName} not started - '{currentTask}' is still running", Color.Orange);
        return true;
        }

        /// <summary>
        /// Returns true when a start should be attempted and false when the service is already
        /// running or finished starting. Errors and timeouts lean toward true. Nothing is awaited,
        /// so each WaitForStatus blocks the calling thread for up to three minutes.
        /// </summary>
        private async Task<bool> CheckServiceStartCondition(string serviceName)
        {
        try
        {
            using (var sc = new ServiceController(serviceName))
            {
                sc.Refresh();
                LogMessage($"Previous status of {serviceName}: {sc.Status}", Color.Gray);

                switch (sc.Status)
                    {
                        case ServiceControllerStatus.Stopped:
                            LogMessage($"Service {serviceName} is stopped, attempting to start", Color.Gray);
                            return true;

                        case ServiceControllerStatus.StartPending:
                            LogMessage($"Waiting for {serviceName} to finish starting...", Color.Gray);
                            try
                            {
                                sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromMinutes(3));
                                LogMessage($"Service {serviceName} finished starting", Color.Green);
                                // A timeout while waiting throws, and the catch then returns true
                                // so a start is still tried.
                                return false; // Already started successfully
                            }
                            catch { return true; }

                        case ServiceControllerStatus.StopPending:
                            LogMessage($"Waiting for {serviceName} to stop before starting...", Color.Gray);
                            try
                            {
                                sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromMinutes(3));
                                return true; // Can now start
                            }
                            catch { return true; } // Attempt start anyway

                        case ServiceControllerStatus.Running:
                            LogMessage($"Service {serviceName} already running", Color.Gray);
                            return false; // Already running is fine

                        case ServiceControllerStatus.ContinuePending:
                            LogMessage($"Waiting for {serviceName} to continue...", Color.Gray);
                            try
                            {
                                sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromMinutes(3));
                                return false; // Already running
                            }
                            catch { return true; }

                        // The outcome of the wait is ignored; a start is tried whether or not
                        // Paused was reached.
                        case ServiceControllerStatus.PausePending:
                            LogMessage($"Waiting for {serviceName} to pause before starting...", Color.Gray);
                            try
                            {
                                sc.WaitForStatus(ServiceControllerStatus.Paused, TimeSpan.FromMinutes(3));
                            }
                            catch { }
                            return true; // Try to start anyway

                        case ServiceControllerStatus.Paused:
                            LogMessage($"Service {serviceName} is paused, attempting to start", Color.Gray);
                            return true;

                        // Covers any status value not listed above.
                        default:
                            return true;
                    }
                }
        }
            catch
            {
                // Also covers a service name that does not exist, because reading Status then
                // throws.
                return true; // On error, proceed with start attempt
            }
        }

        /// <summary>
        /// Mirror of CheckServiceStartCondition. Returns true when a stop should be attempted and
        /// false when the service is already stopped or finished stopping.
        /// </summary>
        private async Task<bool> CheckServiceStopCondition(string serviceName)
        {
        try
        {
            // A fresh controller with Refresh ensures the status is read now rather than from a
            // cached value.
            using (var sc = new ServiceController(serviceName))
            {
                sc.Refresh();
                LogMessage($"Previous status of {serviceName}: {sc.Status}", Color.Gray);

                switch (sc.Status)
                    {
                        case ServiceControllerStatus.Stopped:
                            LogMessage($"Service {serviceName} already stopped", Color.Gray);
                            return false; // Already stopped

                        case ServiceControllerStatus.StartPending:
                            LogMessage($"Waiting for {serviceName} to start before stopping...", Color.Gray);
                            try
                            {
                                // A stop is tried even if Running was never reached, because the
                                // timeout exception is swallowed.
                                sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromMinutes(3));
                            }
                            catch { }
                            return true; // Try to stop anyway

                        case ServiceControllerStatus.StopPending:
                            LogMessage($"Waiting for {serviceName} to finish stopping...", Color.Gray);
                            try
                            {
                                // If Stopped is not reached within three minutes, the catch
                                // returns true so ForceStopService goes on to its own stop steps.
                                sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromMinutes(3));
                                LogMessage($"Service {serviceName} finished stopping", Color.Green);
                                return false; // Already stopped
                            }
                            catch { return true; }

                        case ServiceControllerStatus.Running:
                            LogMessage($"Service {serviceName} is running, attempting to stop", Color.Gray);
                            return true;

                        case ServiceControllerStatus.ContinuePending:
                            LogMessage($"Waiting for {serviceName} to continue before stopping...", Color.Gray);
                            try
                            {
                                sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromMinutes(3));
                            }
                            catch { }
                            return true; // Try to stop anyway

                        case ServiceControllerStatus.PausePending:
                            LogMessage($"Waiting for {serviceName} to pause before stopping...", Color.Gray);
                            try
                            {
                                sc.WaitForStatus(ServiceControllerStatus.Paused, TimeSpan.FromMinutes(3));
                            }
                            catch { }
                            return true; // Try to stop anyway

                        case ServiceControllerStatus.Paused:
                            LogMessage($"Service {serviceName} is paused, attempting to stop", Color.Gray);
                            return true;

                        // Any status not handled above falls through to a stop attempt.
                        default:
                            return true;
                    }
            }
        }
        catch
        {
            return true; // On error, proceed with stop attempt
        }
        }
    }
    }
