using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;
using NordeTia;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NordeTia.Tests
{
    /// <summary>
    /// A station for one test: its own service table in the registry (the tests run with their own
    /// MONO_REGISTRY_PATH), a MainForm built as Program builds it, and a timer that answers each
    /// dialog as a user would, recording its title.
    /// </summary>
    public sealed class Station : IDisposable
    {
        public const int Auto = 2, Manual = 3, Disabled = 4;
        public const string ServicesKey = @"SYSTEM\CurrentControlSet\Services";
        public static readonly string BackupFile = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "NordeTia", "last_backup.csv");
        public static readonly string Root = FindRoot();

        public readonly List<string> Dialogs = new List<string>();
        private readonly Queue<string> answers = new Queue<string>();
        private readonly System.Windows.Forms.Timer answerer = new System.Windows.Forms.Timer { Interval = 100 };
        private Action<Form> onDialog;
        public MainForm Form { get; private set; }

        public Station()
        {
            Registry.LocalMachine.DeleteSubKeyTree(ServicesKey, false);
            File.Delete(BackupFile);
            answerer.Tick += (s, e) => AnswerDialog();
        }

        public void Service(string name, string displayName, int start, bool running = false, int? delayed = null)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(ServicesKey + "\\" + name))
            {
                key.SetValue("DisplayName", displayName);
                key.SetValue("Start", start, RegistryValueKind.DWord);
                key.SetValue("State", running ? "Running" : "Stopped");
                if (delayed.HasValue) key.SetValue("DelayedAutoStart", delayed.Value, RegistryValueKind.DWord);
            }
        }

        public object Value(string name, string valueName)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(ServicesKey + "\\" + name))
                return key.GetValue(valueName);
        }

        public int Start(string name) => (int)Value(name, "Start");
        public bool Running(string name) => (string)Value(name, "State") == "Running";

        public MainForm Open()
        {
            Form = new MainForm();
            Form.Show();
            Pump(() => false, 200);
            answerer.Start();
            return Form;
        }

        public T Get<T>(string field) =>
            (T)typeof(MainForm).GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(Form);

        public void Set(string field, object value) =>
            typeof(MainForm).GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(Form, value);

        public string Status => Get<Label>("lblStatus").Text;
        public string Log => Get<RichTextBox>("rtbLog").Text;

        /// <summary>The answers go, in order, to the dialogs that the click opens.</summary>
        public void Answer(params string[] buttons)
        {
            foreach (string button in buttons) answers.Enqueue(button);
        }

        /// <summary>Runs before the next dialog is answered, with the dialog still open.</summary>
        public void OnDialog(Action<Form> action) => onDialog = action;

        /// <summary>
        /// Clicks a button of the window and waits until the log holds the handler's last line, its
        /// dialogs are answered and its long operation has ended.
        /// </summary>
        public void Click(string button, string lastLogLine, int seconds = 30)
        {
            Get<Button>(button).PerformClick();
            Pump(() => Log.Contains(lastLogLine) && answers.Count == 0 && !Get<bool>("isTaskRunning"), seconds * 1000);
        }

        /// <summary>Calls a private member of the window; a returned Task is pumped to its end.</summary>
        public object Call(string method, params object[] args)
        {
            object result = typeof(MainForm).GetMethods(BindingFlags.Instance | BindingFlags.NonPublic)
                .Single(m => m.Name == method && m.GetParameters().Length == args.Length).Invoke(Form, args);
            if (result is Task task)
            {
                Pump(() => task.IsCompleted, 30000);
                task.GetAwaiter().GetResult();
            }
            return result;
        }

        public static void Pump(Func<bool> done, int milliseconds)
        {
            var clock = Stopwatch.StartNew();
            while (!done() && clock.ElapsedMilliseconds < milliseconds)
            {
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }

        /// <summary>Where text first stands in the log, which holds its lines in the order written.</summary>
        public int At(string text)
        {
            int at = Log.IndexOf(text, StringComparison.Ordinal);
            Assert.True(at >= 0, $"log lacks '{text}':\n{Log}");
            return at;
        }

        private void AnswerDialog()
        {
            Form dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f != Form && f.Visible && !(f is MainForm));
            if (dialog == null) return;
            answerer.Stop();
            Dialogs.Add(dialog.Text);
            Action<Form> action = onDialog;
            onDialog = null;
            action?.Invoke(dialog);
            // A dialog that no answer was queued for is closed with its last button (No, Cancel or
            // OK) and stays in Dialogs for the test to find.
            List<Button> buttons = Buttons(dialog).ToList();
            string wanted = answers.Count > 0 ? answers.Dequeue() : null;
            Button chosen = buttons.FirstOrDefault(b => b.Text.Replace("&", "") == wanted) ?? buttons.Last();
            answerer.Start();
            chosen.PerformClick();
        }

        private static IEnumerable<Button> Buttons(Control parent) =>
            parent.Controls.Cast<Control>().SelectMany(c => c is Button b ? new[] { b } : Buttons(c));

        private static string FindRoot()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(dir, "stubs"))) dir = Path.GetDirectoryName(dir);
            return dir;
        }

        public void Dispose()
        {
            answerer.Stop();
            if (Form != null)
            {
                Get<System.Windows.Forms.Timer>("refreshTimer").Stop();
                Form.Dispose();
            }
        }
    }
}
