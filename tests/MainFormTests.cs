/*
 * Drives the main form end to end against the registry-backed service table. Each test builds its
 * services through a Station, opens the form, and then clicks buttons or calls private methods by
 * name. It checks the status line, the log, the titles of the dialogs shown, and the start mode,
 * delayed flag and running state left in the table. Dialog answers are queued with Answer before
 * the click that raises them. Expert-mode tests first get past the warning dialog with
 * TurnOnExpertMode.
 */
using System;
using System.IO;
using System.Windows.Forms;
using Xunit;
using static NordeTia.Tests.Station;

namespace NordeTia.Tests
{
    public class MainFormTests
    {
        /// <summary>
        /// The deployment agent service: the tests expect Disable and force stop or start to leave
        /// it alone, and expect it to be left out of the RUNNING count.
        /// </summary>
        private const string Agent = "expdeploy";

        /// <summary>
        /// The agent defaults to running, so every test that adds it also checks that a running
        /// agent does not raise the RUNNING count.
        /// </summary>
        private static void AddAgent(Station station, bool running = true) =>
            station.Service(Agent, "Experion PKS Deployment Agent", Auto, running);

        [Fact]
        public void Start_ShowsStatusOfServiceTable()
        {
            using (var station = new Station())
            {
                station.Service("etdatasvc", "Experion PKS ET Data Service", Auto, running: true);
                station.Service("sqlexperion", "Experion PKS SQL Database", Auto);
                station.Service("ccnotify", "Experion PKS CC Notification", Manual);
                station.Service("exptrend", "Experion PKS Trend Archive", Disabled);
                station.Service("spooler", "Print Spooler", Auto, running: true);
                AddAgent(station);
                station.Open();

                // Of the six services, only spooler's display name lacks the wording the other
                // five share, so it is not counted. That leaves five, of which etdatasvc,
                // sqlexperion and the agent are Auto, giving 3/5. Only etdatasvc counts as
                // running, because the agent is excluded.
                Assert.Equal("Status: Services ENABLED (3/5 auto) - 1 RUNNING", station.Status);
                Assert.Contains("NordeTia ready", station.Log);
                // The form is expected to start a periodic refresh; the WinForms Timer interval is
                // in milliseconds, so 30000 is 30 s.
                var timer = station.Get<System.Windows.Forms.Timer>("refreshTimer");
                Assert.True(timer.Enabled);
                Assert.Equal(30000, timer.Interval);
            }
        }

        [Fact]
        public void Refresh_RereadsServiceTable()
        {
            using (var station = new Station())
            {
                station.Service("etdatasvc", "Experion PKS ET Data Service", Auto);
                station.Open();
                Assert.Equal("Status: Services ENABLED (1/1 auto)", station.Status);

                // A change made to the table after Open shows only once btnRefresh is clicked.
                station.Service("etdatasvc", "Experion PKS ET Data Service", Disabled);
                station.Click("btnRefresh", "Status refreshed");
                Assert.Equal("Status: Services DISABLED (1/1 disabled)", station.Status);

                // With the shared wording gone from the display name, the service is no longer
                // recognised; with nothing recognised, both action buttons must be disabled.
                station.Service("etdatasvc", "ET Data Service", Disabled);
                station.Click("btnRefresh", "Status refreshed");
                Assert.Equal("Status: No Experion Services Found", station.Status);
                Assert.False(station.Get<Button>("btnDisable").Enabled);
                Assert.False(station.Get<Button>("btnEnable").Enabled);
            }
        }

