/*
 * Holds the main form's expert-mode toggle and two service operations: force-starting one named
 * service group, and switching Experion services that start automatically to disabled. Both
 * operations share one task slot. Each checks for a conflict, cancels and awaits any running task,
 * then claims the slot with StartTask. Once claimed, the slot is released by EndTask and the
 * display refreshed by UpdateStatus in a finally block. The expertModeActive flag set by the
 * toggle decides whether disabling may proceed while services run, and which buttons and captions
 * show.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace NordeTia
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Asks the user to confirm, then hands the group's service list to StartServiceGroup. The
        /// group name picks which list getter is used.
        /// </summary>
        private async Task ForceStartServiceGroup(string groupName)
        {
            // A conflict reported by CheckTaskConflict ends the call before anything changes.
            // Otherwise a still-running task is cancelled and awaited first, so StartTask can
            // claim the slot.
            if (CheckTaskConflict($"Start {groupName}")) return;
            if (isTaskRunning)
            {
                await CancelCurrentTask();
            }

            // The try/finally has not been entered yet, so a refused StartTask skips EndTask and
            // releases nothing this method did not claim.
            if (!StartTask($"Start {groupName}"))
            {
                LogMessage($"Could not start task for {groupName}", Color.Red);
                return;
            }

            try
            {
                // Button2 makes No the default, so pressing Enter declines. The dialog comes after
                // the slot is claimed, so declining still passes through finally and frees it.
                var result = MessageBox.Show(
                    $"FORCE START WARNING - {groupName}\n\nForce starting {groupName} may:\nStart services in wrong order\nBypass dependency checks\nCause system instability\n\nAre you sure you want to force start {groupName}?",
                    $"Force Start {groupName} Confirmation", MessageBoxButtons.YesNo,
                    MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);

                if (result != DialogResult.Yes)
                {
                    LogMessage($"Force start cancelled by user for {groupName}", Color.Gray);
                    return;
                }

                LogMessage($"FORCE STARTING {groupName.ToUpper()} - EXPERT MODE", Color.Red);

                bool success = false;
                // The name must match a case exactly, since the switch is case-sensitive. HSC, SQL
                // and ET use start-specific getters, while CC and Other use the general getters.
                // With no matching case, success stays false.
                switch (groupName)
                {
                    case "HSC Services":
                        success = await StartServiceGroup("HSC Services", GetStartHSCServices());
                        break;
                    case "SQL Services":
                        success = await StartServiceGroup("SQL Services", GetStartSQLServices());
                        break;
                    case "CC Services":
                        success = await StartServiceGroup("CC Services", GetCCServices());
                        break;
                    case "Other Services":
                        success = await StartServiceGroup("Other Services", GetOtherServices());
                        break;
                    case "ET Services":
                        success = await StartServiceGroup("ET Services", GetStartETServices());
                        break;
                }

                // A false result from StartServiceGroup is reported as partial success in orange
                // rather than as a failure.
                LogMessage($"Force start operation completed for {groupName}: {(success ? "SUCCESS" : "PARTIAL SUCCESS")}",
                    success ? Color.DarkGreen : Color.Orange);
            }
            catch (Exception ex)
            {
                // Exceptions are logged, not rethrown, so an async caller does not see them;
                // finally still releases the task slot.
                LogMessage($"Error in force start {groupName}: {ex.Message}", Color.Red);
            }
            finally
            {
                EndTask();
                UpdateStatus();
            }
        }

        /// <summary>
        /// Toggles expert mode. Entering requires a Yes to the warning. Leaving while a task runs
        /// requires agreeing to cancel that task; answering No leaves the mode on.
        /// </summary>
        private async void btnExpertMode_Click(object sender, EventArgs e)
        {
            if (!expertModeActive)
            {
                var result = MessageBox.Show(
                    "EXPERT MODE WARNING \n\nExpert Mode allows you to:\n- Force stop running services (including dependencies)\n- Disable services even while running\n- Override safety checks\n\n- POTENTIAL RISKS:\n- Database corruption\n- Loss of unsaved data\n- System instability\n- Service dependency failures\n\nThis mode should ONLY be used by experienced administrators who understand the consequences.\n\nAre you absolutely sure you want to enable Expert Mode?",
                    "Expert Mode - CRITICAL WARNING", MessageBoxButtons.YesNo,
                    MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);

                if (result == DialogResult.Yes)
                {
                    expertModeActive = true;
                    btnExpertMode.ForeColor = Color.Red;
                    btnExpertMode.Text = "E!";
                    lblWarning.Text = "EXPERT MODE ACTIVE - All safety checks disabled";
                    lblWarning.ForeColor = Color.Red;
                    lblWarning.Visible = true;

                    // UpdateStatus runs before the force-mode captions and the enabled
                    // Enable button are set, so those values win over whatever it assigns.
                    UpdateStatus();

                    btnDisable.Text = "Force Disable";
                    btnEnable.Text = "Force Enable";
                    btnEnable.Enabled = true;

                    // The four force controls are shown only while expert mode is on and are
                    // hidden again when it is turned off.
                    btnForceStop.Visible = true;
                    btnForceStart.Visible = true;
                    btnForceStopDropdown.Visible = true;
                    btnForceStartDropdown.Visible = true;

                    LogMessage("EXPERT MODE ACTIVATED - Use with extreme caution!", Color.Red);
                    UpdateStatus();
                }
            }
            else
            {
                // If the user declines, the method returns before any state changes, so expert
                // mode stays active with the task untouched.
                if (isTaskRunning)
                {
                    var result = MessageBox.Show(
                        $"WARNING: Task '{currentTask}' is currently in progress.\n\nExiting Expert Mode will cancel this task, which may leave the system in an inconsistent state.\n\nDo you want to cancel the current task and exit Expert Mode?",
                        "Task In Progress - Expert Mode", MessageBoxButtons.YesNo,
                        MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);

                    if (result == DialogResult.Yes)
                    {
                        // The cancel is awaited before the flag is cleared, so the cancelled task
                        // finishes while expert mode is still on.
                        await CancelCurrentTask();
                    }
                    else
                    {
                        return;
                    }
                }

                // Reverses the captions, colours and visibility set on entry, then refreshes the
                // status.
                expertModeActive = false;
                btnExpertMode.ForeColor = Color.DarkGray;
                btnExpertMode.Text = "E";
                btnDisable.Text = "Disable Services";
                btnEnable.Text = "Enable Services";

                btnForceStop.Visible = false;
                btnForceStart.Visible = false;
                btnForceStopDropdown.Visible = false;
                btnForceStartDropdown.Visible = false;
                lblWarning.Visible = false;

                LogMessage("Expert Mode deactivated", Color.Blue);
                UpdateStatus();
            }
        }

        /// <summary>
        /// Records the current modes of services set to start automatically, then sets each one to
        /// Disabled in turn. A running service blocks this unless expert mode is on.
        /// </summary>
        private async Task DisableServicesAsync()
        {
            if (CheckTaskConflict("Disable Services")) return;
            if (isTaskRunning)
            {
                await CancelCurrentTask();
            }

            if (!StartTask("Disable Services"))
            {
                LogMessage("Could not start disable task", Color.Red);
                return;
            }

            try
            {
                var allExperionServices = GetExperionServices();
                // Display names are lower-cased before the match, so any service whose name
                // contains "deployment agent" in any casing never blocks disabling. Such a service
                // is still disabled below if its mode is Auto, because that list is taken from all
                // services.
                var runningServices = allExperionServices.Where(s => s.State == "Running" &&
                                                                   !s.DisplayName.ToLower().Contains("deployment agent")).ToList();

                // Without expert mode, any running service stops the operation with a dialog
                // naming them all. With expert mode, the user confirms, and only the startup type
                // changes while the services keep running.
                if (runningServices.Any() && !expertModeActive)
                {
                    var serviceNames = string.Join(", ", runningServices.Select(s => s.DisplayName).ToArray());
                    MessageBox.Show(
                        $"Cannot disable services while they are running.\n\nRunning services: {serviceNames}\n\nPlease stop all Experion services using the Service Control Panel button first.",
                        "Services Still Running", MessageBoxButtons.OK,
                        MessageBoxIcon.Stop);
                    LogMessage("Cannot disable - services are still running", Color.Red);
                    return;
                }
                else if (runningServices.Any() && expertModeActive)
                {
                    var forceResult = MessageBox.Show(
                        $"EXPERT MODE - FORCE DISABLE WARNING\n\n{runningServices.Count} services are currently running.\n\nThis will disable the services' startup configuration but NOT stop them.\n\nRunning services will continue running until manually stopped.\n\nUse the 'Force Stop Services' button to actually stop them.\n\nAre you sure you want to disable startup configuration for running services?",
                        "Force Disable Confirmation", MessageBoxButtons.YesNo,
                        MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);

                    if (forceResult != DialogResult.Yes)
                    {
                        LogMessage("Force disable cancelled by user", Color.Gray);
                        return;
                    }
                    LogMessage("FORCE DISABLING SERVICE STARTUP - EXPERT MODE", Color.Red);
                    LogMessage("Note: Running services will continue running until manually stopped", Color.Orange);
                }

                // Only services whose StartMode is exactly "Auto" are selected. For example, with
                // three services set to Auto, Manual and Disabled, only the first is changed.
                var servicesToDisable = allExperionServices.Where(s => s.StartMode == "Auto").ToList();

                if (!servicesToDisable.Any())
                {
                    LogMessage("No Experion services need to be disabled", Color.Gray);
                    return;
                }

                // Called before any mode changes, so the saved values are the pre-disable modes of
                // exactly the services about to be changed.
                SaveCurrentStates(servicesToDisable);
                int errorCount = 0;

                foreach (var service in servicesToDisable)
                {
                    LogMessage($"Disabling: {service.Name}", Color.Black);
                    // A failure is counted and the loop moves on, so one bad service does not stop
                    // the rest.
                    if (await SetServiceStartMode(service.Name, "Disabled", false))
                    {
                        LogMessage($"[OK] {service.Name} disabled", Color.Green);
                    }
                    else
                    {
                        LogMessage($"[ERROR] Failed to disable {service.Name}", Color.Red);
                        errorCount++;
                    }
                }

                // The success dialog appears only when every service was disabled. With two
                // failures out of five, only a log line reporting 2 errors is written.
                if (errorCount == 0)
                {
                    LogMessage("All target services disabled successfully", Color.DarkGreen);
                    MessageBox.Show("All Experion services have been successfully disabled.",
                        "Services Disabled", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                else
                {
                    LogMessage($"Completed with {errorCount} error(s)", Color.DarkRed);
                }
            }
            catch (Exception ex)
            {
                LogMessage($"Error disabling services: {ex.Message}", Color.Red);
            }
            finally
            {
                // Runs on every exit after StartTask succeeded, including the early returns for a
                // declined prompt or an empty list.
                EndTask();
                UpdateStatus();
            }
        }
    }
}
