using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

namespace Tests
{
    /// <summary>
    /// DbMigrate's window under Xvfb, in an application domain of its own whose base folder is the
    /// program folder with its trailing separator, as the program sees it when started. The test
    /// drives the form's own handlers and reads its controls; message boxes get the answer the
    /// test set, and their texts are kept.
    /// </summary>
    public class Gui : MarshalByRefObject, IDisposable
    {
        private static AppDomain _lastDomain;
        private Form _form;
        private Thread _ui;
        private readonly List<string> _messages = new List<string>();
        private DialogResult _answer = DialogResult.OK;
        private string _folder;
        private string[] _logAtMessage = new string[0];

        /// <summary>Writes the service list and starts DbMigrate as the user starts it.</summary>
        public static Gui Start(params string[] services)
        {
            // The window of the test before is closed by now: its domain goes.
            if (_lastDomain != null)
            {
                AppDomain.Unload(_lastDomain);
            }
            string folder = WorkerRun.Folder.TrimEnd('/') + "/";
            File.WriteAllLines(folder + "services.list", services);
            File.Delete(folder + "gardero_info.xml");
            AppDomainSetup setup = new AppDomainSetup();
            setup.ApplicationBase = folder;
            _lastDomain = AppDomain.CreateDomain("DbMigrate", null, setup);
            Gui gui = (Gui)_lastDomain.CreateInstanceAndUnwrap(typeof(Gui).Assembly.FullName, typeof(Gui).FullName);
            gui.Run();
            return gui;
        }

        /// <summary>The service list line of a source installation's Monitor service.</summary>
        public static string Monitor(string source)
        {
            return "eco Sensors Monitor\tStopped\t" + source + "/MonitorService.exe";
        }