        // The status rules: DISABLED, ENABLED and MIXED by the counts, the running count without
        // the deployment agent (always Auto and running here), and the normal-mode button states.
        [Theory]
        [InlineData(1, 0, 1, 4, "Services DISABLED (4/7 disabled)", true, true)]
        [InlineData(2, 0, 1, 2, "Services ENABLED (3/6 auto)", true, true)]
        [InlineData(1, 0, 2, 2, "Services MIXED (2 auto, 2 manual, 2 disabled)", true, true)]
        [InlineData(2, 2, 0, 0, "Services ENABLED (3/3 auto) - 2 RUNNING", false, false)]
        public void Status_FollowsStartModesAndRunningServices(int auto, int running, int manual, int disabled,
            string expected, bool disableOn, bool enableOn)
        {
            using (var station = new Station())
            {
                // Only the first "running" Auto services are marked running, so a row with auto 2
                // and running 2 has both of them running.
                for (int i = 0; i < auto; i++) station.Service("a" + i, "Experion A" + i, Auto, running: i < running);
                for (int i = 0; i < manual; i++) station.Service("m" + i, "Experion M" + i, Manual);
                for (int i = 0; i < disabled; i++) station.Service("d" + i, "Experion D" + i, Disabled);
                AddAgent(station);
                station.Open();

                // The agent adds one Auto service to every row. Row one has 1+1 auto, 1 manual and
                // 4 disabled, so 4 of 7 are disabled. Row two has 3 auto out of 6, so it reads
                // ENABLED. Row three has 2 of each, so it reads MIXED. Row four has 3/3 auto with
                // 2 running, since the agent is not counted.
                Assert.Equal("Status: " + expected, station.Status);
                // Only the last row has services running, and only there are both buttons expected
                // off.
                Assert.Equal(disableOn, station.Get<Button>("btnDisable").Enabled);
                Assert.Equal(enableOn, station.Get<Button>("btnEnable").Enabled);
            }
        }

        /// <summary>
        /// Nothing runs here. The set covers each Disable case: two Auto services (hscscheduler
        /// delayed), one Manual, one already Disabled, expadvsrv, which Disable must skip as
        /// protected, and the agent.
        /// </summary>
        private static void AddStoppedStation(Station station)
        {
            station.Service("etdatasvc", "Experion PKS ET Data Service", Auto);
            station.Service("hscscheduler", "Experion PKS HSC Scheduler", Auto, delayed: 1);
            station.Service("ccnotify", "Experion PKS CC Notification", Manual);
            station.Service("exptrend", "Experion PKS Trend Archive", Disabled);
            station.Service("expadvsrv", "Experion PKS Advanced Server", Auto);
            AddAgent(station);
        }

        [Fact]
        public void Disable_SavesBackupThenDisablesAllButProtectedAndAgent()
        {
            using (var station = new Station())
            {
                AddStoppedStation(station);
                station.Open();
                bool lockedDuringOperation = false;
                // The callback runs while a dialog is up. Calling UpdateStatus there, as the timer
                // would, checks that a refresh in mid-operation does not re-enable the buttons.
                station.OnDialog(dialog =>
                {
                    station.Call("UpdateStatus"); // as the 30 s refresh would
                    lockedDuringOperation = !station.Get<Button>("btnDisable").Enabled && !station.Get<Button>("btnEnable").Enabled;
                });
                station.Answer("OK");
                station.Click("btnDisable", "Summary:");

                Assert.Equal(new[] { "Disable Complete" }, station.Dialogs);
                Assert.True(lockedDuringOperation);
                // Auto and Manual services become Disabled, while the protected service and the
                // agent keep Auto.
                Assert.Equal(Disabled, station.Start("etdatasvc"));
                Assert.Equal(Disabled, station.Start("hscscheduler"));
                Assert.Equal(Disabled, station.Start("ccnotify"));
                Assert.Equal(Auto, station.Start("expadvsrv"));
                Assert.Equal(Auto, station.Start(Agent));
                Assert.Contains("Skipped Experion PKS Advanced Server: protected service", station.Log);
                // 3 disabled are etdatasvc, hscscheduler and ccnotify; 1 already disabled is
                // exptrend; 1 locked is expadvsrv. The agent falls in none of the counts.
                Assert.Contains("Summary: 3 disabled, 1 already disabled, 1 locked, 0 failed", station.Log);
                // The backup has a header line, then one row for each service with its start mode
                // before the disable and its delayed flag; hscscheduler shows True because it was
                // added with delayed: 1.
                string[] backup = File.ReadAllLines(BackupFile);
                Assert.Equal("Name,StartMode,DelayedAutoStart", backup[0]);
                Assert.Contains("etdatasvc,Auto,False", backup);
                Assert.Contains("hscscheduler,Auto,True", backup);
                Assert.Contains("ccnotify,Manual,False", backup);
                Assert.StartsWith("Status: Services DISABLED", station.Status);
            }
        }

