/*
 * Tests drive the main form end to end through its real controls. Each test builds a fresh form,
 * sets its controls, presses its buttons, and a 50 ms Windows Forms timer answers every message
 * box or folder dialog that opens, recording each message text in _seen. Pump runs the message
 * loop until a condition holds, so background backup work and dialog answers get processed on the
 * test thread. The constructor wipes the settings folder and profile subfolders so each test is a
 * first start, and Dispose cleans up. Parallel runs are disabled because all tests share HOME, the
 * settings file and Application.OpenForms.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace UserprofileBackupTool.Tests
{
    // Drives MainForm through its real controls and dialogs. Under Mono the profile folders come from
    // HOME, read once per process, so the README's test command points HOME at a fresh temporary folder.
    public sealed class MainFormTests : IDisposable
    {
        private static readonly string Home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        /// <summary>
        /// The constructor deletes this folder, so every test sees a first start with no settings
        /// or consent file.
        /// </summary>
        private static readonly string AppDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "UserprofileBackupTool");
        private static readonly string Settings = Path.Combine(AppDir, "settings.json");

        /// <summary>
        /// Each test instance gets its own destination, which Dispose deletes.
        /// </summary>
        private readonly string _dest = Path.Combine(Path.GetTempPath(), "upbt-dest-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Holds message box texts in the order they were answered; tests index into it, so on a
        /// first start [0] is the language question and [1] the consent.
        /// </summary>
        private readonly List<string> _seen = new();
        /// <summary>
        /// A Windows Forms timer ticks on the UI thread, so it still fires while a modal dialog
        /// runs its own message loop.
        /// </summary>
        private readonly System.Windows.Forms.Timer _timer = new() { Interval = 50 };
        private readonly List<Form> _forms = new();
        // Picks the button to press in a message box from its text (a box with one button gets that one);
        // the default answers English to the language question and Yes to the consent.
        private Func<string, string> _answer = text => text.Contains("Choose language") ? "No" : "Yes";
        /// <summary>
        /// Called for any dialog holding a TreeView; a test that opens the folder browser must set
        /// it first.
        /// </summary>
        private Action<Form>? _folderDialog;

        public MainFormTests()
        {
            // The deletions that follow would otherwise hit real user folders.
            Assert.StartsWith(Path.GetTempPath(), Home + "/"); // never the real profile
            // Documents is left alone because it is HOME itself; deleting Desktop and Pictures
            // gives each test empty source folders.
            foreach (var dir in new[] { AppDir, Path.Combine(Home, "Desktop"), Path.Combine(Home, "Pictures"), Path.Combine(Home, "dest") })
                if (Directory.Exists(dir)) Directory.Delete(dir, true);
            // Work posted to the current context from the test thread is then delivered through
            // the message loop that Pump and modal dialogs run.
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            _timer.Tick += (s, e) =>
            {
                // The list is copied first because clicking a button closes the dialog and changes
                // OpenForms during the loop.
                foreach (var dlg in Application.OpenForms.Cast<Form>().Where(f => !(f is MainForm) && f.Visible).ToList())
                {
                    if (dlg.Controls.OfType<TreeView>().Any()) { _folderDialog!(dlg); continue; }
                    // The message text is read from the message box's non-public msgbox_text
                    // field, since the box exposes no public property for it.
                    var text = (string)dlg.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(dlg);
                    _seen.Add(text);
                    // The button whose text equals _answer(text) is pressed; if none matches,
                    // Single requires exactly one button, so an unexpected box with several
                    // choices throws.
                    var buttons = dlg.Controls.OfType<Button>().ToList();
                    (buttons.FirstOrDefault(b => b.Text == _answer(text)) ?? buttons.Single()).PerformClick();
                }
            };
            _timer.Start();
        }

        public void Dispose()
        {
            _timer.Stop();
            // Forms are disposed whether or not a test closed them.
            foreach (var f in _forms) f.Dispose();
            if (Directory.Exists(_dest)) Directory.Delete(_dest, true);
        }

        private MainForm Start()
        {
            // Constructing the form asks nothing; the first-start questions appear only once it is
            // shown.
            var form = new MainForm();
            _forms.Add(form);
            form.Show(); // Shown is raised at once; the timer answers its questions
            return form;
        }

        /// <summary>
        /// Walks the control tree depth first, parent before its children, so controls nested in
        /// panels are found too.
        /// </summary>
        private static IEnumerable<T> All<T>(Control root) where T : Control =>
            root.Controls.Cast<Control>().SelectMany(c => (c is T t ? new[] { t } : new T[0]).Concat(All<T>(c)));

        /// <summary>
        /// First throws when nothing matches, so a bare Find call also serves as an assertion that
        /// the control exists.
        /// </summary>
        private static T Find<T>(Control root, string text) where T : Control => All<T>(root).First(c => c.Text == text);
        /// <summary>
        /// Depends on control order: the first single-line text box is the destination and the
        /// second the folder name.
        /// </summary>
        private static TextBox Dest(Form f) => All<TextBox>(f).Where(t => !t.Multiline).ElementAt(0);
        private static TextBox FolderName(Form f) => All<TextBox>(f).Where(t => !t.Multiline).ElementAt(1);
        private static TextBox Log(Form f) => All<TextBox>(f).Single(t => t.Multiline);
        private static CheckedListBox Items(Form f) => All<CheckedListBox>(f).Single();
        /// <summary>
        /// The language box is recognised by holding "English"; the overwrite box is whichever
        /// combo box does not.
        /// </summary>
        private static ComboBox Language(Form f) => All<ComboBox>(f).Single(c => c.Items.Contains("English"));
        private static ComboBox Overwrite(Form f) => All<ComboBox>(f).Single(c => !c.Items.Contains("English"));

        private static void Pump(Func<bool> until)
        {
            var sw = Stopwatch.StartNew();
            // Events are pumped every 5 ms for up to 30 seconds; the final assertion turns a
            // timeout into a test failure rather than a hang.
            while (!until() && sw.Elapsed < TimeSpan.FromSeconds(30)) { Application.DoEvents(); Thread.Sleep(5); }
            Assert.True(until());
        }

        private static void Write(string path, string text, DateTime? time = null)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, text);
            // Setting the last write time in UTC lets a test decide whether the source or the
            // earlier copy is newer.
            if (time != null) File.SetLastWriteTimeUtc(path, time.Value);
        }

        // Ticks only Desktop and Pictures (Documents is HOME itself under Mono) and points at the test destination.
        private MainForm ReadyForBackup(int overwriteIndex = 0)
        {
            var form = Start();
            // Indices 1, 2 and 4 are explicitly cleared so any default or saved ticks do not add
            // folders to the run.
            for (int i = 0; i < 5; i++) Items(form).SetItemChecked(i, i == 0 || i == 3);
            Dest(form).Text = _dest;
            FolderName(form).Text = "bk";
            // Index 0 copies only changed files and index 1 overwrites everything, as
            // OverwriteModeDecidesWhatIsCopiedAgain shows.
            Overwrite(form).SelectedIndex = overwriteIndex;
            return form;
        }

        private string RunBackup(Form form)
        {
            // Clearing first lets Single return the summary, and it fails if any other box
            // appeared during the run.
            _seen.Clear();
            Find<Button>(form, "Start backup").PerformClick();
            Pump(() => _seen.Any(s => s.StartsWith("Backup completed!")));
            return _seen.Single();
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void FirstStartAsksLanguageThenConsent(bool accept)
        {
            // When declining, every box is answered "No"; the language box always gets "No", which
            // selects English.
            _answer = text => text.Contains("Choose language") || !accept ? "No" : "Yes";
            var form = Start();

            Assert.Contains("Choose language", _seen[0]);
            Assert.Contains("Use at your own risk", _seen[1]);
            // Answering "No" to the language question stores "en" before consent is asked.
            Assert.Contains("\"Language\": \"en\"", File.ReadAllText(Settings));
            Assert.Equal(accept, File.Exists(Path.Combine(AppDir, "consent.json")));
            if (accept)
            {
                Assert.Contains("Welcome", _seen[2]);
                Assert.Equal("Choose what to include in backup", All<Label>(form).First(l => l.Text.StartsWith("Choose")).Text);
                Assert.True(form.Visible);
            }
            else
            {
                // Declining ends the start after the two questions, with no welcome box, and hides
                // the form.
                Assert.Equal(2, _seen.Count);
                Assert.False(form.Visible);
            }
        }

        [Fact]
        public void LanguageSwitchRelabelsKeepsChecksAndSaves()
        {
            // Answering "Yes" to the language box selects Danish, so the form starts with Danish
            // labels.
            _answer = text => "Yes"; // Danish
            var form = Start();
            Assert.Equal("Vælg...", All<Button>(form).Single(b => b.Text.StartsWith("V")).Text);
            Items(form).SetItemChecked(3, false); // Billeder

            // Switching to index 1 relabels the form in English while keeping the checks by
            // position, and saves only the language, not the item ticks.
            Language(form).SelectedIndex = 1;

            Find<Button>(form, "Browse...");
            Find<Label>(form, "Folder name:");
            Assert.Equal(new[] { "Desktop", "Documents", "Downloads", "Videos" }, Items(form).CheckedItems.Cast<string>());
            Assert.Equal("Pictures", Items(form).Items[3]);
            var json = File.ReadAllText(Settings);
            Assert.Contains("\"Language\": \"en\"", json);
            Assert.DoesNotContain("Pictures", json);
        }

        [Fact]
        public void SaveSetupIsRestoredOnNextStart()
        {
            var form = Start();
            Items(form).SetItemChecked(0, false);
            Find<CheckBox>(form, "AppData Roaming").Checked = true;
            Overwrite(form).SelectedIndex = 1;
            Dest(form).Text = _dest;
            FolderName(form).Text = "bk";
            _seen.Clear();

            // The save confirmation must be the only box shown after _seen was cleared.
            Find<Button>(form, "Save setup").PerformClick();

            Assert.Equal("Your setup has been saved as default.", _seen.Single());
            Assert.Contains("\"OverwriteModeIndex\": 1", File.ReadAllText(Settings));
            form.Close();
            // A second form reads the saved settings, so every changed control must come back as
            // set.
            var again = Start();
            Assert.Equal(new[] { "Documents", "Downloads", "Pictures", "Videos" }, Items(again).CheckedItems.Cast<string>());
            Assert.True(Find<CheckBox>(again, "AppData Roaming").Checked);
            Assert.False(Find<CheckBox>(again, "AppData Local").Checked);
            Assert.Equal(1, Overwrite(again).SelectedIndex);
            Assert.Equal(_dest, Dest(again).Text);
            Assert.Equal("bk", FolderName(again).Text);
        }

        [Fact]
        public void BrowsePutsChosenFolderInDestination()
        {
            // The folder is created under HOME so the folder browser lists it beneath its
            // "Personal" node.
            Directory.CreateDirectory(Path.Combine(Home, "dest"));
            _folderDialog = dlg =>
            {
                // The first root node's "Personal" child is expanded and "dest" selected before OK
                // is pressed.
                var personal = dlg.Controls.OfType<TreeView>().Single().Nodes[0].Nodes.Cast<TreeNode>().First(n => n.Text == "Personal");
                personal.Expand();
                personal.TreeView.SelectedNode = personal.Nodes.Cast<TreeNode>().First(n => n.Text == "dest");
                Find<Button>(dlg, "OK").PerformClick();
            };
            var form = Start();

            Find<Button>(form, "Browse...").PerformClick();

            Assert.Equal(Path.Combine(Home, "dest"), Dest(form).Text);
        }

        [Fact]
        public void StartBackupCopiesTickedFolders()
        {
            Write(Path.Combine(Home, "Desktop", "a.txt"), "alpha");
            Write(Path.Combine(Home, "Desktop", "sub", "b.txt"), "beta");
            Write(Path.Combine(Home, "Pictures", "c.jpg"), "gamma");
            var form = ReadyForBackup();

            var summary = RunBackup(form);

            Assert.Equal("alpha", File.ReadAllText(Path.Combine(_dest, "bk", "Desktop", "a.txt")));
            Assert.Equal("beta", File.ReadAllText(Path.Combine(_dest, "bk", "Desktop", "sub", "b.txt")));
            Assert.Equal("gamma", File.ReadAllText(Path.Combine(_dest, "bk", "Pictures", "c.jpg")));
            // Three files are counted: a.txt and the nested sub/b.txt from Desktop, and c.jpg from
            // Pictures.
            Assert.Contains("Kopieret: 3\n", summary);
            // The log may still be filling after the summary box, so events are pumped again until
            // the final line appears.
            Pump(() => Log(form).Text.Contains("Backup completed."));
            Assert.Contains("Copied: Desktop", Log(form).Text);
            // Per-file progress goes to the progress label and is not kept in the log.
            Assert.DoesNotContain("Copying:", Log(form).Text);
            Assert.Equal("100%", Find<Label>(form, "100%").Text);
        }

        [Fact]
        public void StartBackupLeavesOutItsOwnFolderInsideATickedFolder()
        {
            Write(Path.Combine(Home, "Desktop", "a.txt"), "alpha");
            var form = ReadyForBackup();
            // The destination sits inside the ticked Desktop folder, so the backup must not copy
            // its own output.
            var dest = Dest(form).Text = Path.Combine(Home, "Desktop", "backup");

            RunBackup(form);
            var again = RunBackup(form);

            // After two runs only a.txt exists under the destination, proving the backup folder
            // was not copied into itself.
            Assert.Equal(new[] { Path.Combine(dest, "bk", "Desktop", "a.txt") }, Directory.GetFiles(dest, "*", SearchOption.AllDirectories));
            // In mode 0 the second run finds a.txt unchanged and counts it as skipped.
            Assert.Contains("Sprunget over: 1\n", again);
            Assert.Equal("100%", Find<Label>(form, "100%").Text);
        }

        [Fact]
        public void StartBackupRefusesMissingDestinationOrSelection()
        {
            Write(Path.Combine(Home, "Desktop", "a.txt"), "alpha");
            var form = ReadyForBackup();
            Dest(form).Text = "";
            Find<Button>(form, "Start backup").PerformClick();
            Dest(form).Text = _dest;
            for (int i = 0; i < 5; i++) Items(form).SetItemChecked(i, false);
            Find<Button>(form, "Start backup").PerformClick();

            // Skip(3) passes over the language, consent and welcome boxes; both refusals must
            // appear and nothing is created at the destination.
            Assert.Equal(new[] { "You have not selected a destination.", "You have not selected anything to back up." }, _seen.Skip(3));
            Assert.False(Directory.Exists(_dest));
        }

        [Fact]
        public void OverwriteModeDecidesWhatIsCopiedAgain()
        {
            // Both sources are dated two hours back; a.txt is then rewritten one hour ahead. Mode
            // 0 gives 0 copied, 1 overwritten (a.txt), 1 skipped (b.txt); mode 1 overwrites both.
            var old = DateTime.UtcNow.AddHours(-2);
            Write(Path.Combine(Home, "Desktop", "a.txt"), "a1", old);
            Write(Path.Combine(Home, "Desktop", "b.txt"), "b1", old);
            var form = ReadyForBackup();
            RunBackup(form);
            Write(Path.Combine(Home, "Desktop", "a.txt"), "a2", DateTime.UtcNow.AddHours(1));

            var newer = RunBackup(form);
            Overwrite(form).SelectedIndex = 1;
            var all = RunBackup(form);

            Assert.Contains("Kopieret: 0\nOverskrevet: 1\nSprunget over: 1\n", newer);
            Assert.Contains("Overskrevet: 2\nSprunget over: 0\n", all);
            Assert.Equal("a2", File.ReadAllText(Path.Combine(_dest, "bk", "Desktop", "a.txt")));
        }

        [Fact]
        public void StopBackupEndsTheRun()
        {
            // 3000 files of 1000 characters keep the run busy long enough for the stop press to
            // land mid-copy.
            for (int i = 0; i < 3000; i++) Write(Path.Combine(Home, "Desktop", $"f{i}.txt"), new string('x', 1000));
            var form = ReadyForBackup();
            var button = Find<Button>(form, "Start backup");
            var stopped = false;
            // The user presses the button again as soon as the first file shows in the progress line.
            All<Label>(form).Single(l => l.Text == "").TextChanged += (s, e) =>
            {
                // The flag makes only the first label change press the button.
                if (stopped) return;
                stopped = true;
                // While a backup runs, the same button reads "Stop backup".
                Assert.Equal("Stop backup", button.Text);
                button.PerformClick();
            };

            button.PerformClick();

            Pump(() => _seen.Contains("Backup stopped."));
            // Fewer than 3000 copies show the run ended early.
            Assert.True(Directory.GetFiles(Path.Combine(_dest, "bk", "Desktop")).Length < 3000);
            Assert.Equal("Start backup", button.Text);
            Assert.Contains("Stop requested by user...", Log(form).Text);
        }

        [Fact]
        public void FooterLinksCoverTheirTextAndCarryUrls()
        {
            var footer = All<LinkLabel>(Start()).Single();

            // Each link's Start and Length must cut its own visible text out of the footer, paired
            // here with its LinkData target.
            var links = footer.Links.Cast<LinkLabel.Link>().Select(l => footer.Text.Substring(l.Start, l.Length) + " " + l.LinkData);

            Assert.Equal(new[]
            {
                "www.pcservice.example https://pcservice.example/",
                "kontakt@pcservice.example mailto:kontakt@pcservice.example",
                "12345678 tel:+4512345678",
            }, links);
        }
    }
}
