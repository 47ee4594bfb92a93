/*
 * Stops and starts groups of Windows services in a fixed order from the main form, and kills the
 * processes behind them. The stop sequence first kills the process of every running service, then
 * stops the ET, HSC, SQL, CC and Other groups in that order; the start sequence runs the groups in
 * reverse and kills nothing. Each group's list comes from GetGroupDefinitions, which filters
 * GetExperionServices by GetServiceGroup and sorts by priority. Both sequences show progress in
 * the window title, restore it in a finally block, and call Application.DoEvents between steps so
 * the form keeps processing messages while work runs on the UI thread.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using Microsoft.Win32;

namespace NordeTia
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Finds the service's executable name in the registry and kills every process with that
        /// name, not only the one hosting this service. It returns true once at least one matching
        /// process was found, even if some kills failed or timed out. It returns false when the
        /// name can't be resolved, no process is running, or an outer exception occurs.
        /// </summary>
        private async Task<bool> KillServiceProcess(string serviceName)
        {
            try
            {
                // Get the actual process name for this service
                string processName = await GetServiceProcessName(serviceName);
                
                if (string.IsNullOrEmpty(processName))
                {
                    LogMessage($"Could not determine process name for service {serviceName}", Color.Orange);
                    return false;
                }
                
                LogMessage($"Terminating process: {processName} for service: {serviceName}", Color.Orange);
                
                // GetProcessesByName expects the name without ".exe", which is the form
                // GetServiceProcessName returns.
                var processes = Process.GetProcessesByName(processName);
                
                if (!processes.Any())
                {
                    LogMessage($"No process running for {processName}", Color.Gray);
                    return false;
                }
                
                LogMessage($"Found {processes.Length} process(es) for {processName}", Color.Gray);
                
                foreach (var process in processes)
                {
                    try
                    {
                        // Kill failures are caught per process, so the remaining matches are still
                        // tried.
                        process.Kill();
                        
                        // WaitForExit blocks the calling thread for up to 5 seconds per process,
                        // so three stubborn processes can hold the UI for about 15 seconds.
                        if (!process.WaitForExit(5000))
                        {
                            LogMessage($"Process {processName} did not exit within timeout", Color.Orange);
                        }
                        else
                        {
                            LogMessage($"Killed process: {processName}", Color.Green);
                        }
                    }
                    catch (Exception killEx)
                    {
                        LogMessage($"Failed to kill process {processName}: {killEx.Message}", Color.Red);
                    }
                    finally
                    {
                        // Each Process object from GetProcessesByName is disposed here, whether
                        // the kill worked or not.
                        process.Dispose();
                    }
                }
                
                // Waits one second after the loop before reporting success; the true result means
                // processes were found and handled, not that they all exited.
                await Task.Delay(1000);
                return true;
            }
            catch (Exception ex)
            {
                LogMessage($"Error killing service process for {serviceName}: {ex.Message}", Color.Red);
                return false;
            }
        }
        
        /// <summary>
        /// Despite the async signature this method awaits nothing and runs synchronously. It
        /// returns null when the key or ImagePath is missing, no ".exe" is found, or the registry
        /// read throws.
        /// </summary>
        private async Task<string> GetServiceProcessName(string serviceName)
        {
            try
            {
                using (var key = Registry.LocalMachine.OpenSubKey($@"SYSTEM\CurrentControlSet\Services\{serviceName}"))
                {
                    if (key != null)
                    {
                        // Get the image path from registry
                        var imagePath = key.GetValue("ImagePath")?.ToString();
                        if (!string.IsNullOrEmpty(imagePath))
                        {
                            // Extract process name from image path
                            int exeIndex = imagePath.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
                            // A value of 0 would mean ".exe" starts the string, leaving no name
                            // before it, so only positive indexes go on.
                            if (exeIndex > 0)
                            {
                                // Searches backward from the ".exe" position, so arguments after
                                // the executable are ignored. For "\"C:\\Dir\\svc.exe\" -k x",
                                // this finds the backslash before "svc"; the leading quote lies
                                // before it and is dropped.
                                int startIndex = imagePath.LastIndexOf("\\", exeIndex);
                                if (startIndex >= 0)
                                {
                                    // Takes the text between the backslash and ".exe": with the
                                    // backslash at 6 and ".exe" at 10, the length is 10 - 6 - 1 =
                                    // 3, giving "svc". A bare "svc.exe" with no backslash gives -1
                                    // above and yields null.
                                    string processName = imagePath.Substring(startIndex + 1, exeIndex - startIndex - 1);
                                    LogMessage($"Resolved process name for {serviceName}: {processName}", Color.Gray);
                                    return processName;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogMessage($"Error getting process name for {serviceName}: {ex.Message}", Color.Red);
            }
            
            return null;
        }

        /// <summary>
        /// The Experion service whose name or display name is serviceName, or null.
        /// </summary>
        private ServiceInfo GetServiceByName(string serviceName)
        {
            // Calls GetExperionServices on every lookup, so each call sees the current service
            // state; the first match on either name wins.
            return GetExperionServices().FirstOrDefault(s =>
                string.Equals(s.Name, serviceName, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(s.DisplayName, serviceName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// The CC and Other getters pass true, so the start sequence receives those two groups in
        /// stop order, not start order.
        /// </summary>
        private List<SSServiceDefinition> GetStopETServices() => GetGroupDefinitions("ET", true);
        private List<SSServiceDefinition> GetStopHSCServices() => GetGroupDefinitions("HSC", true);
        private List<SSServiceDefinition> GetStopSQLServices() => GetGroupDefinitions("SQL", true);
        private List<SSServiceDefinition> GetStartETServices() => GetGroupDefinitions("ET", false);
        private List<SSServiceDefinition> GetStartHSCServices() => GetGroupDefinitions("HSC", false);
        private List<SSServiceDefinition> GetStartSQLServices() => GetGroupDefinitions("SQL", false);
        private List<SSServiceDefinition> GetCCServices() => GetGroupDefinitions("CC", true);
        private List<SSServiceDefinition> GetOtherServices() => GetGroupDefinitions("Other", true);

        /// <summary>
        /// The group's Experion services, deployment agent left out, in stop or start order.
        /// </summary>
        private List<SSServiceDefinition> GetGroupDefinitions(string groupName, bool stopOrder)
        {
            // Matches on the exact group string from GetServiceGroup; the deployment agent check
            // is case-insensitive because the display name is lowercased first.
            var services = GetExperionServices().Where(s =>
                !s.DisplayName.ToLower().Contains("deployment agent") &&
                GetServiceGroup(s.Name, s.DisplayName) == groupName);
            // Stop order puts the highest stop priority first, while start order puts the lowest
            // start priority first. OrderBy is stable, so services with equal priority keep their
            // enumeration order.
            services = stopOrder
                ? services.OrderByDescending(s => GetStopPriority(s.DisplayName))
                : services.OrderBy(s => GetStartPriority(s.DisplayName));
            // IsOptional is always false here, so StopServiceGroup logs every service it can't
            // find. DefaultState is copied from the service's StartMode.
            return services.Select(s => new SSServiceDefinition { ServiceName = s.Name, DefaultState = s.StartMode, IsOptional = false }).ToList();
        }

        /// <summary>
        /// Kills the process of each running Experion service (agent left out) whose name holds
        /// filter; "" takes them all.
        /// </summary>
        private async Task TerminateRelatedProcesses(string filter)
        {
            // An empty filter matches every name, because IndexOf("") returns 0. Services are
            // handled one at a time, and each kill can add a one-second pause.
            foreach (var service in GetExperionServices().Where(s =>
                s.State == "Running" &&
                !s.DisplayName.ToLower().Contains("deployment agent") &&
                s.Name.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0))
            {
                // The kill result is ignored, so a failure here doesn't affect the stop sequence's
                // outcome.
                await KillServiceProcess(service.Name);
            }
        }

        private async Task<bool> StopSSServicesSequence()
        {
            LogMessage("Starting SSServices-compliant stop sequence", Color.Blue);
            // The title is saved so the finally block can restore it after the step labels below
            // overwrite it.
            var originalTitle = this.Text;
            this.Text = $"{originalTitle} - Stopping Services...";
            
            try
            {
                // Step 1: Kill related processes first
                await TerminateRelatedProcesses("");
                // Processes pending window messages so the new title and log lines are drawn
                // before the next blocking step.
                Application.DoEvents();
                
                bool success = true;
                
                // Step 2: Stop ET Services
                this.Text = $"{originalTitle} - Stopping ET Services (1/5)...";
                // The &= operator always evaluates its right side, so every group is still stopped
                // after an earlier one fails; success only records that something failed.
                success &= await StopServiceGroup("ET Services", GetStopETServices());
                Application.DoEvents();

                // Step 3: Stop HSC Services
                this.Text = $"{originalTitle} - Stopping HSC Services (2/5)...";
                success &= await StopServiceGroup("HSC Services", GetStopHSCServices());
                Application.DoEvents();

                // Step 4: Stop SQL Services
                this.Text = $"{originalTitle} - Stopping SQL Services (3/5)...";
                success &= await StopServiceGroup("SQL Services", GetStopSQLServices());
                Application.DoEvents();
                
                // Step 5: Stop CC Services
                this.Text = $"{originalTitle} - Stopping CC Services (4/5)...";
                success &= await StopServiceGroup("CC Services", GetCCServices());
                Application.DoEvents();

                // Step 6: Stop Other Services
                this.Text = $"{originalTitle} - Stopping Other Services (5/5)...";
                success &= await StopServiceGroup("Other Services", GetOtherServices());
                Application.DoEvents();

                // Any group returning false, including a cancelled one, turns the result into
                // "PARTIAL SUCCESS" with an orange line.
                LogMessage($"SSServices stop sequence completed: {(success ? "SUCCESS" : "PARTIAL SUCCESS")}", 
                    success ? Color.DarkGreen : Color.Orange);
                
                return success;
            }
            catch (Exception ex)
            {
                // An exception escaping a group call lands here and skips every later group.
                LogMessage($"Error in SSServices stop sequence: {ex.Message}", Color.Red);
                return false;
            }
            finally
            {
                // Runs on success, failure and exception alike, so the title never keeps a step
                // label.
                this.Text = originalTitle;
            }
        }
        
        /// <summary>
        /// Starts the groups in the reverse of the stop order, with the same title and DoEvents
        /// pattern. Results are combined the same way, so a failing group doesn't prevent later
        /// groups from starting.
        /// </summary>
        private async Task<bool> StartSSServicesSequence()
        {
            LogMessage("Starting SSServices-compliant start sequence", Color.Blue);
            var originalTitle = this.Text;
            this.Text = $"{originalTitle} - Starting Services...";
            
            try
            {
                bool success = true;
                
                // Step 1: Start Other Services
                this.Text = $"{originalTitle} - Starting Other Services (1/5)...";
                // GetOtherServices and GetCCServices return stop-ordered lists, so these two
                // groups start in descending stop priority.
                success &= await StartServiceGroup("Other Services", GetOtherServices());
                Application.DoEvents();
                
                // Step 2: Start CC Services
                this.Text = $"{originalTitle} - Starting CC Services (2/5)...";
                success &= await StartServiceGroup("CC Services", GetCCServices());
                Application.DoEvents();

                // Step 3: Start SQL Services
                this.Text = $"{originalTitle} - Starting SQL Services (3/5)...";
                success &= await StartServiceGroup("SQL Services", GetStartSQLServices());
                Application.DoEvents();
                
                // Step 4: Start HSC Services
                this.Text = $"{originalTitle} - Starting HSC Services (4/5)...";
                success &= await StartServiceGroup("HSC Services", GetStartHSCServices());
                Application.DoEvents();
                
                // Step 5: Start ET Services
                this.Text = $"{originalTitle} - Starting ET Services (5/5)...";
                success &= await StartServiceGroup("ET Services", GetStartETServices());
                Application.DoEvents();

                LogMessage($"SSServices start sequence completed: {(success ? "SUCCESS" : "PARTIAL SUCCESS")}", 
                    success ? Color.DarkGreen : Color.Orange);
                
                return success;
            }
            catch (Exception ex)
            {
                LogMessage($"Error in SSServices start sequence: {ex.Message}", Color.Red);
                return false;
            }
            finally
            {
                this.Text = originalTitle;
            }
        }
        
        /// <summary>
        /// Stops each listed service that is currently running, pausing 100 ms after each attempt.
        /// It returns false if any stop failed or threw, or if cancellation was requested; a cancel
        /// returns early without logging the summary.
        /// </summary>
        private async Task<bool> StopServiceGroup(string groupName, List<SSServiceDefinition> services)
        {
            try
            {
                LogMessage($"Stopping {groupName}...", Color.Orange);
                
                bool success = true;
                int processedCount = 0;
                int failedCount = 0;
                
                foreach (var serviceDef in services)
                {
                    // Checked before each service; when cancellationTokenSource is null, the loop
                    // can't be cancelled.
                    if (cancellationTokenSource?.Token.IsCancellationRequested == true)
                    {
                        LogMessage($"Stop operation cancelled for {groupName}", Color.Orange);
                        return false;
                    }
                    
                    try
                    {
                        // Looks the service up again so the state check below uses current data,
                        // not the state from when the list was built.
                        var service = GetServiceByName(serviceDef.ServiceName);
                        if (service == null)
                        {
                            if (!serviceDef.IsOptional)
                                LogMessage($"Service not found: {serviceDef.ServiceName}", Color.Orange);
                            continue;
                        }
                        
                        // Any state other than "Running", such as a pending state, is logged as
                        // already stopped and skipped.
                        if (service.State != "Running")
                        {
                            LogMessage($"Service already stopped: {serviceDef.ServiceName}", Color.Gray);
                            continue;
                        }
                        
                        // Only services that reach a stop attempt are counted. An exception from
                        // the lookup above raises failedCount without raising processedCount, so
                        // "0 processed, 1 failed" is possible.
                        processedCount++;
                        LogMessage($"Stopping: {serviceDef.ServiceName}", Color.Gray);
                        Application.DoEvents();
                        
                        // Passes the resolved service's Name, which can differ from the
                        // definition's name if the match was made on DisplayName.
                        var result = await ForceStopService(service.Name);
                        if (result)
                        {
                            LogMessage($"[STOPPED] {serviceDef.ServiceName}", Color.Green);
                        }
                        else
                        {
                            LogMessage($"[FAILED] {serviceDef.ServiceName}", Color.Red);
                            success = false;
                            failedCount++;
                        }
                        Application.DoEvents();
                    }
                    catch (Exception ex)
                    {
                        LogMessage($"Error stopping {serviceDef.ServiceName}: {ex.Message}", Color.Red);
                        success = false;
                        failedCount++;
                    }
                    
                    // Skipped services jump past this pause through continue, so only attempted or
                    // failed stops wait 100 ms.
                    await Task.Delay(100);
                    Application.DoEvents();
                }
                
                // The line turns orange when any stop failed, even if others in the group
                // succeeded.
                LogMessage($"{groupName}: {processedCount} processed, {failedCount} failed", 
                    failedCount == 0 ? Color.DarkGreen : Color.Orange);
                
                return success;
            }
            catch (Exception ex)
            {
                LogMessage($"Error stopping {groupName}: {ex.Message}", Color.Red);
                return false;
            }
        }
    }
}