        [Fact]
        public void Disable_RefusesWhileAServiceRuns_AndKeepsBackupWhenAlreadyDisabled()
        {
            using (var station = new Station())
            {
                station.Service("etdatasvc", "Experion PKS ET Data Service", Auto);
                station.Service("ccnotify", "Experion PKS CC Notification", Disabled);
                AddAgent(station);
                station.Open();
                // The form's last refresh saw the service stopped, so the refusal shows that
                // Disable checks the running state at click time. It leaves the start mode as it
                // was and writes no backup.
                station.Service("etdatasvc", "Experion PKS ET Data Service", Auto, running: true); // started since the refresh
                station.Click("btnDisable", "Services must be stopped before disabling");
                Assert.Equal(Auto, station.Start("etdatasvc"));
                Assert.False(File.Exists(BackupFile));

                station.Service("etdatasvc", "Experion PKS ET Data Service", Disabled);
                station.Click("btnRefresh", "Status refreshed");
                // Every service is already disabled when this hand-written backup is placed, and
                // Disable is expected to keep its content byte for byte.
                File.WriteAllText(BackupFile, "Name,StartMode,DelayedAutoStart\netdatasvc,Auto,False\n");
                station.Answer("OK");
                station.Click("btnDisable", "Summary:");
                Assert.Contains("preserving existing backup", station.Log);
                Assert.Equal("Name,StartMode,DelayedAutoStart\netdatasvc,Auto,False\n", File.ReadAllText(BackupFile));
            }
        }

        /// <summary>
        /// Answers the expert-mode warning dialog, so the caller continues with expert mode on and
        /// one dialog already recorded.
        /// </summary>
        private static void TurnOnExpertMode(Station station)
        {
            station.Answer("OK");
            station.Click("btnExpertMode", "WARNING: You can now force stop/start");
        }

        [Fact]
        public void Disable_InExpertMode_StopsRunningServicesFirst()
        {
            using (var station = new Station())
            {
                station.Service("sqlexperion", "Experion PKS SQL Database", Auto, running: true);
                station.Service("etdatasvc", "Experion PKS ET Data Service", Auto, running: true);
                station.Service("hscsupervisor", "Experion PKS HSCSupervisor", Auto, running: true);
                station.Open();
                TurnOnExpertMode(station);
                station.Answer("OK");
                station.Click("btnDisable", "Summary:");

                // Running services are expected to stop HSC first, then ET, then SQL, the reverse
                // of the force-start order.
                Assert.True(station.At("Force stopping Experion PKS HSCSupervisor...") < station.At("Force stopping Experion PKS ET Data Service..."));
                Assert.True(station.At("Force stopping Experion PKS ET Data Service...") < station.At("Force stopping Experion PKS SQL Database..."));
                foreach (string name in new[] { "sqlexperion", "etdatasvc", "hscsupervisor" })
                {
                    Assert.False(station.Running(name));
                    Assert.Equal(Disabled, station.Start(name));
                }
            }
        }

        [Fact]
        public void Enable_RestoresTheBackupThatDisableSaved()
        {
            using (var station = new Station())
            {
                AddStoppedStation(station);
                station.Open();
                station.Answer("OK");
                station.Click("btnDisable", "Summary:");
                // A second run, with the protected service still Auto, keeps the first backup.
                station.Answer("OK");
                station.Click("btnDisable", "preserving existing backup");
                // The delayed flags changed since the backup; the restore puts them back.
                station.Service("hscscheduler", "Experion PKS HSC Scheduler", Disabled, delayed: 0);
                station.Service("etdatasvc", "Experion PKS ET Data Service", Disabled, delayed: 1);

                station.Answer("OK");
                // Enable finds the backup left by the first Disable and applies it.
                station.Click("btnEnable", "All services restored from");

                // Two disable completions, one from each run, and then the enable dialog.
                Assert.Equal(new[] { "Disable Complete", "Disable Complete", "Services Enabled" }, station.Dialogs);
                Assert.Equal(Auto, station.Start("etdatasvc"));
                // The delayed flags come back from the backup rows, not from the current table:
                // etdatasvc False gives 0 and hscscheduler True gives 1.
                Assert.Equal(0, station.Value("etdatasvc", "DelayedAutoStart"));
                Assert.Equal(Auto, station.Start("hscscheduler"));
                Assert.Equal(1, station.Value("hscscheduler", "DelayedAutoStart"));
                Assert.Equal(Manual, station.Start("ccnotify"));
                // exptrend was already Disabled before the backup was made, and it stays Disabled
                // after the restore.
                Assert.Equal(Disabled, station.Start("exptrend"));
                Assert.StartsWith("Status: Services ENABLED", station.Status);
            }
        }

