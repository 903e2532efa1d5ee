/*
 * Provides a Windows Forms window that copies chosen user-profile folders, and optionally the
 * roaming and local AppData folders, into a named subfolder on a chosen destination. When the
 * window first appears it sizes itself and may ask once for a language and for consent. It then
 * restores saved choices from a JSON settings file and relabels its controls from a Danish/English
 * text table. A backup run checks the input, walks each source on a worker thread to total files
 * and bytes, then copies each source in turn, either newer files only or every file. Counter
 * fields are written by the worker code and read by UI refreshes posted back to the window thread,
 * and each run ends through one of three finish methods that return the window to idle.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace UserprofileBackupTool
{
    /// <summary>
    /// Holds all state for one window: controls created once as readonly fields, the language, the
    /// run flag, the cancellation source and the progress counters. Only the scan and copy work
    /// runs off the UI thread.
    /// </summary>
    public sealed class MainForm : Form
    {
        // --- Version / info ---
        private const string AppName = "Userprofile Backup Tool";
        /// <summary>
        /// Used in the window title, the header label and message-box captions; the Texts table
        /// holds its own fixed copies of the title and version strings.
        /// </summary>
        private const string AppVersion = "1.00";

        // --- Language (DK/EN) ---
        private UiLang _lang = UiLang.Da;

        /// <summary>
        /// Looks up a key in Texts and returns the Danish or English member for the current _lang.
        /// An unknown key is returned unchanged, so a missing entry shows its key on screen instead
        /// of throwing.
        /// </summary>
        private string Tr(string key)
        {
            if (!Texts.TryGetValue(key, out var pair)) return key;
            return _lang == UiLang.Da ? pair.da : pair.en;
        }

        /// <summary>
        /// Relabels every translatable control for the current _lang. It runs from the first-run
        /// prompt, after loading defaults, from the language combo handler and at start-up, so it
        /// must give the same result each time. The folder list is rebuilt rather than renamed
        /// because its item texts are also what StartBackupAsync compares with Tr keys.
        /// </summary>
        private void ApplyLanguage()
        {
            // Titel + version
            Text = $"{Tr("app_title")} v{AppVersion}";

            // Venstre titel + checkbox tekster (ligger i selve CheckedListBox items)
            _lblLeftTitle.Text = Tr("left_title");
            // Rename visible items based on current language while preserving check state order.
            var prior = clbFolders.CheckedItems.Cast<string>().ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Checked texts are captured before clearing, because clearing drops check state;
            // RestoreChecks then maps those texts onto the new items in either language.
            clbFolders.Items.Clear();
            clbFolders.Items.Add(Tr("desktop"));
            clbFolders.Items.Add(Tr("documents"));
            clbFolders.Items.Add(Tr("downloads"));
            clbFolders.Items.Add(Tr("pictures"));
            clbFolders.Items.Add(Tr("videos"));
            for (int i = 0; i < clbFolders.Items.Count; i++) clbFolders.SetItemChecked(i, true);
            RestoreChecks(prior);

            // AppData checkboxes
            chkRoaming.Text = Tr("appdata_roaming");
            chkLocal.Text = Tr("appdata_local");

            // Overskriv-kombobox
            _lblOverwrite.Text = Tr("overwrite_label");
            // The index survives the rebuild because both languages keep the same order (0
            // newer-only, 1 overwrite-all), which StartBackupAsync relies on when it tests
            // SelectedIndex == 1; a -1 or out-of-range index falls back to 0.
            var priorOverwrite = cmbOverwrite.SelectedIndex;
            cmbOverwrite.Items.Clear();
            cmbOverwrite.Items.Add(Tr("overwrite_newer"));
            cmbOverwrite.Items.Add(Tr("overwrite_all"));
            cmbOverwrite.SelectedIndex = priorOverwrite >= 0 && priorOverwrite < cmbOverwrite.Items.Count ? priorOverwrite : 0;

            // Gem opsætning
            btnSaveDefaults.Text = Tr("save_setup");

            // Højre gruppe + knapper
            _lblDestGroupTitle.Text = Tr("dest_group_title");
            _lblFolderTitle.Text = Tr("folder_label");
            btnBrowse.Text = Tr("browse");

            // Start/Stop knap (opdatér tekst + farve via mode)
            SetStartButtonMode(_isRunning);
        }

        /// <summary>
        /// Sets each folder item's check from a set of previously checked texts, matched
        /// case-insensitively through the set's comparer. The set may hold names in the other
        /// language, so an item with no direct match is identified through the current translation
        /// of each key, and is then checked if either its Danish or English literal is in the set.
        /// Example: prior {"Skrivebord"} with English items: "Desktop" is not in the set, equals
        /// Tr("desktop"), and "Skrivebord" is found, so it stays checked.
        /// </summary>
        private void RestoreChecks(HashSet<string> priorChecked)
        {
            for (int i = 0; i < clbFolders.Items.Count; i++)
            {
                // Null items are read as text, so the lookups below never receive null.
                var itemText = clbFolders.Items[i]?.ToString() ?? "";
                // Prior might have been DK text even if now EN: check against both variants.
                var shouldCheck = priorChecked.Contains(itemText);
                if (!shouldCheck)
                {
                    // If user picked EN first then switched to DK, our own translation map helps.
                    if (itemText.Equals(Tr("desktop"), StringComparison.OrdinalIgnoreCase))
                        shouldCheck = priorChecked.Contains("Skrivebord") || priorChecked.Contains("Desktop");
                    else if (itemText.Equals(Tr("documents"), StringComparison.OrdinalIgnoreCase))
                        shouldCheck = priorChecked.Contains("Dokumenter") || priorChecked.Contains("Documents");
                    else if (itemText.Equals(Tr("downloads"), StringComparison.OrdinalIgnoreCase))
                        shouldCheck = priorChecked.Contains("Downloads");
                    else if (itemText.Equals(Tr("pictures"), StringComparison.OrdinalIgnoreCase))
                        shouldCheck = priorChecked.Contains("Billeder") || priorChecked.Contains("Pictures");
                    else if (itemText.Equals(Tr("videos"), StringComparison.OrdinalIgnoreCase))
                        shouldCheck = priorChecked.Contains("Videoer") || priorChecked.Contains("Videos");
                }
                // Items that match nothing are unchecked explicitly, so the result follows only
                // the prior set and not the state the caller left behind.
                clbFolders.SetItemChecked(i, shouldCheck);
            }
        }

        // Tekst pr. valgt sprog
        private readonly Dictionary<string, (string da, string en)> Texts = new()
        {
            ["app_title"] = ("Userprofile Backup Tool", "Userprofile Backup Tool"),
            ["version"] = ("Version 1.00", "Version 1.00"),

            ["left_title"] = ("Vælg hvad der skal med i backup", "Choose what to include in backup"),
            ["desktop"] = ("Skrivebord", "Desktop"),
            ["documents"] = ("Dokumenter", "Documents"),
            ["downloads"] = ("Downloads", "Downloads"),
            ["pictures"] = ("Billeder", "Pictures"),
            ["videos"] = ("Videoer", "Videos"),

            ["appdata_roaming"] = ("AppData Roaming", "AppData Roaming"),
            ["appdata_local"] = ("AppData Local", "AppData Local"),

            ["overwrite_label"] = ("Overskriv:", "Overwrite:"),
            ["overwrite_newer"] = ("Kun nye/nyere filer", "Only new/newer files"),
            ["overwrite_all"] = ("Overskriv alle filer", "Overwrite all files"),

            ["save_setup"] = ("Gem opsætning", "Save setup"),

            ["dest_group_title"] = ("Backup-destination", "Backup destination"),
            ["dest_hint"] = ("Destination (drev/USB):", "Destination (drive/USB):"),
            ["folder_label"] = ("Mappenavn:", "Folder name:"),
            ["browse"] = ("Vælg...", "Browse..."),
            ["start_backup"] = ("Start backup", "Start backup"),
            ["stop_backup"] = ("Stop backup", "Stop backup"),

            // Meldinger
            ["no_dest"] = ("Du har ikke valgt en destination.", "You have not selected a destination."),
            ["no_sources"] = ("Du har ikke valgt noget der skal med i backup.", "You have not selected anything to back up."),
            ["setup_saved"] = ("Din opsætning er gemt som standard.", "Your setup has been saved as default."),
            ["save_failed"] = ("Kunne ikke gemme opsætning.", "Could not save setup."),
            ["welcome_title"] = ("Userprofile Backup Tool v1.00", "Userprofile Backup Tool v1.00"),
            ["welcome_msg"] = ("Velkommen.\n\nDette er den første version.\nSend fejl, ønsker og rettelser til kontakt@pcservice.example",
                               "Welcome.\n\nThis is the first version.\nSend bugs, wishes and fixes to kontakt@pcservice.example"),

            ["consent_title"] = ("Brug på eget ansvar", "Use at your own risk"),
            ["consent_msg"] = ("Brug på eget ansvar.\n\nProgrammet kopierer dine filer til en valgt destination.\nGalvatra Computer kan ikke holdes ansvarlig for tab af data.\n\nVil du acceptere?",
                               "Use at your own risk.\n\nThe program copies your files to a selected destination.\nGalvatra Computer is not responsible for data loss.\n\nDo you accept?"),

            ["backup_done"] = ("Backup færdig!", "Backup completed!"),
            ["backup_stopped"] = ("Backup stoppet.", "Backup stopped."),
            ["backup_error"] = ("Der skete en fejl:", "An error occurred:"),

            ["log_start"] = ("Backup starter:", "Backup started:"),
            ["log_copying"] = ("Kopierer:", "Copying:"),
            ["log_copied"] = ("Kopieret:", "Copied:"),
            ["log_stop_req"] = ("Stop anmodet af bruger...", "Stop requested by user..."),
            ["log_done"] = ("Backup færdig.", "Backup completed."),
            ["log_stopped"] = ("Backup stoppet.", "Backup stopped."),
            ["log_error"] = ("Fejl:", "Error:"),
        };
        /// <summary>
        /// Item order is fixed as desktop, documents, downloads, pictures, videos in both BuildUi
        /// and ApplyLanguage. Each item's text is its label in the current language and also serves
        /// as the source identifier during a run.
        /// </summary>
        private readonly CheckedListBox clbFolders = new();
        /// <summary>
        /// Both AppData boxes start unchecked; when set, each adds its whole AppData folder as one
        /// source.
        /// </summary>
        private readonly CheckBox chkRoaming = new();
        private readonly CheckBox chkLocal = new();

        /// <summary>
        /// Index 0 copies only missing or newer files and index 1 copies every file; the index, not
        /// the text, is what gets saved and tested.
        /// </summary>
        private readonly ComboBox cmbOverwrite = new();
        /// <summary>
        /// Disabled while a run is active and enabled again by each finish method.
        /// </summary>
        private readonly Button btnSaveDefaults = new();

        /// <summary>
        /// Labels are kept as fields so ApplyLanguage can relabel them after construction.
        /// </summary>
        private readonly Label _lblLeftTitle = new();
        private readonly Label _lblOverwrite = new();
        private readonly Label _lblDestGroupTitle = new();
        private readonly Label _lblFolderTitle = new();
        /// <summary>
        /// Index 0 is Danish and 1 is English, matching the UiLang values; a change relabels the
        /// window and saves settings without a message.
        /// </summary>
        private readonly ComboBox _cmbLang = new();

        /// <summary>
        /// Base destination path, typed in or picked with Browse; a run will not start while it is
        /// blank.
        /// </summary>
        private readonly TextBox txtDest = new();
        private readonly Button btnBrowse = new();

        /// <summary>
        /// Subfolder created under the destination; it defaults to the Windows user name and falls
        /// back to it when left blank at run time.
        /// </summary>
        private readonly TextBox txtFolderName = new();
        /// <summary>
        /// One button both starts a run and, while _isRunning is set, requests a stop.
        /// </summary>
        private readonly Button btnStart = new();
        /// <summary>
        /// Set on the UI thread when a run starts and cleared only inside the finish methods.
        /// </summary>
        private bool _isRunning;
        /// <summary>
        /// A new source is created for every run; RequestStop cancels the current one.
        /// </summary>
        private CancellationTokenSource? _cts;
        /// <summary>
        /// Full path of the current run's backup folder with any trailing separator removed; both
        /// walks compare subfolders against it. Null until the first run starts.
        /// </summary>
        private string? _backupDest;

        /// <summary>
        /// Uses the default 0–100 range; UpdateProgressUi writes a whole percentage into it.
        /// </summary>
        private readonly ProgressBar progress = new();
        // Stor procent i midten (bevæger sig med progress-baren)
        private readonly Label lblBigPercent = new();
        private readonly Label lblTotals = new();
        private readonly Label lblProgressText = new();
        private readonly Label lblCurrent = new();
        /// <summary>
        /// Read-only view that is rebuilt from _logLines on every change.
        /// </summary>
        private readonly TextBox txtLog = new();
        /// <summary>
        /// Backing list for the log. The index AppendLog returns points into this list so that a
        /// line can be rewritten later. The list is cleared at the start of each run.
        /// </summary>
        private readonly List<string> _logLines = new();

        /// <summary>
        /// Totals come from the scan pass. The done counts grow as each file is handled, whether it
        /// is copied, skipped or failed, and the two are compared to show progress.
        /// </summary>
        private long _totalFiles;
        private long _doneFiles;
        private long _totalBytes;
        private long _doneBytes;

        /// <summary>
        /// Outcome counts for the summary: new copies, overwrites of existing files, files left
        /// alone by the newer-only rule, and files whose handling threw.
        /// </summary>
        private long _copied;
        private long _overwritten;
        private long _skipped;
        private long _failed;

        /// <summary>
        /// Whether this file exists is the only consent check; its contents are never read.
        /// </summary>
        private readonly string consentFilePath =
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "UserprofileBackupTool",
                "consent.json"
            );

        /// <summary>
        /// Also serves as the first-run marker: PromptLanguageIfFirstRun asks for a language only
        /// when this file is absent.
        /// </summary>
        private readonly string settingsFilePath =
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "UserprofileBackupTool",
                "settings.json"
            );

        /// <summary>
        /// Builds the controls immediately, but defers sizing, prompts and settings loading to the
        /// Shown event, when the window is on screen.
        /// </summary>
        public MainForm()
        {
            Text = $"{AppName} v{AppVersion}";
            StartPosition = FormStartPosition.CenterScreen;
            AutoScaleMode = AutoScaleMode.Dpi;

            // Vinduet skal ikke være alt for lille – ellers kan layoutet ikke fylde i højden.
            MinimumSize = new Size(980, 720);

            // Sæt vinduesstørrelse/placering først når formen faktisk er i skærm-koordinater
            Shown += (s, e) =>
            {
                // The steps run in a fixed order. Size comes first, then the language prompt so
                // later dialogs use the chosen language, then consent, which can close the window
                // before any settings are loaded.
                ApplyWindowSizePercent(0.60);
                PromptLanguageIfFirstRun();

                // Declining consent closes the form, and the return skips loading and the welcome
                // message.
                if (!EnsureConsentFirstTime())
                {
                    Close();
                    return;
                }

                // On success LoadSavedDefaults already relabels the window; the ApplyLanguage call
                // after it covers a missing or unreadable settings file.
                LoadSavedDefaults();
                ApplyLanguage();

                MessageBox.Show(
                    Tr("welcome_msg"),
                    Tr("welcome_title"),
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information
                );
                // Puts the start button in its idle look once the dialogs are done.
                SetStartButtonMode(false);
            };

            // The controls must exist before Shown fires, because every step in that handler
            // writes to them.
            BuildUi();
        }

        /// <summary>
        /// Sizes the window to a fraction of the working area of its current screen, never below
        /// MinimumSize, and centres it there. Example: a 1920×1040 working area at 0.60 gives
        /// 1152×624, which the minimum height raises to 1152×720, placed at Left+384 and Top+160.
        /// Any failure leaves the default size and position.
        /// </summary>
        private void ApplyWindowSizePercent(double pct)
        {
            try
            {
                // Arbejdsområdet er det område som ikke overlapper proceslinjen.
                var wa = Screen.FromControl(this).WorkingArea;

                int w = (int)(wa.Width * pct);
                int h = (int)(wa.Height * pct);

                Size = new Size(Math.Max(MinimumSize.Width, w), Math.Max(MinimumSize.Height, h));
                // Centring uses Width and Height read back after the assignment, so it follows the
                // size the form actually accepted.
                Location = new Point(wa.Left + (wa.Width - Width) / 2, wa.Top + (wa.Height - Height) / 2);
            }
            catch { /* ignore */ }
        }

        /// <summary>
        /// Asks once for a UI language when no settings file exists, in a Yes/No box where Yes
        /// means Danish and No means English. It then saves at once so the file exists at the next
        /// start. Errors are swallowed, which leaves Danish in place.
        /// </summary>
        private void PromptLanguageIfFirstRun()
        {
            try
            {
                // The test is on the settings file itself, so deleting that file brings the prompt
                // back.
                if (File.Exists(settingsFilePath)) return; // already configured
                // The caption goes through Tr while _lang is still the Danish default, since no
                // choice has been made yet.
                var ans = MessageBox.Show(
                    "Vælg sprog / Choose language\n\nTryk Ja for Dansk\nTryk Nej for English",
                    Tr("consent_title"),
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Question);
                // Any answer other than No keeps Danish.
                _lang = ans == DialogResult.No ? UiLang.En : UiLang.Da;
                // Setting the index can raise SelectedIndexChanged, whose handler also applies the
                // language and saves. The explicit calls below cover the Danish case, where the
                // index does not change and no event fires.
                _cmbLang.SelectedIndex = _lang == UiLang.En ? 1 : 0;
                ApplyLanguage();
                // Save immediately so we don't ask again next start
                SaveDefaultsSilent();
            }
            catch { /* ignore */ }
        }

        /// <summary>
        /// Returns whether the program may go on. It returns true when the consent file already
        /// exists or the user answers Yes, which writes the file, and false on No. Any exception
        /// returns true, so a broken consent store never stops the program.
        /// </summary>
        private bool EnsureConsentFirstTime()
        {
            try
            {
                // The directory is created first so the Yes branch can write the file into an
                // existing folder.
                var dir = Path.GetDirectoryName(consentFilePath);
                if (!string.IsNullOrWhiteSpace(dir))
                    Directory.CreateDirectory(dir);

                if (File.Exists(consentFilePath))
                    return true;

                var ans = MessageBox.Show(
                    Tr("consent_msg"),
                    AppName,
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Warning
                );

                if (ans == DialogResult.Yes)
                {
                    // A small JSON marker; later starts only check that it exists.
                    File.WriteAllText(consentFilePath, "{\"accepted\":true}");
                    return true;
                }

                return false;
            }
            catch
            {
                // ved fejl i consent-systemet, så fortsætter vi bare
                return true;
            }
        }

        /// <summary>
        /// Creates the whole control tree once, using Danish default texts that ApplyLanguage later
        /// replaces. The root grid has a fixed 380-pixel left column for source choices and a
        /// stretching right column for the destination, progress and log. Auto-sized title and
        /// footer rows surround a content row that takes the remaining height.
        /// </summary>
        private void BuildUi()
        {
            BackColor = Color.FromArgb(245, 245, 245);

            var root = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 3,
                Padding = new Padding(12)
            };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 380));
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            var appTitle = new Label
            {
                Text = $"{AppName} – Version {AppVersion}",
                Dock = DockStyle.Top,
                AutoSize = false,
                Height = 50,
                Margin = new Padding(0, 0, 0, 8),
                Font = new Font("Segoe UI", 16, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleCenter
            };

            // The title row sizes to its label and the card below takes the rest of the column.
            var leftCol = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 2
            };
            leftCol.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            leftCol.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

            _lblLeftTitle.Text = "Vælg hvad der skal med i backup";
            _lblLeftTitle.AutoSize = false;
            _lblLeftTitle.Height = 30;
            _lblLeftTitle.Dock = DockStyle.Top;
            _lblLeftTitle.Font = new Font("Segoe UI", 10, FontStyle.Bold);
            _lblLeftTitle.TextAlign = ContentAlignment.MiddleLeft;

            var leftCard = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.White,
                BorderStyle = BorderStyle.FixedSingle,
                Padding = new Padding(8)
            };

            // The folder list and the options size to their content; the third row is a filler
            // that takes the leftover height so both stay at the top.
            var leftStack = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 3
            };
            leftStack.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            leftStack.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            leftStack.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

            clbFolders.Dock = DockStyle.Top;
            // IntegralHeight trims the list to a whole number of rows, so the visible height can
            // be a little less than 340.
            clbFolders.IntegralHeight = true;
            clbFolders.Font = new Font("Segoe UI", 10);
            clbFolders.Height = 340;

            // These Danish labels match the default _lang; ApplyLanguage rebuilds the items in the
            // current language.
            clbFolders.Items.Add("Skrivebord");
            clbFolders.Items.Add("Dokumenter");
            clbFolders.Items.Add("Downloads");
            clbFolders.Items.Add("Billeder");
            clbFolders.Items.Add("Videoer");

            // All five folders start checked; saved settings or RestoreChecks can change this.
            for (int i = 0; i < clbFolders.Items.Count; i++)
                clbFolders.SetItemChecked(i, true);

            var appDataStack = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                Padding = new Padding(0, 10, 0, 0)
            };

            // Tynd sort linje over checkboxes (så de ikke beskæres)
            var appDataTopLine = new Panel
            {
                Height = 1,
                Width = 340,
                BackColor = Color.Black
            };
            // The one-pixel panel is added first so it draws as a separator above the AppData
            // boxes in the top-down flow.
            appDataStack.Controls.Add(appDataTopLine);

            chkRoaming.Text = "AppData Roaming";
            chkRoaming.Checked = false;
            chkRoaming.AutoSize = true;
            chkRoaming.Margin = new Padding(0, 6, 0, 0);

            chkLocal.Text = "AppData Local";
            chkLocal.Checked = false;
            chkLocal.AutoSize = true;
            chkLocal.Margin = new Padding(0, 2, 0, 0);

            _lblOverwrite.Text = "Overskriv:";
            _lblOverwrite.AutoSize = true;
            _lblOverwrite.Margin = new Padding(0, 6, 0, 0);

            // DropDownList blocks free text, so SelectedIndex is always one of the items or -1.
            cmbOverwrite.DropDownStyle = ComboBoxStyle.DropDownList;
            cmbOverwrite.Width = 320;
            cmbOverwrite.Items.Add("Kun nye/nyere filer");
            cmbOverwrite.Items.Add("Overskriv alle filer");
            cmbOverwrite.SelectedIndex = 0;

            btnSaveDefaults.Text = "Gem opsætning";
            btnSaveDefaults.Width = 320;
            btnSaveDefaults.Height = 44;
            btnSaveDefaults.Font = new Font("Segoe UI", 11, FontStyle.Bold);
            btnSaveDefaults.BackColor = Color.FromArgb(52, 152, 219);
            btnSaveDefaults.ForeColor = Color.White;
            btnSaveDefaults.FlatStyle = FlatStyle.Flat;
            btnSaveDefaults.FlatAppearance.BorderSize = 0;
            btnSaveDefaults.AutoSize = true;
            btnSaveDefaults.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            // Combined with AutoSize and GrowAndShrink, this keeps the button at least 320×44
            // while letting it grow for longer translated text.
            btnSaveDefaults.MinimumSize = new Size(320, 44);
            btnSaveDefaults.Margin = new Padding(0, 12, 0, 0);
            // An explicit save shows a confirmation or error box, unlike the silent save used by
            // the language combo.
            btnSaveDefaults.Click += (s, e) => SaveDefaults();

            // Sprog (Dansk/English) – endres med det samme
            appDataStack.Controls.Add(chkRoaming);
            appDataStack.Controls.Add(chkLocal);
            appDataStack.Controls.Add(_lblOverwrite);
            appDataStack.Controls.Add(cmbOverwrite);
            // This label is not taken from Texts and shows both languages at once.
            var lblLang = new Label { Text = "Sprog / Language:", AutoSize = true, Margin = new Padding(0, 10, 0, 0) };
            appDataStack.Controls.Add(lblLang);
            _cmbLang.DropDownStyle = ComboBoxStyle.DropDownList;
            _cmbLang.Width = 320;
            _cmbLang.Items.Add("Dansk");
            _cmbLang.Items.Add("English");
            // The initial index is set before the handler is attached, so this first selection
            // does not trigger a save.
            _cmbLang.SelectedIndex = 0;
            // Every user change relabels the window and writes all current settings, not only the
            // language, without showing a message box.
            _cmbLang.SelectedIndexChanged += (s, e) =>
            {
                _lang = _cmbLang.SelectedIndex == 1 ? UiLang.En : UiLang.Da;
                ApplyLanguage();
                SaveDefaultsSilent();
            };
            appDataStack.Controls.Add(_cmbLang);
            appDataStack.Controls.Add(btnSaveDefaults);

            leftStack.Controls.Add(clbFolders, 0, 0);
            leftStack.Controls.Add(appDataStack, 0, 1);
            // An empty filler panel in the percent row takes the spare height.
            leftStack.Controls.Add(new Panel { Dock = DockStyle.Fill }, 0, 2);

            leftCard.Controls.Add(leftStack);

            leftCol.Controls.Add(_lblLeftTitle, 0, 0);
            leftCol.Controls.Add(leftCard, 0, 1);

            // Højre kolonne: vi bruger en TableLayoutPanel så knapper + info ligger pænt på linje i forhold til tekstboksen

            var rightStack = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 3,
                RowCount = 11
            };
            // Column 0 stretches, column 1 is a 10-pixel gap and column 2 holds the 180-pixel
            // Browse button; most rows span all three.
            rightStack.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            rightStack.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 10));
            rightStack.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 180));

            rightStack.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            rightStack.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            rightStack.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            rightStack.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            rightStack.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            rightStack.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            rightStack.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            rightStack.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            rightStack.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            rightStack.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            // Only this last row is percent-sized, so only the log grows when the window is
            // resized.
            rightStack.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

            // Tekstfeltet skal gerne strække sig pænt
            _lblDestGroupTitle.Text = "Backup-destination";
            _lblDestGroupTitle.AutoSize = false;
            _lblDestGroupTitle.Height = 32;
            _lblDestGroupTitle.MinimumSize = new Size(0, 32);
            _lblDestGroupTitle.Font = new Font("Segoe UI", 11, FontStyle.Bold);
            _lblDestGroupTitle.Dock = DockStyle.Fill;
            _lblDestGroupTitle.TextAlign = ContentAlignment.MiddleLeft;
            txtDest.Dock = DockStyle.Fill;
            txtDest.MinimumSize = new Size(0, 34);

            // Margin så felterne ikke hopper rundt
            txtDest.Margin = new Padding(0, 4, 0, 8);

            btnBrowse.Text = "Vælg...";
            btnBrowse.Dock = DockStyle.Fill;
            btnBrowse.MinimumSize = new Size(0, 34);
            btnBrowse.Font = new Font("Segoe UI", 10, FontStyle.Bold);

            btnBrowse.Margin = new Padding(8, 6, 0, 6);

            // Browse only fills txtDest; the path is not checked until a run starts.
            btnBrowse.Click += (s, e) => BrowseDestination();

            // Mappenavn
            _lblFolderTitle.Text = "Mappenavn:";
            _lblFolderTitle.AutoSize = false;
            _lblFolderTitle.Height = 22;
            _lblFolderTitle.MinimumSize = new Size(0, 22);
            _lblFolderTitle.Font = new Font("Segoe UI", 9, FontStyle.Regular);
            _lblFolderTitle.ForeColor = Color.DimGray;
            _lblFolderTitle.Dock = DockStyle.Fill;
            _lblFolderTitle.TextAlign = ContentAlignment.MiddleLeft;

            txtFolderName.Dock = DockStyle.Fill;
            txtFolderName.MinimumSize = new Size(0, 34);
            txtFolderName.Margin = new Padding(0, 4, 0, 10);
            // The default folder name is the logged-in Windows user name.
            txtFolderName.Text = Environment.UserName;
            // Start/Stop-knap (fuld bredde)
            var startWrap = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 1,
                Padding = new Padding(0, 8, 0, 8)
            };
            startWrap.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

            btnStart.Text = "Start backup";
            btnStart.Dock = DockStyle.Fill;
            btnStart.Height = 56;
            btnStart.Font = new Font("Segoe UI", 12, FontStyle.Bold);
            btnStart.BackColor = Color.FromArgb(34, 139, 34);
            btnStart.ForeColor = Color.White;
            btnStart.FlatStyle = FlatStyle.Flat;
            btnStart.FlatAppearance.BorderSize = 0;
            // The same button toggles. During a run a click only cancels the token and returns,
            // and the running StartBackupAsync then ends through FinishCancelled. The async lambda
            // keeps the UI responsive while the backup awaits its worker tasks.
            btnStart.Click += async (s, e) =>
            {
                if (_isRunning)
                {
                    RequestStop();
                    return;
                }
                await StartBackupAsync();
            };

            startWrap.Controls.Add(btnStart, 0, 0);

            // Stor procent i midten (bevæger sig med progress-baren)
            lblBigPercent.Text = "0%";
            lblBigPercent.Font = new Font("Segoe UI", 30, FontStyle.Bold);
            lblBigPercent.AutoSize = true;
            lblBigPercent.Dock = DockStyle.Fill;
            lblBigPercent.TextAlign = ContentAlignment.MiddleCenter;
            progress.Dock = DockStyle.Fill;
            progress.Height = 22;

            lblTotals.Text = "0 filer (0 GB)";
            lblTotals.AutoSize = true;
            lblTotals.Dock = DockStyle.Fill;
            lblTotals.TextAlign = ContentAlignment.MiddleCenter;

            lblProgressText.Text = "0 GB / 0 GB";
            lblProgressText.AutoSize = true;
            lblProgressText.Dock = DockStyle.Fill;
            lblProgressText.TextAlign = ContentAlignment.MiddleCenter;

            lblCurrent.Text = "";
            lblCurrent.AutoSize = true;
            lblCurrent.Dock = DockStyle.Fill;

            // Log-feltet får lov til at være pænt stort
            txtLog.Dock = DockStyle.Fill;
            txtLog.Multiline = true;
            txtLog.ScrollBars = ScrollBars.Vertical;
            // The log is read-only; it changes only through AppendLog and UpdateLogLine, which
            // replace the whole Lines array.
            txtLog.ReadOnly = true;
            txtLog.BackColor = Color.White;

            // Positions are given as (column, row); a span of 3 lets a control cover the gap and
            // Browse columns too.
            rightStack.Controls.Add(_lblDestGroupTitle, 0, 0);
            rightStack.SetColumnSpan(_lblDestGroupTitle, 3);

            // Destination-linje (tekst + Browse på samme linje)
            rightStack.Controls.Add(txtDest, 0, 1);
            // Browse sits in column 2 on the same row as txtDest, with column 1 left as the gap.
            rightStack.Controls.Add(btnBrowse, 2, 1);

            // label "Mappenavn:"
            rightStack.Controls.Add(_lblFolderTitle, 0, 2);
            rightStack.SetColumnSpan(_lblFolderTitle, 3);

            // mappenavn-linje på samme måde
            rightStack.Controls.Add(txtFolderName, 0, 3);
            rightStack.SetColumnSpan(txtFolderName, 3);

            // Start-knap (fuld linje)
            rightStack.Controls.Add(startWrap, 0, 4);
            rightStack.SetColumnSpan(startWrap, 3);

            // stor %-label (midten)
            rightStack.Controls.Add(lblBigPercent, 0, 5);
            rightStack.SetColumnSpan(lblBigPercent, 3);

            // progress
            rightStack.Controls.Add(progress, 0, 6);
            rightStack.SetColumnSpan(progress, 3);

            // totals + GB tekst (under progress-baren)
            rightStack.Controls.Add(lblTotals, 0, 7);
            rightStack.SetColumnSpan(lblTotals, 3);

            rightStack.Controls.Add(lblProgressText, 0, 8);
            rightStack.SetColumnSpan(lblProgressText, 3);

            // nuværende fil (under tekstlinjen)
            rightStack.Controls.Add(lblCurrent, 0, 9);
            rightStack.SetColumnSpan(lblCurrent, 3);

            // Log fylder resten
            rightStack.Controls.Add(txtLog, 0, 10);
            rightStack.SetColumnSpan(txtLog, 3);

            // --- Footer link ---
            var footer = new LinkLabel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                TextAlign = ContentAlignment.MiddleCenter,
                LinkBehavior = LinkBehavior.HoverUnderline
            };
            footer.Text = "@ Galvatra Computer - www.pcservice.example - kontakt@pcservice.example - tlf 12345678";
            footer.Links.Clear();
            // Each link range starts at the index of its visible text within footer.Text and spans
            // that text's length, with the target stored as LinkData. The searched text must stay
            // inside footer.Text for the range to be valid.
            footer.Links.Add(footer.Text.IndexOf("www.pcservice.example", StringComparison.Ordinal), "www.pcservice.example".Length, "https://pcservice.example/");
            footer.Links.Add(footer.Text.IndexOf("kontakt@pcservice.example", StringComparison.Ordinal), "kontakt@pcservice.example".Length, "mailto:kontakt@pcservice.example");
            footer.Links.Add(footer.Text.IndexOf("12345678", StringComparison.Ordinal), "12345678".Length, "tel:+4512345678");
            // Opens the clicked link's target so the system's default handler for that scheme
            // takes it; errors are ignored.
            footer.LinkClicked += (s, e) =>
            {
                try
                {
                    var url = e?.Link?.LinkData as string;
                    if (string.IsNullOrWhiteSpace(url)) return;
                    // UseShellExecute is required because the target is a URI, not an executable,
                    // and .NET Core defaults it to false.
                    Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
                }
                catch { /* ignore */ }
            };

            // The title and footer span both root columns; the left and right content share the
            // middle row.
            root.Controls.Add(appTitle, 0, 0);
            root.SetColumnSpan(appTitle, 2);

            root.Controls.Add(leftCol, 0, 1);
            root.Controls.Add(rightStack, 1, 1);

            root.Controls.Add(footer, 0, 2);
            root.SetColumnSpan(footer, 2);

            Controls.Add(root);
        }

        /// <summary>
        /// Shows a folder picker owned by this window and writes the chosen path into txtDest only
        /// on OK; cancelling keeps the previous text.
        /// </summary>
        private void BrowseDestination()
        {
            using var fbd = new FolderBrowserDialog();
            fbd.Description = "Vælg en destination (USB/drev) til backup";
            fbd.ShowNewFolderButton = true;

            if (fbd.ShowDialog(this) == DialogResult.OK)
            {
                txtDest.Text = fbd.SelectedPath;
            }
        }

        // --- Save / Load defaults (JSON) ---

        private sealed class SavedDefaults
        {
            /// <summary>
            /// Checked folder texts as shown when saving, in whichever language was active;
            /// RestoreChecks accepts both languages on load.
            /// </summary>
            public List<string> SelectedItems { get; set; } = new();
            public bool AppDataRoaming { get; set; }
            public bool AppDataLocal { get; set; }
            /// <summary>
            /// Combo index: 0 is newer-only and 1 is overwrite-all; loading ignores values outside
            /// the item range.
            /// </summary>
            public int OverwriteModeIndex { get; set; }
            /// <summary>
            /// Loading ignores a blank value and keeps the text box's current content.
            /// </summary>
            public string Destination { get; set; } = "";
            public string FolderName { get; set; } = "";
            public string Language { get; set; } = "da"; // "da" or "en"
        }

        /// <summary>
        /// The numeric values equal the _cmbLang indexes.
        /// </summary>
        private enum UiLang
        {
            Da = 0,
            En = 1
        }

        /// <summary>
        /// Writes the same SavedDefaults content as SaveDefaults and creates the settings folder if
        /// needed. Any error is dropped, which leaves whatever file was there before, or none.
        /// </summary>
        private void SaveDefaultsSilent()
        {
            // Used automatically (e.g., language change) without showing message boxes.
            try
            {
                var data = new SavedDefaults
                {
                    SelectedItems = clbFolders.CheckedItems.Cast<string>().ToList(),
                    AppDataRoaming = chkRoaming.Checked,
                    AppDataLocal = chkLocal.Checked,
                    OverwriteModeIndex = Math.Max(0, cmbOverwrite.SelectedIndex),
                    Destination = txtDest.Text ?? "",
                    FolderName = txtFolderName.Text ?? "",
                    Language = _lang == UiLang.En ? "en" : "da"
                };
                var folder = Path.GetDirectoryName(settingsFilePath);
                if (!string.IsNullOrWhiteSpace(folder))
                    Directory.CreateDirectory(folder);
                // Indented JSON with default property naming, which LoadSavedDefaults reads back
                // with default options.
                var json = JsonSerializer.Serialize(data, new JsonSerializerOptions { WriteIndented = true });
                // WriteAllText replaces the whole file each time.
                File.WriteAllText(settingsFilePath, json);
            }
            catch { /* ignore */ }
        }

        /// <summary>
        /// User-triggered save: builds a SavedDefaults snapshot of the current controls, writes it
        /// as indented JSON, and reports success or the exception message in a message box.
        /// </summary>
        private void SaveDefaults()
        {
            try
            {
                var data = new SavedDefaults
                {
                    SelectedItems = clbFolders.CheckedItems.Cast<string>().ToList(),
                    AppDataRoaming = chkRoaming.Checked,
                    AppDataLocal = chkLocal.Checked,
                    OverwriteModeIndex = Math.Max(0, cmbOverwrite.SelectedIndex),
                    Destination = txtDest.Text ?? "",
                    FolderName = txtFolderName.Text ?? "",
                    Language = _lang == UiLang.En ? "en" : "da"
                };

                var folder = Path.GetDirectoryName(settingsFilePath);
                if (!string.IsNullOrWhiteSpace(folder))
                    Directory.CreateDirectory(folder);

                var json = JsonSerializer.Serialize(data, new JsonSerializerOptions { WriteIndented = true });
                File.WriteAllText(settingsFilePath, json);

                MessageBox.Show(Tr("setup_saved"), $"{AppName} v{AppVersion}", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(Tr("save_failed") + "\n\n" + ex.Message, $"{AppName} v{AppVersion}", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Restores controls from the settings file when it exists and parses to a non-null object;
        /// any read or parse error is ignored and the built-in defaults stay. An out-of-range
        /// overwrite index and blank strings are skipped, keeping the control's current value. A
        /// missing boolean property reads as false.
        /// </summary>
        private void LoadSavedDefaults()
        {
            try
            {
                if (!File.Exists(settingsFilePath))
                    return;

                var json = File.ReadAllText(settingsFilePath);
                // Deserialize with default options matches property names case-sensitively; a JSON
                // null gives null and the method returns.
                var data = JsonSerializer.Deserialize<SavedDefaults>(json);
                if (data == null) return;

                // Checkboxes (gemte navne kan være på det andet sprog)
                RestoreChecks(new HashSet<string>(data.SelectedItems ?? new List<string>(), StringComparer.OrdinalIgnoreCase));

                // AppData
                chkRoaming.Checked = data.AppDataRoaming;
                chkLocal.Checked = data.AppDataLocal;

                // Overskriv-indstilling
                if (data.OverwriteModeIndex >= 0 && data.OverwriteModeIndex < cmbOverwrite.Items.Count)
                    cmbOverwrite.SelectedIndex = data.OverwriteModeIndex;

                // Destination
                if (!string.IsNullOrWhiteSpace(data.Destination))
                    txtDest.Text = data.Destination;

                // Mappenavn (så du ikke skal sidde og rette hver dag)
                if (!string.IsNullOrWhiteSpace(data.FolderName))
                    txtFolderName.Text = data.FolderName;

                // Language
                if (!string.IsNullOrWhiteSpace(data.Language))
                {
                    // Any value other than "en", in any letter case, selects Danish.
                    _lang = data.Language.Equals("en", StringComparison.OrdinalIgnoreCase) ? UiLang.En : UiLang.Da;
                    // The language is applied after all other fields because setting this index
                    // can fire the combo handler, which saves silently. By then the controls
                    // already hold the loaded values, so the save writes them back.
                    _cmbLang.SelectedIndex = _lang == UiLang.En ? 1 : 0;
                }
                ApplyLanguage();
            }
            catch
            {
                // ignorér læsefejl – så starter programmet bare med standard defaults
            }
        }

        /// <summary>
        /// Switches the start button between its running look (Stop, orange) and its idle look
        /// (Start, green). The texts are fixed strings; the matching Texts entries read the same in
        /// both languages.
        /// </summary>
        private void SetStartButtonMode(bool running)
        {
            if (running)
            {
                btnStart.Text = "Stop backup";
                btnStart.BackColor = Color.FromArgb(230, 126, 34); // orange
            }
            else
            {
                btnStart.Text = "Start backup";
                btnStart.BackColor = Color.FromArgb(34, 139, 34);  // grøn
            }
            // The style is set again on every call, so both modes keep the flat white-on-colour
            // look.
            btnStart.ForeColor = Color.White;
            btnStart.FlatStyle = FlatStyle.Flat;
            btnStart.FlatAppearance.BorderSize = 0;
        }

        /// <summary>
        /// Signals cancellation to the current run and logs the request. The run stops at its next
        /// token check and reports through FinishCancelled. Before any run, _cts is null and only
        /// the log line is written.
        /// </summary>
        private void RequestStop()
        {
            try
            {
                _cts?.Cancel();
                AppendLog(Tr("log_stop_req"));
            }
            catch { /* ignore */ }
        }

        /// <summary>
        /// Runs one backup from the UI thread and pushes the scan and each source's copy onto
        /// awaited worker tasks. It checks the input, resets state, builds the source list, totals
        /// every source, and copies each one into its own subfolder. It ends through FinishDone,
        /// FinishCancelled or FinishError.
        /// </summary>
        private async Task StartBackupAsync()
        {
            // A blank destination stops before any state changes, so no finish method is needed
            // here.
            if (string.IsNullOrWhiteSpace(txtDest.Text))
            {
                MessageBox.Show(Tr("no_dest"), AppName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Minimum én valgt (selv om AppData er valgt)
            if (clbFolders.CheckedItems.Count == 0 && !chkRoaming.Checked && !chkLocal.Checked)
            {
                MessageBox.Show(Tr("no_sources"), AppName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Counters and the log are reset before the run flag is set, so nothing from an
            // earlier run carries over.
            ResetCounters();
            txtLog.Clear();
            _logLines.Clear();
            _isRunning = true;
            SetStartButtonMode(true);
            // Only Browse and Save are disabled here; the start button itself stays active so it
            // can request a stop.
            btnBrowse.Enabled = false;
            btnSaveDefaults.Enabled = false;

            // The token is captured locally so the worker code never reads _cts.
            _cts = new CancellationTokenSource();
            var token = _cts.Token;

            try
            {
                var baseDest = txtDest.Text.Trim();
                var folderName = (txtFolderName.Text ?? "").Trim();

                if (string.IsNullOrWhiteSpace(folderName))
                    folderName = Environment.UserName; // hvis brugeren sletter navnet

                // Example: destination "E:\" with folder name "Backup" gives "E:\Backup".
                var dest = Path.Combine(baseDest, folderName);
                // Created before anything else, so a destination that can't be created throws here
                // and ends in FinishError.
                Directory.CreateDirectory(dest);
                // A backup folder inside a selected source is left out of its walk, so the copy
                // never walks into its own output.
                _backupDest = Path.GetFullPath(dest).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

                AppendLog(Tr("log_start") + " " + dest);

                var sources = new List<(string name, string path)>();

                // Environment.SpecialFolder has no Downloads member, so Downloads is taken as the
                // folder of that name under the user profile.
                var profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

                // Each checked item is matched to a path by comparing its text with the current
                // translations; ApplyLanguage keeps item texts in the current language.
                foreach (var itemObj in clbFolders.CheckedItems)
                {
                    var item = itemObj?.ToString() ?? "";
                    var src = item == Tr("desktop") ? Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory)
                            : item == Tr("documents") ? Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
                            : item == Tr("downloads") ? Path.Combine(profile, "Downloads")
                            : item == Tr("pictures") ? Environment.GetFolderPath(Environment.SpecialFolder.MyPictures)
                            : item == Tr("videos") ? Environment.GetFolderPath(Environment.SpecialFolder.MyVideos)
                            : "";

                    // A folder that resolves to empty text or doesn't exist is skipped without a
                    // message.
                    if (!string.IsNullOrWhiteSpace(src) && Directory.Exists(src))
                        sources.Add((item, src));
                }

                if (chkRoaming.Checked)
                {
                    // The name is a fixed identifier, not a translated label, so it becomes the
                    // subfolder name below unchanged.
                    var p = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                    if (Directory.Exists(p))
                        sources.Add(("AppDataRoaming", p));
                }

                if (chkLocal.Checked)
                {
                    var p = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                    if (Directory.Exists(p))
                        sources.Add(("AppDataLocal", p));
                }

                // 1) Scan for totals
                await Task.Run(() =>
                {
                    // All sources are scanned one after another on a single worker task; the token
                    // passed to Task.Run also keeps the task from starting if cancellation has
                    // already been requested.
                    foreach (var s in sources)
                    {
                        token.ThrowIfCancellationRequested();
                        ScanTotals(s.path, token);
                    }
                }, token);

                // Shows the scanned totals before copying starts; the percentage later compares
                // _doneBytes against _totalBytes.
                UpdateTotalsUi();

                // 2) Kopier
                bool overwriteAll = cmbOverwrite.SelectedIndex == 1;

                // Sources are copied one after another, each in its own awaited task, so only one
                // copy walk runs at a time.
                foreach (var s in sources)
                {
                    token.ThrowIfCancellationRequested();

                    // The subfolder under the destination is the source's English name in either UI
                    // language, so "Only new/newer" matches files copied under the other language.
                    var folder = Texts.Values.Where(v => v.da == s.name).Select(v => v.en).FirstOrDefault() ?? s.name;
                    // Example: Danish "Skrivebord" maps to "Desktop"; English "Desktop" has no
                    // Danish match and stays "Desktop"; "AppDataLocal" matches nothing and stays
                    // as it is.
                    var target = Path.Combine(dest, folder);
                    Directory.CreateDirectory(target);

                    // Log-linje = kopierer
                    var startFiles = _doneFiles;
                    // These snapshots taken before the copy let the difference afterwards give
                    // this source's share.
                    var startBytes = _doneBytes;
                    // The returned index lets this same log line be rewritten when the folder is
                    // finished.
                    var logIndex = AppendLog(Tr("log_copying") + " " + s.name);

                    // The await resumes on the UI thread, where the counters are then read for the
                    // log line.
                    await Task.Run(() => CopyFolder(s.path, target, overwriteAll, token), token);

                    // Når mappen er kopieret, opdatér samme linje til "Kopieret"
                    var folderFiles = Math.Max(0, _doneFiles - startFiles);
                    var folderBytes = Math.Max(0, _doneBytes - startBytes);
                    var folderGb = BytesToGB(folderBytes);
                    // Replaces the "copying" line with this folder's counts and the running
                    // totals, using n0 digit grouping and binary gigabytes from BytesToGB.
                    UpdateLogLine(logIndex, $"{Tr("log_copied")} {s.name} – {folderFiles:n0} filer, {folderGb:0.00} GB  (i alt: {_doneFiles:n0}/{_totalFiles:n0} filer, {BytesToGB(_doneBytes):0.00}/{BytesToGB(_totalBytes):0.00} GB)");
                }

                // Reached only when every source has been copied without cancellation.
                FinishDone();
            }
            catch (OperationCanceledException)
            {
                // Catches both ThrowIfCancellationRequested and a Task.Run cancelled before it
                // started, whose TaskCanceledException derives from OperationCanceledException.
                FinishCancelled();
            }
            catch (Exception ex)
            {
                // Any other exception, such as a failed destination creation, ends the run with
                // its message.
                FinishError(ex.Message);
            }
        }

        /// <summary>
        /// Adds the count and byte length of every file under the folder to the totals, walking
        /// with an explicit stack instead of recursion. Subfolders that are reparse points or the
        /// current backup folder are not entered, matching CopyFolder. Any error, including a
        /// cancellation raised inside, is absorbed by the outer catch and ends only this folder's
        /// walk. The caller's later token checks then raise the cancellation.
        /// </summary>
        private void ScanTotals(string folder, CancellationToken token)
        {
            try
            {
                var stack = new Stack<string>();
                stack.Push(folder);

                while (stack.Count > 0)
                {
                    token.ThrowIfCancellationRequested();
                    // Popping from the stack makes the walk depth-first; the order has no effect
                    // on the totals.
                    var dir = stack.Pop();

                    foreach (var subDir in SafeEnumerateDirectories(dir))
                    {
                        token.ThrowIfCancellationRequested();
                        // undgå symlinks/junction loops
                        if (IsReparsePoint(subDir) || IsBackupDest(subDir)) continue;
                        stack.Push(subDir);
                    }

                    foreach (var file in SafeEnumerateFiles(dir))
                    {
                        token.ThrowIfCancellationRequested();
                        try
                        {
                            // A file whose size can't be read is left out of both totals.
                            var fi = new FileInfo(file);
                            _totalFiles++;
                            _totalBytes += fi.Length;
                        }
                        catch { /* ignore */ }
                    }
                }
            }
            catch { /* ignore */ }
        }

        /// <summary>
        /// Recursively mirrors src into dst, handling subfolders first and then files, and applies
        /// the overwrite rule to each file. Every file reaches CountProgress, whether it is copied,
        /// skipped or failed, so the done counts move toward the scanned totals. The cancellation
        /// checks sit outside the per-file try, so an OperationCanceledException passes up through
        /// every recursion level to StartBackupAsync.
        /// </summary>
        private void CopyFolder(string src, string dst, bool overwriteAll, CancellationToken token)
        {
            // This call is not guarded, so a target that can't be created throws out of every
            // recursion level and ends the run through FinishError.
            Directory.CreateDirectory(dst);

            foreach (var subDir in SafeEnumerateDirectories(src))
            {
                token.ThrowIfCancellationRequested();
                // Skipping reparse points and the backup folder must match ScanTotals, or the copy
                // would walk folders the totals never counted.
                if (IsReparsePoint(subDir) || IsBackupDest(subDir)) continue;

                // Only the last path segment is reused, so the destination tree mirrors the
                // source's relative paths.
                var name = Path.GetFileName(subDir);
                var dstSub = Path.Combine(dst, name);

                // A failure here is ignored, but the recursive call creates the same folder again
                // without a guard, so the error surfaces there.
                try { Directory.CreateDirectory(dstSub); } catch { }

                CopyFolder(subDir, dstSub, overwriteAll, token);
            }

            foreach (var file in SafeEnumerateFiles(src))
            {
                token.ThrowIfCancellationRequested();

                var fileName = Path.GetFileName(file);
                var dstFile = Path.Combine(dst, fileName);

                try
                {
                    // A missing target is copied, and an existing one is copied under
                    // overwrite-all. Otherwise an existing target is copied only if the source was
                    // written strictly later, compared in UTC. Example: source 10:05, target 10:00
                    // means it is copied; equal times mean it is skipped.
                    bool exists = File.Exists(dstFile);
                    bool shouldCopy = !exists;

                    if (exists)
                    {
                        if (overwriteAll)
                            shouldCopy = true;
                        else
                        {
                            // kun nyere: kopier hvis kilden er nyere end destination
                            var srcTime = File.GetLastWriteTimeUtc(file);
                            var dstTime = File.GetLastWriteTimeUtc(dstFile);
                            shouldCopy = srcTime > dstTime;
                        }
                    }

                    if (!shouldCopy)
                    {
                        // Skipped files still count toward progress so the bar can reach the
                        // total.
                        _skipped++;
                        CountProgress(file);
                        continue;
                    }

                    // The outcome is counted before copying, keyed on whether the target existed.
                    if (exists) _overwritten++; else _copied++;

                    var dirName = Path.GetDirectoryName(dstFile);
                    if (!string.IsNullOrWhiteSpace(dirName))
                        Directory.CreateDirectory(dirName);

                    // Whether to copy was already decided above, so overwrite:true just lets the
                    // copy replace an existing target.
                    File.Copy(file, dstFile, overwrite: true);
                    CountProgress(file);
                }
                catch
                {
                    // Any error for this file, such as an unreadable timestamp or a locked file,
                    // counts as failed, and progress moves on.
                    _failed++;
                    CountProgress(file);
                }
            }
        }

        /// <summary>
        /// Adds the file's length and one file to the done counts, then queues a UI refresh. The
        /// length is read again now rather than taken from the scan. A length that can't be read
        /// adds no bytes but the file is still counted.
        /// </summary>
        private void CountProgress(string file)
        {
            try { _doneBytes += new FileInfo(file).Length; } catch { }
            _doneFiles++;

            // Called on the worker thread; UpdateProgressUi posts its work to the UI thread.
            UpdateProgressUi();
        }

        /// <summary>
        /// Posts the scanned totals to the labels with BeginInvoke, so it can be called from any
        /// thread without waiting.
        /// </summary>
        private void UpdateTotalsUi()
        {
            BeginInvoke(new Action(() =>
            {
                lblTotals.Text = $"{_totalFiles:n0} filer ({BytesToGB(_totalBytes):0.00} GB)";
                lblProgressText.Text = $"0.00 GB / {BytesToGB(_totalBytes):0.00} GB";
            }));
        }

        /// <summary>
        /// Queues one label and bar refresh per handled file; each refresh reads the counters when
        /// it runs, not when it was queued.
        /// </summary>
        private void UpdateProgressUi()
        {
            BeginInvoke(new Action(() =>
            {
                // With zero total bytes the display shows 0% instead of dividing by zero. Example:
                // 3 GB done of 12 GB gives 25.
                double pct = _totalBytes == 0 ? 0 : (_doneBytes * 100.0 / _totalBytes);
                // Clamped because done bytes are read again at copy time and can exceed the
                // scanned total, and a ProgressBar.Value outside 0–100 would throw.
                pct = Math.Max(0, Math.Min(100, pct));
                lblBigPercent.Text = $"{pct:0}%";
                // The cast truncates while the label format rounds, so 99.6 shows "100%" in the
                // label but 99 on the bar.
                progress.Value = (int)pct;

                lblProgressText.Text = $"{BytesToGB(_doneBytes):0.00} GB / {BytesToGB(_totalBytes):0.00} GB";
                lblTotals.Text = $"{_doneFiles:n0} / {_totalFiles:n0} filer";

                lblCurrent.Text =
                    $"Kopieret: {_copied:n0}  Overskrevet: {_overwritten:n0}  Sprunget over: {_skipped:n0}  Fejl: {_failed:n0}";
            }));
        }

        /// <summary>
        /// Queues the return to idle on the UI thread: the flag, the button look, and enabling
        /// Browse and Save. It then shows the four outcome counts and logs completion. The message
        /// box comes before the log line, so the log updates only after the box is closed.
        /// </summary>
        private void FinishDone()
        {
            BeginInvoke(new Action(() =>
            {
                _isRunning = false;
                SetStartButtonMode(false);
                btnBrowse.Enabled = true;
                btnSaveDefaults.Enabled = true;
                MessageBox.Show(
                    $"{Tr("backup_done")}\n\n" +
                    $"Kopieret: {_copied:n0}\n" +
                    $"Overskrevet: {_overwritten:n0}\n" +
                    $"Sprunget over: {_skipped:n0}\n" +
                    $"Fejl: {_failed:n0}",
                    AppName,
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);

                AppendLog(Tr("log_done"));
            }));
        }

        /// <summary>
        /// Does the same idle reset as FinishDone with a stop message; the counters and the partly
        /// copied files stay as they are.
        /// </summary>
        private void FinishCancelled()
        {
            BeginInvoke(new Action(() =>
            {
                _isRunning = false;
                SetStartButtonMode(false);
                btnBrowse.Enabled = true;
                btnSaveDefaults.Enabled = true;
                MessageBox.Show(Tr("backup_stopped"), AppName, MessageBoxButtons.OK, MessageBoxIcon.Information);
                AppendLog(Tr("log_stopped"));
            }));
        }

        /// <summary>
        /// Does the same idle reset, then shows and logs the exception message passed in.
        /// </summary>
        private void FinishError(string msg)
        {
            BeginInvoke(new Action(() =>
            {
                _isRunning = false;
                SetStartButtonMode(false);
                btnBrowse.Enabled = true;
                btnSaveDefaults.Enabled = true;
                MessageBox.Show(Tr("backup_error") + "\n\n" + msg, AppName, MessageBoxButtons.OK, MessageBoxIcon.Error);
                AppendLog(Tr("log_error") + " " + msg);
            }));
        }

        /// <summary>
        /// Sets all eight counters to zero and resets the progress display. It touches controls
        /// directly, so it must run on the UI thread, which StartBackupAsync does before any worker
        /// starts.
        /// </summary>
        private void ResetCounters()
        {
            _totalFiles = 0;
            _doneFiles = 0;
            _totalBytes = 0;
            _doneBytes = 0;

            _copied = 0;
            _overwritten = 0;
            _skipped = 0;
            _failed = 0;

            progress.Value = 0;
            lblBigPercent.Text = "0%";
            lblTotals.Text = "0 filer (0 GB)";
            lblProgressText.Text = "0 GB / 0 GB";
            lblCurrent.Text = "";
        }

        /// <summary>
        /// Adds a timestamped line and returns its index in _logLines for UpdateLogLine. Calls from
        /// other threads are forwarded synchronously with Invoke so the index can still be
        /// returned. Each call rewrites the whole text box from the list and scrolls to the end, so
        /// the cost grows with the log length.
        /// </summary>
        private int AppendLog(string line)
        {
            if (InvokeRequired) return (int)Invoke(new Func<int>(() => AppendLog(line)));
            // HH:mm:ss is a 24-hour clock time; UpdateLogLine later keeps the text up to the first
            // ']' as this stamp.
            var stamped = $"[{DateTime.Now:HH:mm:ss}] {line}";
            _logLines.Add(stamped);

            // vis alle linjer og scroll ned
            txtLog.Lines = _logLines.ToArray();
            // The caret moves to the end and is scrolled into view, keeping the newest line
            // visible.
            txtLog.SelectionStart = txtLog.TextLength;
            txtLog.ScrollToCaret();

            // Zero-based, and valid until _logLines is cleared at the next run.
            return _logLines.Count - 1;
        }

        /// <summary>
        /// Replaces the text of an existing log line but keeps its original timestamp. It switches
        /// to the UI thread when needed and ignores an index outside the list.
        /// </summary>
        private void UpdateLogLine(int index, string newLineWithoutTimestamp)
        {
            if (InvokeRequired)
            {
                Invoke(new Action(() => UpdateLogLine(index, newLineWithoutTimestamp)));
                return;
            }

            if (index < 0 || index >= _logLines.Count) return;

            // behold eksisterende timestamp (håndter evt. manglende ']' sikkert)
            var existing = _logLines[index];
            // Example: "[12:00:00] Copying: Desktop" has ']' at index 9, so the prefix is
            // "[12:00:00]". A line with no ']' gets a fresh timestamp.
            int bracket = existing.IndexOf(']');
            var prefix = bracket >= 0 ? existing.Substring(0, bracket + 1) : $"[{DateTime.Now:HH:mm:ss}]";

            _logLines[index] = $"{prefix} {newLineWithoutTimestamp}";

            txtLog.Lines = _logLines.ToArray();
            txtLog.SelectionStart = txtLog.TextLength;
            txtLog.ScrollToCaret();
        }

        /// <summary>
        /// Reports whether a path has the ReparsePoint attribute, which symbolic links and
        /// junctions carry. A path whose attributes can't be read also counts as one, so both walks
        /// skip it.
        /// </summary>
        private static bool IsReparsePoint(string path)
        {
            try
            {
                var attrs = File.GetAttributes(path);
                return (attrs & FileAttributes.ReparsePoint) != 0;
            }
            catch { return true; }
        }

        private bool IsBackupDest(string path) =>
            string.Equals(Path.GetFullPath(path), _backupDest, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Returns the subfolders of the path, or an empty sequence when the call throws, so an
        /// unreadable folder is walked as if it were empty.
        /// </summary>
        private static IEnumerable<string> SafeEnumerateDirectories(string path)
        {
            try { return Directory.EnumerateDirectories(path); }
            catch { return Array.Empty<string>(); }
        }

        /// <summary>
        /// Same pattern for files: an error from the call gives an empty sequence.
        /// </summary>
        private static IEnumerable<string> SafeEnumerateFiles(string path)
        {
            try { return Directory.EnumerateFiles(path); }
            catch { return Array.Empty<string>(); }
        }

        /// <summary>
        /// Converts to binary gigabytes by dividing by 1,073,741,824. Example: 1,610,612,736 bytes
        /// gives 1.50.
        /// </summary>
        private static double BytesToGB(long bytes) => bytes / (1024.0 * 1024.0 * 1024.0);
    }
}
