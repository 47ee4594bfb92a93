/*
 * Part of MainForm: starts a named group of services one at a time, plus helpers that stop the
 * services depending on a given service, start its prerequisites, poll until a service reaches a
 * state, and call WMI start or stop directly. StartServiceGroup checks the shared
 * cancellationTokenSource before each service and hands each start to ForceStartService.
 * Application.DoEvents is called between steps so the form keeps repainting the log during the
 * awaited work. Failures are logged in colour rather than thrown. Only StartServiceGroup reports
 * an overall result.
 */
using System;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Drawing;
using System.ServiceProcess;
using System.Management;

namespace NordeTia
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Skipped, already running and missing services never clear allSucceeded. For example,
        /// with one Disabled, one running and one stopped service whose start fails, the summary
        /// reads 1 processed, 1 failed, and the method returns false.
        /// </summary>
        private async Task<bool> StartServiceGroup(string groupName, List<SSServiceDefinition> services)
        {
            LogMessage($"Starting {groupName}...", Color.Orange);
            bool allSucceeded = true;
            int processedCount = 0;
            int failedCount = 0;

            foreach (var service in services)
            {
                // A null token source counts as not cancelled. Cancellation is only checked
                // between services, so a start already in progress finishes first, and the early
                // return skips the summary log.
                if (cancellationTokenSource?.Token.IsCancellationRequested == true)
                {
                    LogMessage($"Start operation cancelled for {groupName}", Color.Orange);
                    return false;
                }

                try
                {
                    ServiceInfo svc = GetServiceByName(service.ServiceName);
                    if (svc != null)
                    {
                        // The skip depends on the definition's DefaultState, not on the installed
                        // service's start mode, and it is checked before the Running test.
                        if (service.DefaultState == "Manual" || service.DefaultState == "Disabled")
                        {
                            LogMessage($"Skipping {service.DefaultState} service: {service.ServiceName}", Color.Gray);
                            continue;
                        }

                        if (svc.State != "Running")
                        {
                            // processedCount counts start attempts only, so skipped services are
                            // left out of the summary figure.
                            processedCount++;
                            LogMessage($"Starting: {service.ServiceName}", Color.Gray);
                            Application.DoEvents();

                            bool success = await ForceStartService(svc.Name);

                            if (success)
                            {
                                LogMessage($"[STARTED] {service.ServiceName}", Color.Green);
                            }
                            else
                            {
                                LogMessage($"[FAILED] {service.ServiceName}", Color.Red);
                                allSucceeded = false;
                                failedCount++;
                            }

                            Application.DoEvents();
                        }
                        else
                        {
                            LogMessage($"Service already running: {service.ServiceName}", Color.Gray);
                            continue;
                        }
                    }
                    else
                    {
                        // A missing optional service is skipped silently. Neither kind of missing
                        // service counts as a failure.
                        if (!service.IsOptional)
                        {
                            LogMessage($"Service not found: {service.ServiceName}", Color.Orange);
                        }
                        continue;
                    }
                }
                catch (Exception ex)
                {
                    // An exception counts as a failure like a failed start, and the loop moves on
                    // to the next service.
                    LogMessage($"Error starting {service.ServiceName}: {ex.Message}", Color.Red);
                    allSucceeded = false;
                    failedCount++;
                }

                // Small delay between starting services to prevent potential conflicts
                await Task.Delay(200);
                // Each `continue` bypasses this point, so the 200 ms pause follows only start
                // attempts and exceptions.
                Application.DoEvents();
            }

            LogMessage($"{groupName}: {processedCount} processed, {failedCount} failed",
                (failedCount == 0) ? Color.DarkGreen : Color.Orange);

            return allSucceeded;
        }

        /// <summary>
        /// Each started service's dependency list is matched with List.Contains, an exact,
        /// case-sensitive comparison against serviceName. Any exception ends the scan, so later
        /// services are not checked, and the error is logged instead of thrown.
        /// </summary>
        private async Task StopDependentServices(string serviceName)
        {
            try
            {
                // Check every running service for a dependency on this service
                string query = "SELECT Name FROM Win32_Service WHERE Started = TRUE";
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(query))
                {
                    foreach (ManagementObject service in searcher.Get())
                    {
                        string depServiceName = service["Name"].ToString();

                        // Check if this service depends on our target service
                        if ((await GetServiceDependencies(depServiceName)).Contains(serviceName))
                        {
                            LogMessage($"Stopping dependent service: {depServiceName}", Color.Orange);
                            // The stop result is ignored, and the scan continues whether or not
                            // the stop succeeded.
                            await ForceStopService(depServiceName);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogMessage($"Error stopping dependent services: {ex.Message}", Color.Red);
            }
        }

        /// <summary>
        /// Prerequisites are started in the order GetServiceDependencies lists them. An exception,
        /// such as a ServiceController reading the status of a nonexistent service, abandons the
        /// rest of the list.
        /// </summary>
        private async Task StartPrerequisiteServices(string serviceName)
        {
            try
            {
                List<string> prerequisites = await GetServiceDependencies(serviceName);
                foreach (string prereq in prerequisites)
                {
                    using (ServiceController prerequisite = new ServiceController(prereq))
                    {
                        if (prerequisite.Status != ServiceControllerStatus.Running)
                        {
                            LogMessage($"Starting prerequisite service: {prereq}", Color.Orange);
                            await ForceStartService(prereq);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogMessage($"Error starting prerequisite services: {ex.Message}", Color.Red);
            }
        }

        // Helper method to wait for service state
        private async Task<bool> WaitForServiceState(string serviceName, ServiceControllerStatus targetState, int timeoutMs)
        {
            DateTime startTime = DateTime.Now;

            try
            {
                // The state is checked before each 500 ms wait. With timeoutMs 2000 that gives
                // checks at about 0, 500, 1000 and 1500 ms, then false. A timeout of zero or less
                // returns false without checking.
                while ((DateTime.Now - startTime).TotalMilliseconds < timeoutMs)
                {
                    // A fresh controller is created on each pass and disposed after its single
                    // status read.
                    using (ServiceController sc = new ServiceController(serviceName))
                    {
                        sc.Refresh();
                        if (sc.Status == targetState) return true;
                    }

                    await Task.Delay(500);
                    Application.DoEvents();
                }
                return false;
            }
            catch
            {
                // Any exception, for example a service name that does not exist, is reported the
                // same way as a timeout.
                return false;
            }
        }

        // Helper method to force service state using WMI
        private async Task<bool> ForceServiceStateUpdate(string serviceName, string targetState)
        {
            try
            {
                // A null name becomes an empty match and so returns false.
                string query = $"SELECT * FROM Win32_Service WHERE Name = '{EscapeWqlString(serviceName)}'";
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(query))
                {
                    foreach (ManagementObject service in searcher.Get())
                    {
                        // Only the first matching object is acted on. A targetState other than
                        // "stopped" or "running" invokes nothing but still returns true after the
                        // delay.
                        if (targetState == "stopped")
                        {
                            // The WMI method's return code is not read, so true means the call was
                            // made, not that the state changed.
                            service.InvokeMethod("StopService", null);
                        }
                        else if (targetState == "running")
                        {
                            service.InvokeMethod("StartService", null);
                        }

                        await Task.Delay(1000);
                        return true;
                    }
                }
                return false;
            }
            catch
            {
                return false;
            }
        }
    }
}