        [Fact]
        public void Enable_CountsAFailedRowAndSkipsAnUnreadableOne()
        {
            using (var station = new Station())
            {
                station.Service("etdatasvc", "Experion PKS ET Data Service", Disabled);
                // ghost has no key in the table, so its restore fails and makes the one error.
                // "not a row" cannot be read as a row, so it is logged and skipped without
                // counting. The blank line adds neither a log line nor an error. etdatasvc is
                // restored with its delayed flag True.
                File.WriteAllText(BackupFile, "Name,StartMode,DelayedAutoStart\nghost,Auto,False\nnot a row\n\netdatasvc,Auto,True\n");
                station.Open();
                station.Click("btnEnable", "Restore finished with 1 error(s)");

                // This path is expected to show no dialog at all, not even a confirmation.
                Assert.Empty(station.Dialogs);
                Assert.Contains("Skipping unreadable backup row: not a row", station.Log);
                Assert.Contains("[ERROR] Failed to restore ghost", station.Log);
                Assert.Equal(Auto, station.Start("etdatasvc"));
                Assert.Equal(1, station.Value("etdatasvc", "DelayedAutoStart"));
            }
        }

        [Fact]
        public void Enable_WithoutBackup_CancelledFileDialogChangesNothing()
        {
            using (var station = new Station())
            {
                station.Service("etdatasvc", "Experion PKS ET Data Service", Disabled);
                station.Open();
                // With no backup file a file picker opens; cancelling it must leave the table
                // untouched.
                station.Answer("Cancel");
                station.Click("btnEnable", "Restore canceled");

                Assert.Equal(new[] { "Select NordeTia backup CSV" }, station.Dialogs);
                Assert.Equal(Disabled, station.Start("etdatasvc"));
            }
        }

        [Fact]
        public void Enable_InExpertModeWithoutBackup_SetsDisabledServicesToAuto()
        {
            using (var station = new Station())
            {
                station.Service("hscscheduler", "Experion PKS HSC Scheduler", Disabled);
                station.Service("etdatasvc", "Experion PKS ET Data Service", Disabled);
                station.Service("ccnotify", "Experion PKS CC Notification", Manual);
                station.Open();
                TurnOnExpertMode(station);
                station.Answer("OK");
                station.Click("btnEnable", "All services configuration enabled");

                Assert.Equal(Auto, station.Start("hscscheduler"));
                Assert.Equal(1, station.Value("hscscheduler", "DelayedAutoStart")); // a known delayed service
                Assert.Equal(Auto, station.Start("etdatasvc"));
                Assert.Equal(0, station.Value("etdatasvc", "DelayedAutoStart"));
                Assert.Equal(Manual, station.Start("ccnotify"));
                // Enabling only changes the start mode; it does not start the service.
                Assert.False(station.Running("etdatasvc"));
            }
        }

        [Fact]
        public void ExpertMode_ShowsForceOperationsAndTurnsOffAgain()
        {
            using (var station = new Station())
            {
                station.Service("etdatasvc", "Experion PKS ET Data Service", Auto);
                station.Open();
                TurnOnExpertMode(station);

                // Only the expert-mode warning has been shown so far.
                Assert.Equal(new[] { "Expert Mode Simplified" }, station.Dialogs);
                Assert.EndsWith("[EXPERT MODE]", station.Form.Text);
                Assert.Equal("Force Disable", station.Get<Button>("btnDisable").Text);
                Assert.Equal("Force Enable", station.Get<Button>("btnEnable").Text);
                foreach (string button in new[] { "btnForceStop", "btnForceStopDropdown", "btnForceStart", "btnForceStartDropdown" })
                    Assert.True(station.Get<Button>(button).Visible);
                Assert.True(station.Get<Label>("lblWarning").Visible);

                // A second click turns expert mode off and restores the normal title, button texts
                // and hidden controls.
                station.Click("btnExpertMode", "Expert mode deactivated");
                Assert.Equal("NordeTia - Experion Service Manager v2.8.8", station.Form.Text);
                Assert.Equal("Disable Services", station.Get<Button>("btnDisable").Text);
                Assert.False(station.Get<Button>("btnForceStop").Visible);
                Assert.False(station.Get<Label>("lblWarning").Visible);
            }
        }