        /// <summary>
        /// A destination installation: its folder with the utility stand-in, its version in the
        /// registry, and the service list line of its service.
        /// </summary>
        public static string Destination(string version)
        {
            string folder = Sample.NewFolder() + "/dc";
            Directory.CreateDirectory(folder);
            File.Copy(Path.Combine(WorkerRun.Folder, "ecoDCUtility.jar"), folder + "/ecoDCUtility.jar");
            using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@"SOFTWARE\JavaSoft\Prefs\jaten\eco/D/C"))
            {
                key.SetValue("/Version", version);
            }
            return "ecoDCservice\tRunning\t" + folder + "/ecoDCservice.exe";
        }

        public void Run()
        {
            ManualResetEvent created = new ManualResetEvent(false);
            _ui = new Thread(() =>
            {
                _form = new DbMigrate.DbMigrate();
                _form.HandleCreated += (s, e) => created.Set();
                System.Windows.Forms.Timer answering = new System.Windows.Forms.Timer();
                answering.Interval = 100;
                answering.Tick += (s, e) => AnswerMessageBoxes();
                answering.Start();
                Application.Run(_form);
            });
            _ui.SetApartmentState(ApartmentState.STA);
            _ui.IsBackground = true;
            _ui.Start();
            created.WaitOne();
        }

        private void AnswerMessageBoxes()
        {
            foreach (Form open in new List<Form>(OpenForms()))
            {
                if (open.GetType().Name.Contains("MessageBox"))
                {
                    FieldInfo text = open.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
                    lock (_messages)
                    {
                        _messages.Add(text != null ? (string)text.GetValue(open) : open.Text);
                        // The lines shown and those still queued for the next refresh.
                        List<string> log = new List<string>(Lines((ListBox)Member("listBoxUserLog")));
                        log.AddRange((System.Collections.Concurrent.ConcurrentQueue<string>)Member("_userLog"));
                        _logAtMessage = log.ToArray();
                    }
                    open.DialogResult = _answer;
                }
                FieldInfo owner = open.GetType().GetField("owner", BindingFlags.NonPublic | BindingFlags.Instance);
                FolderBrowserDialog browser = owner == null ? null : owner.GetValue(open) as FolderBrowserDialog;
                if (browser != null && _folder != null)
                {
                    browser.SelectedPath = _folder;
                    open.DialogResult = DialogResult.OK;
                }
            }
        }

        private static IEnumerable<Form> OpenForms()
        {
            foreach (Form open in Application.OpenForms)
            {
                yield return open;
            }
        }

        private T OnUi<T>(Func<T> func)
        {
            return (T)_form.Invoke(func);
        }

        private object Member(string name)
        {
            FieldInfo field = typeof(DbMigrate.DbMigrate).GetField(name, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static);
            return field.GetValue(field.IsStatic ? null : _form);
        }

        /// <summary>Answers the next message boxes with this (Yes, No, OK ...).</summary>
        public void Answer(string result)
        {
            _answer = (DialogResult)Enum.Parse(typeof(DialogResult), result);
        }

        /// <summary>Chooses this folder in the next folder dialogs.</summary>
        public void AnswerFolder(string folder)
        {
            _folder = folder;
        }

        public string[] Messages()
        {
            lock (_messages)
            {
                return _messages.ToArray();
            }
        }

        /// <summary>The user log as it was when the last message box was answered.</summary>
        public string[] LogAtLastMessage()
        {
            lock (_messages)
            {
                return _logAtMessage;
            }
        }

        /// <summary>True once the program has left its message loop (Application.Exit).</summary>
        public bool Exited()
        {
            return !_ui.IsAlive;
        }

        /// <summary>Calls a handler of the form, such as buttonStart_Click, on its thread.</summary>
        public void Click(string handler)
        {
            MethodInfo method = typeof(DbMigrate.DbMigrate).GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
            _form.BeginInvoke(new Action(() => method.Invoke(_form, new object[] { _form, EventArgs.Empty })));
        }

        /// <summary>Asks the form to close, as the window's close box does.</summary>
        public void Close()
        {
            _form.BeginInvoke(new Action(() => _form.Close()));
        }

        public string Text(string control)
        {
            return OnUi(() => ((Control)Member(control)).Text);
        }

        public bool Enabled(string control)
        {
            return OnUi(() => ((Control)Member(control)).Enabled);
        }

        public bool Visible(string control)
        {
            return OnUi(() => ((Control)Member(control)).Visible);
        }

        public void SetText(string control, string text)
        {
            OnUi(() => ((Control)Member(control)).Text = text);
        }

        public void SetChecked(string checkBox, bool value)
        {
            OnUi(() => ((CheckBox)Member(checkBox)).Checked = value);
        }

        /// <summary>The lines of a list box, such as listBoxUserLog or listBoxSummary.</summary>
        public string[] Items(string listBox)
        {
            return OnUi(() => Lines((ListBox)Member(listBox)));
        }

        /// <summary>The lines of a worker tab's log.</summary>
        public string[] WorkerLog(int worker)
        {
            return OnUi(() => Lines(((List<ListBox>)Member("_logForWorkers"))[worker]));
        }

        private static string[] Lines(ListBox listBox)
        {
            List<string> items = new List<string>();
            foreach (object item in listBox.Items)
            {
                items.Add(item.ToString());
            }
            return items.ToArray();
        }

        /// <summary>A field of the form as text, e.g. _running or _exportTo.</summary>
        public string Field(string name)
        {
            return OnUi(() => Convert.ToString(Member(name)));
        }

        public void SetField(string name, string value)
        {
            OnUi(() =>
            {
                FieldInfo field = typeof(DbMigrate.DbMigrate).GetField(name, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static);
                field.SetValue(field.IsStatic ? null : _form, Convert.ChangeType(value, field.FieldType));
                return true;
            });
        }

        /// <summary>Waits until so many user-log lines contain the text; false after the timeout.</summary>
        public bool WaitForLog(string text, int count = 1, int seconds = 120)
        {
            return WaitFor("listBoxUserLog", text, count, seconds);
        }

        /// <summary>Waits until so many lines of a list box contain the text; false after the timeout.</summary>
        public bool WaitFor(string listBox, string text, int count = 1, int seconds = 120)
        {
            for (int i = 0; i < seconds * 10; i++)
            {
                if (Exited())
                {
                    return false;
                }
                int found = 0;
                foreach (string line in Items(listBox))
                {
                    found += line.Contains(text) ? 1 : 0;
                }
                if (found >= count)
                {
                    return true;
                }
                Thread.Sleep(100);
            }
            return false;
        }

        public void Dispose()
        {
            if (!Exited())
            {
                _form.BeginInvoke(new Action(() => Application.ExitThread()));
                _ui.Join(10000);
            }
        }
    }
}
