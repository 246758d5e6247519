/*
 * Gives each test a fresh copy of stubs/share under a unique temp folder, settings loaded from its
 * Settings.xml, and the main window reachable by field and method name through reflection. Every
 * test runs on one shared UI thread: Run queues the test there, waits for it, and rethrows its
 * failure on the caller's thread. A Windows Forms timer on that thread polls the open forms,
 * answering message boxes with Answer and recording their texts, and passing any other new form to
 * OnDialog. Dispose stops the timer, closes the window and deletes the folder.
 */
using Dorbefen.FlexProfiles.ManagementConsole;
using Dorbefen.FlexProfiles.Support;
using Dorbefen.FlexProfiles.Support.Properties;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace EvteToSupport.Tests
{
    // The main window on a copy of stubs/share with its settings, on a thread of its own. Message
    // boxes are answered with Answer (OK where that is the only button) and their texts kept;
    // other dialogs are handed to OnDialog.
    internal sealed class Harness : IDisposable
    {
        /// <summary>
        /// Lets Get, Call and the settings loader reach private members of MainForm, Settings and
        /// the message box form.
        /// </summary>
        private const BindingFlags ALL_MEMBERS = BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public;

        private readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 50 };

        /// <summary>
        /// Each form is handled once, on the first tick it is seen, so a dialog still open on later
        /// ticks is not answered or handed over again.
        /// </summary>
        private readonly HashSet<Form> seen = new HashSet<Form>();

        // Mono's Windows Forms keeps state per thread, and fires timers only under a message loop:
        // every test runs on one UI thread that runs one, as the program's does.
        private static readonly Control Ui = StartUiThread();

        private Harness()
        {
            // The current directory is set to Root because the settings hold relative paths such
            // as stubs/share/..., which then resolve inside Share.
            Root = Path.Combine(Path.GetTempPath(), "evteto-" + Guid.NewGuid().ToString("N"));
            Copy(Path.Combine(Repository, "stubs", "share"), Share);
            Environment.CurrentDirectory = Root;
            // Settings are loaded through their non-public static Load, and every public property
            // is copied onto Settings.Default. Tests change Settings.Default directly, so copying
            // resets whatever the previous test changed.
            Settings loaded = (Settings)typeof(Settings).GetMethod("Load", ALL_MEMBERS).Invoke(null, new object[] { Path.Combine(Share, "Settings.xml") });
            foreach (PropertyInfo property in typeof(Settings).GetProperties(BindingFlags.Instance | BindingFlags.Public))
            {
                property.SetValue(Settings.Default, property.GetValue(loaded));
            }

            timer.Tick += OnTick;
            timer.Start();
        }

        public static string Repository { get; } = FindRepository(AppDomain.CurrentDomain.BaseDirectory);

        public string Root { get; }

        // The copy of stubs/share, where the settings' relative paths lead.
        public string Share => Path.Combine(Root, "stubs", "share");

        public MainForm Form { get; private set; }

        public List<string> Messages { get; } = new List<string>();

        public DialogResult Answer { get; set; } = DialogResult.Yes;

        public Action<Form> OnDialog { get; set; }

        /// <summary>
        /// BeginInvoke queues the test on the UI thread, and the caller blocks until done is set.
        /// Reflective calls through Call wrap failures in TargetInvocationException, so the inner
        /// exception is unwrapped. ExceptionDispatchInfo then rethrows it with its original stack.
        /// </summary>
        public static void Run(Action<Harness> test)
        {
            Exception error = null;
            using (ManualResetEventSlim done = new ManualResetEventSlim())
            {
                Ui.BeginInvoke((Action)(() =>
                {
                    try
                    {
                        using (Harness harness = new Harness())
                        {
                            test(harness);
                        }
                    }
                    catch (Exception e)
                    {
                        error = e;
                    }
                    finally
                    {
                        done.Set();
                    }
                }));
                done.Wait();
            }

            if (error != null)
            {
                ExceptionDispatchInfo.Capture(error is TargetInvocationException ? error.InnerException : error).Throw();
            }
        }

        public MainForm Open()
        {
            Form = new MainForm();
            Form.Show();
            // DoEvents processes the queued messages so the window's load and show handlers have
            // run before the test goes on.
            Application.DoEvents();
            return Form;
        }

        public T Get<T>(string field) => (T)typeof(MainForm).GetField(field, ALL_MEMBERS).GetValue(Form);

        public object Call(string method, params object[] arguments) => typeof(MainForm).GetMethod(method, ALL_MEMBERS).Invoke(Form, arguments);

        public void Search(string text)
        {
            Get<TextBox>("FolderSearchBox").Text = text;
            Call("OnSearchButtonClick", null, EventArgs.Empty);
        }

        public List<string> Users()
        {
            List<string> users = new List<string>();
            foreach (object item in Get<ListBox>("FolderList").Items)
            {
                users.Add(item.ToString());
            }

            return users;
        }

        /// <summary>
        /// The selection is cleared first, so choosing the user who is already selected still
        /// changes the index. If the name is not found, FindStringExact gives -1 and nothing stays
        /// selected.
        /// </summary>
        public void SelectUser(string user)
        {
            ListBox list = Get<ListBox>("FolderList");
            list.SelectedIndex = -1;
            list.SelectedIndex = list.FindStringExact(user);
        }

        public EmptyListView Files => Get<EmptyListView>("FileList");

        // The rows as "title|size|backup size|OS".
        public List<string> Rows()
        {
            List<string> rows = new List<string>();
            foreach (ListViewItem item in Files.Items)
            {
                rows.Add(string.Join("|", item.Text, item.SubItems[1].Text, item.SubItems[2].Text, item.SubItems[3].Text));
            }

            return rows;
        }

        /// <summary>
        /// Selects exactly the rows whose text is among titles, deselecting all others. Returns the
        /// last selected row in list order, or null if none matched.
        /// </summary>
        public ListViewItem Select(params string[] titles)
        {
            ListViewItem last = null;
            foreach (ListViewItem item in Files.Items)
            {
                item.Selected = Array.IndexOf(titles, item.Text) >= 0;
                last = item.Selected ? item : last;
            }

            return last;
        }

        // Opens the list's context menu and runs choose once it shows.
        public ContextMenu ShowContextMenu(Action<ContextMenu> choose = null)
        {
            ContextMenu menu = Get<ContextMenu>("menu");
            // The timer is started before the click because showing the menu does not return until
            // the menu closes. After 100 ms the tick hides the menu through its non-public Hide
            // and then runs choose. The menu returned therefore reflects the items built for the
            // current selection.
            System.Windows.Forms.Timer shown = new System.Windows.Forms.Timer { Interval = 100 };
            shown.Tick += (sender, e) =>
            {
                // Mono's ContextMenu.Show tracks the menu until it closes, as a user's click would.
                shown.Dispose();
                typeof(ContextMenu).GetMethod("Hide", ALL_MEMBERS).Invoke(menu, null);
                choose?.Invoke(menu);
            };
            shown.Start();
            Call("OnFileListMouseClick", Files, new MouseEventArgs(MouseButtons.Right, 1, 5, 5, 0));
            return menu;
        }

        public void Dispose()
        {
            // The timer is stopped first so no tick sees the disposed window. The current
            // directory leaves Root before Root is deleted.
            timer.Dispose();
            Form?.Dispose();
            Environment.CurrentDirectory = Path.GetTempPath();
            Directory.Delete(Root, true);
        }

        private static string FindRepository(string folder) => Directory.Exists(Path.Combine(folder, "stubs", "share")) ? folder : FindRepository(Path.GetDirectoryName(folder));

        /// <summary>
        /// A control is created with its handle on an STA thread, so that BeginInvoke on it runs
        /// code on that thread. ready is set only after the handle exists. Application.Run without
        /// a form keeps that thread's message loop going for the life of the process. Being a
        /// background thread, it does not keep the process alive.
        /// </summary>
        private static Control StartUiThread()
        {
            Control ui = null;
            using (ManualResetEventSlim ready = new ManualResetEventSlim())
            {
                Thread thread = new Thread(() =>
                {
                    ui = new Control();
                    ui.CreateControl();
                    ready.Set();
                    Application.Run();
                });
                thread.IsBackground = true;
                thread.SetApartmentState(ApartmentState.STA);
                thread.Start();
                ready.Wait();
            }

            return ui;
        }

        private static void Copy(string from, string to)
        {
            Directory.CreateDirectory(to);
            foreach (string file in Directory.GetFiles(from))
            {
                File.Copy(file, Path.Combine(to, Path.GetFileName(file)));
            }

            foreach (string folder in Directory.GetDirectories(from))
            {
                Copy(folder, Path.Combine(to, Path.GetFileName(folder)));
            }
        }

        private void OnTick(object sender, EventArgs e)
        {
            // Iterates over a copy, because setting DialogResult closes the form and changes
            // Application.OpenForms during the loop.
            foreach (Form form in ToList(Application.OpenForms))
            {
                if (form == Form || form is ProgressDialog || !seen.Add(form))
                {
                    continue;
                }

                Type type = form.GetType();
                // A message box is recognised by its type name and read through its private text
                // and buttons fields. A box whose only button is OK gets OK. Any other box gets
                // Answer, and setting DialogResult ends the modal box.
                if (type.Name == "MessageBoxForm")
                {
                    Messages.Add((string)type.GetField("msgbox_text", ALL_MEMBERS).GetValue(form));
                    form.DialogResult = (MessageBoxButtons)type.GetField("msgbox_buttons", ALL_MEMBERS).GetValue(form) == MessageBoxButtons.OK ? DialogResult.OK : Answer;
                }
                else
                {
                    OnDialog?.Invoke(form);
                }
            }
        }

        /// <summary>
        /// Copies the collection into a list so the forms can be walked while dialogs close.
        /// </summary>
        private static List<Form> ToList(FormCollection forms)
        {
            List<Form> list = new List<Form>();
            foreach (Form form in forms)
            {
                list.Add(form);
            }

            return list;
        }
    }
}