        [Fact]
        public void ForceStop_StopsRunningServicesInStopOrder()
        {
            using (var station = new Station())
            {
                station.Service("sqlexperion", "Experion PKS SQL Database", Auto, running: true);
                station.Service("etdatasvc", "Experion PKS ET Data Service", Auto, running: true);
                station.Service("iopmanager", "Experion PKS IOP Manager", Auto, running: true);
                AddAgent(station);
                station.Open();
                TurnOnExpertMode(station);

                // Declining the confirmation must leave every service running.
                station.Answer("No");
                station.Click("btnForceStop", "WARNING: You can now force stop/start");
                Assert.True(station.Running("etdatasvc"));

                // Yes confirms the stop, and OK closes the dialog that follows.
                station.Answer("Yes", "OK");
                station.Click("btnForceStop", "Force stop operation completed");

                // The expected stop order is IOP before ET before SQL.
                Assert.True(station.At("Force stopping Experion PKS IOP Manager...") < station.At("Force stopping Experion PKS ET Data Service..."));
                Assert.True(station.At("Force stopping Experion PKS ET Data Service...") < station.At("Force stopping Experion PKS SQL Database..."));
                Assert.False(station.Running("sqlexperion") || station.Running("etdatasvc") || station.Running("iopmanager"));
                // The agent is excluded from force stop, yet the status still shows no RUNNING,
                // because the agent is not counted there.
                Assert.True(station.Running(Agent));
                Assert.DoesNotContain("RUNNING", station.Status);
            }
        }

        [Fact]
        public void ForceStart_StartsAutoServicesInStartOrder()
        {
            using (var station = new Station())
            {
                station.Service("hscsupervisor", "Experion PKS HSCSupervisor", Auto);
                station.Service("etdatasvc", "Experion PKS ET Data Service", Auto);
                station.Service("sqlexperion", "Experion PKS SQL Database", Auto);
                station.Service("ccnotify", "Experion PKS CC Notification", Manual);
                station.Service("exptrend", "Experion PKS Trend Archive", Disabled);
                AddAgent(station, running: false);
                station.Open();
                TurnOnExpertMode(station);
                // One confirmation and two OK dialogs are queued for this run.
                station.Answer("Yes", "OK", "OK");
                station.Click("btnForceStart", "Force start operation completed", 60);

                // The expected start order is SQL, then ET, then HSC.
                Assert.True(station.At("Starting Experion PKS SQL Database...") < station.At("Starting Experion PKS ET Data Service..."));
                Assert.True(station.At("Starting Experion PKS ET Data Service...") < station.At("Starting Experion PKS HSCSupervisor..."));
                Assert.True(station.Running("sqlexperion") && station.Running("etdatasvc") && station.Running("hscsupervisor"));
                // Only Auto services are started; the Manual and Disabled ones and the agent,
                // which is Auto, stay stopped.
                Assert.False(station.Running("ccnotify") || station.Running("exptrend") || station.Running(Agent));
            }
        }

        // Force stop and start from the dropdowns: one group only, after its own box.
        [Fact]
        public void GroupStopAndStart_ActOnOneGroupOnly()
        {
            using (var station = new Station())
            {
                station.Service("hscsupervisor", "Experion PKS HSCSupervisor", Auto, running: true);
                station.Service("sqlexperion", "Experion PKS SQL Database", Auto, running: true);
                station.Service("etdatasvc", "Experion PKS ET Data Service", Auto);
                station.Service("etalarm", "Experion PKS ET Alarm", Manual);
                station.Open();
                TurnOnExpertMode(station);

                station.Answer("Yes");
                // Call runs the form's private method with a group name. Stopping one group must
                // keep expert mode on and leave the other groups running.
                station.Call("StopServiceGroupOnly", "HSC");
                Assert.False(station.Running("hscsupervisor"));
                Assert.Equal("NordeTia - Experion Service Manager v2.8.8 [EXPERT MODE]", station.Form.Text);
                Assert.True(station.Running("sqlexperion"));

                // Declining leaves the SQL group running.
                station.Answer("No");
                station.Call("StopServiceGroupOnly", "SQL");
                Assert.True(station.Running("sqlexperion"));

                // CC has no running service, so no confirmation is shown; the dialog list at the
                // end has no CC entry.
                station.Call("StopServiceGroupOnly", "CC");
                Assert.Contains("No running CC services to stop", station.Log);

                station.Answer("Yes");
                // Only Auto ET services are started, so etalarm (Manual) stays stopped.
                station.Call("StartServiceGroupOnly", "ET");
                Assert.True(station.Running("etdatasvc"));
                Assert.False(station.Running("etalarm") || station.Running("hscsupervisor"));

                // sqlexperion is Auto but already running, and the message is expected with no
                // dialog.
                station.Call("StartServiceGroupOnly", "SQL");
                Assert.Contains("No automatic SQL services to start", station.Log);
                Assert.Equal(new[] { "Expert Mode Simplified", "Confirm Stop HSC Services", "Confirm Stop SQL Services", "Confirm Start ET Services" }, station.Dialogs);
            }
        }

