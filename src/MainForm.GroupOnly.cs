/*
 * Gives each service group a start or stop entry point with no parameters, each passing a fixed
 * group name to StopServiceGroupOnly or StartServiceGroupOnly, and adds a confirmed force stop for
 * a named group. The force stop runs as a tracked task. It checks for a conflicting task, cancels
 * any task still running and registers its own. It then asks the user, maps the group name to a
 * service list and stops that list. Once the task is registered, every exit path ends the task and
 * refreshes the status.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;


namespace NordeTia
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Being async void, these wrappers cannot be awaited and their exceptions cannot be caught
        /// by the caller; stop-only covers SQL, CC and Other, while start-only also covers ET and
        /// HSC.
        /// </summary>
        private async void StopSQLServicesOnly()
        {
            await StopServiceGroupOnly("SQL Services");
        }

        private async void StopCCServicesOnly()
        {
            await StopServiceGroupOnly("CC Services");
        }

        private async void StopOtherServicesOnly()
        {
            await StopServiceGroupOnly("Other Services");
        }

        private async void StartETServicesOnly()
        {
            await StartServiceGroupOnly("ET Services");
        }

        private async void StartHSCServicesOnly()
        {
            await StartServiceGroupOnly("HSC Services");
        }

        private async void StartSQLServicesOnly()
        {
            await StartServiceGroupOnly("SQL Services");
        }

        private async void StartCCServicesOnly()
        {
            await StartServiceGroupOnly("CC Services");
        }

        private async void StartOtherServicesOnly()
        {
            await StartServiceGroupOnly("Other Services");
        }

        private async Task ForceStopServiceGroup(string groupName)
        {
            // A conflict ends the method here before any task is registered, so the finally block
            // below is never reached on this path.
            if (CheckTaskConflict(string.Format("Stop {0}", groupName)))
            {
                return;
            }

            if (isTaskRunning)
            {
                await CancelCurrentTask();
            }

            // If registration still fails after cancelling, the method logs and returns without
            // calling EndTask.
            if (!StartTask(string.Format("Stop {0}", groupName)))
            {
                LogMessage(string.Format("Could not start stop task for {0}", groupName), Color.Red);
                return;
            }

            try
            {
                try
                {
                    DialogResult result = MessageBox.Show(string.Format("FORCE STOP WARNING - {0}\n\nForce stopping {0} may:\nCause data loss\nCorrupt databases\nLeave system in unstable state\n\nAre you ABSOLUTELY SURE you want to force stop {0}?", groupName), string.Format("Force Stop {0} Confirmation", groupName), MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button2);
                    // The default button is No, so pressing Enter cancels; this return still
                    // passes through the outer finally, which ends the task.
                    if (result != DialogResult.Yes)
                    {
                        LogMessage(string.Format("Force stop cancelled by user for {0}", groupName), Color.Gray);
                        return;
                    }

                    LogMessage(string.Format("FORCE STOPPING {0} - EXPERT MODE", groupName.ToUpper()), Color.Red);
                    bool success = false;
                    // A name matching none of the five cases leaves success false, so the log
                    // below reports PARTIAL SUCCESS although nothing was stopped.
                    switch (groupName)
                    {
                        case "ET Services":
                            success = await StopServiceGroup("ET Services", GetStopETServices());
                            break;
                        case "HSC Services":
                            success = await StopServiceGroup("HSC Services", GetStopHSCServices());
                            break;
                        case "SQL Services":
                            success = await StopServiceGroup("SQL Services", GetStopSQLServices());
                            break;
                        case "CC Services":
                            success = await StopServiceGroup("CC Services", GetCCServices());
                            break;
                        case "Other Services":
                            success = await StopServiceGroup("Other Services", GetOtherServices());
                            break;
                    }

                    LogMessage(string.Format("Force stop operation completed for {0}: {1}", groupName, success ? "SUCCESS" : "PARTIAL SUCCESS"), success ? Color.DarkGreen : Color.Orange);
                }
                catch (Exception ex)
                {
                    // The error is logged and not rethrown, so the outer finally still ends the
                    // task and updates the status.
                    LogMessage(string.Format("Error in force stop {0}: {1}", groupName, ex.Message), Color.Red);
                }
            }
            finally
            {
                EndTask();
                UpdateStatus();
            }
        }
    }

}