        [Theory]
        [InlineData("sqlexperion", "Experion PKS Database", "SQL")]
        [InlineData("hscdb", "Experion PKS SQL Instance", "SQL")]
        [InlineData("HSCServer", "Experion PKS Server", "HSC")]
        [InlineData("ccnotify", "Experion PKS CC Notification", "CC")]
        [InlineData("etdatasvc", "Experion PKS ET Data Service", "ET")]
        [InlineData("expcc", "Experion PKS CC Archive", "Other")]
        public void ServiceGroup_ComesFromSqlAnywhereOrTheNamePrefix(string name, string displayName, string group)
        {
            using (var station = new Station())
            {
                station.Open();
                // hscdb lands in SQL because its display name holds SQL, ahead of its hsc prefix.
                // expcc is Other, since CC appears only in its display name. The uppercase name
                // HSCServer still lands in HSC.
                Assert.Equal(group, station.Call("GetServiceGroup", name, displayName));
            }
        }

        [Fact]
        public void ControlPanel_StartsWhenPresentAndWarnsWhenAbsent()
        {
            // The current directory is saved here and put back in finally, so the change does not
            // leak into other tests.
            string workingFolder = Environment.CurrentDirectory;
            using (var station = new Station())
            {
                station.Open();
                try
                {
                    // The control panel is looked for relative to the current directory: from the
                    // stubs folder the launch succeeds, and from the temp folder the not-found
                    // dialog is expected.
                    Environment.CurrentDirectory = Path.Combine(Root, "stubs");
                    station.Click("btnServiceControl", "Launched Experion PKS Control Panel");
                    Assert.Empty(station.Dialogs);

                    Environment.CurrentDirectory = Path.GetTempPath();
                    station.Answer("OK");
                    station.Click("btnServiceControl", "SSServices.exe not found at:");
                    Assert.Equal(new[] { "Service Control Panel Not Found" }, station.Dialogs);
                }
                finally
                {
                    Environment.CurrentDirectory = workingFolder;
                }
            }
        }

        [Fact]
        public void WindowsServices_RunsTheValidationScriptAndRereadsStatus()
        {
            // PATH is saved and restored in finally, for the same reason as the current directory
            // in the test above.
            string path = Environment.GetEnvironmentVariable("PATH");
            string script = Path.Combine(Application.StartupPath, "ValidateServices.ps1");
            using (var station = new Station())
            {
                station.Service("etdatasvc", "Experion PKS ET Data Service", Auto);
                station.Open();
                try
                {
                    // stubs/bin goes first on PATH, joined with ':' as on Unix-like systems.
                    Environment.SetEnvironmentVariable("PATH", Path.Combine(Root, "stubs", "bin") + ":" + path);
                    station.Click("btnWindowsServices", "Launched External PowerShell Validation Tool");
                    // The service changes after the launch, and Pump waits for the status to show
                    // DISABLED, so the form must reread the table once the tool has run.
                    station.Service("etdatasvc", "Experion PKS ET Data Service", Disabled);
                    Station.Pump(() => station.Status.Contains("DISABLED"), 5000);
                    Assert.Equal("Status: Services DISABLED (1/1 disabled)", station.Status);

                    // The script is moved away to reach the not-found path, and finally moves it
                    // back so later runs find it.
                    File.Move(script, script + ".away");
                    station.Answer("OK");
                    station.Click("btnWindowsServices", "Validation script not found");
                    Assert.Equal(new[] { "Script Not Found" }, station.Dialogs);
                }
                finally
                {
                    if (File.Exists(script + ".away")) File.Move(script + ".away", script);
                    Environment.SetEnvironmentVariable("PATH", path);
                }
            }
        }
    }
}
