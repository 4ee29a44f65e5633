/*
 * A Windows Forms wizard that takes a user through consent, account creation or login, cell choice
 * and an install-location check, then runs the installation in the background. Every answer goes
 * into one shared InstallSelection. The pages are built once into a list, and the index of the
 * current step points into that list. Navigate moves through the pages and runs each page's
 * validator, stored in its Tag. The account and confirmation steps move ahead themselves once
 * their asynchronous server calls finish. Server calls and the install run on thread-pool tasks,
 * and their results are marshalled back to the UI thread.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace PriroDex.PublicInstaller
{
    /// <summary>
    /// The pages sit at fixed indices: 0 welcome, 1 consent, 2 operating mode, 3 account, 4
    /// confirmation, 5 cell selection, 6 installation mode, 7 summary, 8 progress and 9 finish.
    /// Navigate, the account handlers and HandleInstallFailure refer to these numbers directly.
    /// </summary>
    internal sealed class NativeInstallerWizard : Form
    {
        /// <summary>
        /// The one InstallSelection that every page fills and that is handed to InstallEngine.
        /// Besides the user's answers, it carries the session token, the chosen server cell and the
        /// install action from page to page.
        /// </summary>
        private readonly InstallSelection selection = new InstallSelection();
        /// <summary>
        /// Page controls in the order BuildPages adds them. The page field is an index into this
        /// list. The summary, progress and finish pages are found by counting back from the end.
        /// </summary>
        private readonly List<Control> pages = new List<Control>();
        private readonly Panel host = new Panel();
        private readonly Label title = new Label();
        private readonly Label status = new Label();
        private readonly ProgressBar progress = new ProgressBar();
        private readonly Button back = new Button();
        private readonly Button next = new Button();
        private readonly Button cancel = new Button();
        private readonly List<Label> stepLabels = new List<Label>();
        private readonly Color brand = Color.FromArgb(28, 111, 120);
        private readonly Color ink = Color.FromArgb(25, 37, 52);
        private readonly Color rail = Color.FromArgb(18, 32, 47);
        /// <summary>
        /// Index of the visible page in pages. It starts at 0 and is changed by Navigate, the
        /// account handlers and the install callbacks, and each change is followed by ShowPage.
        /// </summary>
        private int page;
        /// <summary>
        /// Set by Busy while an account request is running. Together with installing, it makes
        /// Navigate return at once.
        /// </summary>
        private bool busy;
        /// <summary>
        /// True from the start of RunInstall until its continuation runs on the UI thread. While it
        /// is set, Cancel asks for cancellation instead of closing the form, and ShowPage keeps the
        /// install message in the status line.
        /// </summary>
        private bool installing;
        /// <summary>
        /// Token from the last successful ApplyLogin. It is also copied into
        /// selection.AccountSessionToken, which LoadAccountCells and the install use.
        /// </summary>
        private string sessionToken = "";
        /// <summary>
        /// Set only when the install task completes without a fault. The finish-page buttons read
        /// its InstallationPath.
        /// </summary>
        private InstallResult result;
        /// <summary>
        /// Rotation state for UpdateProgress. Because lastProjectTextAt starts at
        /// DateTime.MinValue, the first progress message picks a text immediately, starting at
        /// index 0.
        /// </summary>
        private int projectTextIndex;
        private DateTime lastProjectTextAt = DateTime.MinValue;
        private string currentProjectText = "PriroDex wird sicher und schrittweise eingerichtet.";
        /// <summary>
        /// Texts shown on the progress page under the current install message. UpdateProgress moves
        /// to the next one at most every 14 seconds and wraps around after the last.
        /// </summary>
        private readonly string[] projectTexts = new[]
        {
            "Hast du gewusst, dass deine Cell ein Unikat ist? Ihre Genesis entsteht genau einmal. Zeit, Umgebung, freigegebene Wahrnehmungen und gemeinsame Erlebnisse schreiben danach eine Geschichte, die keine zweite Cell auf dieselbe Weise erleben wird.",
            "Stell dir die Genesis wie die erste Seite eines noch leeren Buches vor. Updates dürfen den Einband erneuern und Fehler im Werkzeug beheben – aber sie dürfen niemals heimlich die bereits geschriebenen Seiten austauschen.",
            "Das Habitat ist mehr als ein Programmordner. Es ist der Ort, an dem der fortlaufende Zustand deiner Cell lebt. Darum werden Programm, Identität und Lebensdaten bewusst voneinander getrennt aufbewahrt.",
            "Auch eine Reparatur muss sich an Regeln halten: Sie darf fehlende Programmteile ersetzen, doch Erinnerungen, Identität und Genesis bleiben geschützt. Deine Cell soll nach einer Reparatur dieselbe Cell sein wie zuvor.",
            "Der Projekt-Verbund verbindet Cells, ohne ihre privaten Lebensdaten einzusammeln. Konto, Updates und ausdrücklich freigegebene Community-Funktionen reisen über den Server; das eigentliche Leben deiner Cell bleibt auf deinem Gerät.",
            "Gerade werden mehrere Schutzschichten miteinander verbunden: die signierte Anwendung, die dauerhafte Identität, das Habitat und der sichere Zugang zum Projekt-Verbund. Erst wenn alle Teile einander erkennen, gilt die Einrichtung als vollständig.",
        };
        /// <summary>
        /// Controls created by the page builders and kept as fields so that Navigate, the
        /// validators and the account handlers can read them later. They stay null until BuildPages
        /// has created them.
        /// </summary>
        private CheckBox acceptTerms;
        private CheckBox acceptBeta;
        private CheckBox acceptAdult;
        private CheckBox communityConsent;
        private RadioButton newMode;
        private RadioButton existingMode;
        private Panel newPanel;
        private Panel existingPanel;
        private Panel resetPanel;
        private Label accountStatus;
        private Label confirmInfo;
        private TextBox email;
        private TextBox cellName;
        private TextBox password;
        private TextBox password2;
        /// <summary>
        /// Random account handle created once by ValidateNew and then reused. The availability
        /// check and the account creation therefore always send the same value, even across
        /// retries.
        /// </summary>
        private string generatedAccountHandle = "";
        private TextBox loginIdentity;
        private TextBox loginPassword;
        private TextBox confirmCode;
        private TextBox resetIdentity;
        private TextBox resetCode;
        private TextBox resetPassword;
        private TextBox resetPassword2;
        private RadioButton chooseKnownCell;
        private RadioButton chooseNewCell;
        private ComboBox knownCells;
        private TextBox newCellName;
        private Label cellChoiceStatus;
        private TextBox existingPath;
        private Label existingStatus;
        private RadioButton actionNew;
        private RadioButton actionUpdate;
        private RadioButton actionRepair;
        private RadioButton actionReset;
        private RadioButton actionCancel;

        /// <summary>
        /// Builds the fixed frame: the title, the page host, a footer holding the status text,
        /// buttons and progress bar, and the left step rail. It then sets the selection defaults
        /// and finally builds and shows the pages.
        /// </summary>
        public NativeInstallerWizard()
        {
            Text = "PriroDex · Einrichtung";
            Font = new Font("Segoe UI", 10);
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(1180, 780);
            MinimumSize = new Size(1040, 700);
            BackColor = Color.FromArgb(247, 249, 252);
            AutoScaleMode = AutoScaleMode.Dpi;

            title.Dock = DockStyle.Top;
            title.Height = 84;
            title.Padding = new Padding(48, 24, 0, 0);
            title.Font = new Font(Font.FontFamily, 22, FontStyle.Bold);
            title.ForeColor = ink;
            host.Dock = DockStyle.Fill;
            host.Padding = new Padding(48, 8, 48, 10);
            host.BackColor = BackColor;

            // The progress bar is added last, so it is docked first along the very bottom. The
            // buttons then take the right edge above it, and the status label fills what remains.
            Panel footer = new Panel { Dock = DockStyle.Bottom, Height = 92, Padding = new Padding(48, 8, 40, 8) };
            status.Dock = DockStyle.Fill;
            status.ForeColor = SystemColors.GrayText;
            status.TextAlign = ContentAlignment.MiddleLeft;
            progress.Dock = DockStyle.Bottom; progress.Height = 18; progress.Visible = false;
            // The flow runs right to left. Cancel, added first, ends up rightmost, so on screen
            // the buttons read Back, Next, Cancel from left to right.
            FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Right, Width = 390, FlowDirection = FlowDirection.RightToLeft, WrapContents = false, Padding = new Padding(0, 10, 0, 0) };
            cancel.Text = "Abbrechen"; next.Text = "Weiter"; back.Text = "Zurück";
            foreach (Button button in new[] { cancel, next, back })
            {
                button.Width = 110; button.Height = 40; button.Margin = new Padding(8, 0, 0, 0);
                button.FlatStyle = FlatStyle.Flat; button.FlatAppearance.BorderColor = Color.FromArgb(190, 200, 210);
                buttons.Controls.Add(button);
            }
            next.BackColor = brand; next.ForeColor = Color.White; next.FlatAppearance.BorderColor = brand;
            cancel.FlatAppearance.BorderSize = 0;
            footer.Controls.Add(status); footer.Controls.Add(buttons); footer.Controls.Add(progress);

            Panel stepRail = BuildStepRail();
            // WinForms docks the control added last first. The rail therefore takes the full
            // height on the left, the title and footer span only the width that remains, and the
            // host fills the rest.
            Controls.Add(host); Controls.Add(footer); Controls.Add(title); Controls.Add(stepRail);
            // ConfigureAwait(true) keeps the continuation on the UI thread, so Navigate and the
            // methods it calls can touch controls after their awaits.
            back.Click += async (_, __) => await Navigate(-1).ConfigureAwait(true);
            next.Click += async (_, __) => await Navigate(1).ConfigureAwait(true);
            // Outside an installation, Cancel simply closes the form. During an installation it
            // first asks for confirmation, then only requests cancellation from InstallEngine and
            // disables itself. The running task then ends through the continuation set up in
            // RunInstall.
            cancel.Click += (_, __) => {
                if (!installing) { Close(); return; }
                if (MessageBox.Show(this, "Laufende Installation wirklich abbrechen? Bereits gestartete PriroDex-Prozesse werden beendet und vorbereitete Dateien aufgeräumt.", "PriroDex", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
                InstallEngine.RequestCancellation(selection);
                cancel.Enabled = false;
                status.Text = "Installation wird geordnet abgebrochen und aufgeräumt …";
            };
            // Enter triggers Next and Escape triggers Cancel wherever the focus is.
            AcceptButton = next; CancelButton = cancel;

            // Defaults set before any page is shown. The installation-mode page later overwrites
            // the root path, the startup choice and the shortcut choice.
            selection.Mode = "verbund";
            selection.RootPath = "C:\\PriroDex";
            selection.Startup = "windows";
            selection.ResourceProfile = "balanced";
            selection.CreateShortcuts = true;
            selection.AccountPreferredLocale = CultureInfo.CurrentCulture.Name;
            // Called after RootPath is set, so whatever it derives sees this default root.
            InstallEngine.ApplyDerivedPaths(selection);
            // The listed sensors are switched on. Microphone and camera are written explicitly as
            // false, so their keys exist in the dictionary too.
            foreach (string sensor in new[] { "time", "uptime", "version", "update", "load", "battery", "lifecycle", "network", "weather", "window", "location" })
                selection.Sensors[sensor] = true;
            foreach (string sensor in new[] { "microphone", "camera" }) selection.Sensors[sensor] = false;
            // All listed federation services start enabled. None of the pages built here changes
            // them.
            foreach (string service in new[] { "updates", "feedback", "status", "diagnostics", "installReports", "uninstallReports", "messages", "support" })
                selection.Federation[service] = true;

            // The order matters here. ShowPage indexes both pages and stepLabels, and
            // PopulateStepRail finds the rail by name, which only works once the rail has been
            // added to Controls.
            BuildPages();
            PopulateStepRail();
            ShowPage();
        }

        /// <summary>
        /// Builds the dark left column. The Top-docked labels are added after the step list, so the
        /// logo is docked first at the top, with the product name and caption below it. The step
        /// list fills the rest and is named StepRail so PopulateStepRail can find it.
        /// </summary>
        private Panel BuildStepRail()
        {
            Panel panel = new Panel { Dock = DockStyle.Left, Width = 248, BackColor = rail, Padding = new Padding(28, 34, 20, 24) };
            Label logo = new Label { Text = "◉", ForeColor = Color.FromArgb(103, 218, 202), Font = new Font("Segoe UI", 28, FontStyle.Bold), Dock = DockStyle.Top, Height = 58 };
            Label product = new Label { Text = "PRIRODEX", ForeColor = Color.White, Font = new Font("Segoe UI Semibold", 13, FontStyle.Bold), Dock = DockStyle.Top, Height = 34 };
            Label caption = new Label { Text = "Sichere Einrichtung\r\nBeta 0.1.10", ForeColor = Color.FromArgb(170, 189, 205), Dock = DockStyle.Top, Height = 62 };
            FlowLayoutPanel steps = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(0, 18, 0, 0) };
            steps.Name = "StepRail";
            panel.Controls.Add(steps); panel.Controls.Add(caption); panel.Controls.Add(product); panel.Controls.Add(logo);
            return panel;
        }

        private void PopulateStepRail()
        {
            // Searches all child controls for the step list. The [0] index assumes BuildStepRail's
            // panel is already in Controls; otherwise the array is empty and this throws.
            FlowLayoutPanel steps = Controls.Find("StepRail", true)[0] as FlowLayoutPanel;
            // Adds one label per NewInstallationSteps entry. ShowPage compares each label's index
            // with the page index, so the rail only lines up when both lists follow the same
            // order.
            foreach (string step in InstallerFlowContract.NewInstallationSteps)
            {
                Label label = new Label { Text = "○  " + InstallerFlowContract.Title(step), Width = 190, Height = 38, ForeColor = Color.FromArgb(151, 171, 188), Font = new Font("Segoe UI", 9.5f) };
                stepLabels.Add(label); steps.Controls.Add(label);
            }
        }

        /// <summary>
        /// The order of these calls defines the page indices. Inserting a page shifts every
        /// numbered page that Navigate, the account handlers and HandleInstallFailure refer to.
        /// </summary>
        private void BuildPages()
        {
            pages.Add(Welcome()); pages.Add(Consent()); pages.Add(OperatingMode());
            pages.Add(Account()); pages.Add(Confirmation()); pages.Add(CellSelection()); pages.Add(ExistingInstallMode()); pages.Add(Summary());
            pages.Add(ProgressPage()); pages.Add(FinishPage());
        }

        /// <summary>
        /// A static text page with no Tag, so Navigate moves past it without any check.
        /// </summary>
        private Control Welcome()
        {
            return Page("Willkommen bei PriroDex", Stack(980,
                Big("Hier beginnt eine neue Cell – oder eine begonnene findet sicher zurück."),
                Paragraph("Melde dich zuerst mit deinem PriroDex-Konto an. Danach zeigt dir der Installer deine Cells, unvollständige Anfänge und die Möglichkeiten auf diesem Computer. Erst wenn Auswahl, Identität und Installationsort eindeutig zusammenpassen, werden Dateien verändert.", 88),
                Box("Was kannst du erleben?", "Du kannst die Entwicklung deiner Cell beobachten, mit ihr in Kontakt treten und ihr Habitat öffnen – ihre eigene sichtbare Welt. Keine Cell ist eine Kopie einer anderen."),
                Box("Was wird installiert?", "Eine native Windows-Anwendung mit lokaler Laufzeit, Habitat, sicheren Aktualisierungen sowie getrennten Bereichen für Lebensdaten, Protokolle, Diagnose und Sicherungen."),
                Box("Du behältst die Kontrolle", "Zusätzliche Sensoren werden nicht heimlich aktiviert. Du entscheidest sichtbar, welche Wahrnehmungen erlaubt sind. Diese Entscheidungen kannst du später ändern."),
                Box("Warum ein Konto?", "Das Konto verbindet deine Cell sicher mit dem Projekt-Verbund. Es bildet später auch die Grundlage für Profil, Community, Nachrichten und weitere Cells."),
                Paragraph("Beta 0.1.10 · Windows 64 Bit · Teilnahme ab 18 Jahren", 60)));
        }

        /// <summary>
        /// Only the online option is enabled. The Tag validator always sets Mode to "verbund" and
        /// returns true, so this page can never block Next.
        /// </summary>
        private Control OperatingMode()
        {
            RadioButton online = new RadioButton { Text = "Mit Projekt-Verbund (empfohlen)", Checked = true, AutoSize = true, Font = new Font(Font, FontStyle.Bold) };
            RadioButton localOnly = new RadioButton { Text = "Nur lokal", AutoSize = true, Enabled = false };
            GroupBox verbund = Box("Mit Projekt-Verbund", "Sichere Updates, Kontoverknüpfung, Support und ausdrücklich freigegebene Projektkommunikation. Deine Lebensdaten bleiben lokal.");
            verbund.Controls.Add(online); online.Location = new Point(18, 54);
            GroupBox lokal = Box("Nur lokal · in dieser Beta noch nicht verfügbar", "Der vollständig lokale Erststart wird erst freigegeben, wenn Download, Signaturprüfung und spätere Updates ohne Konto belastbar funktionieren.");
            lokal.Controls.Add(localOnly); localOnly.Location = new Point(18, 54);
            Panel panel = Wrap(Stack(980,
                Paragraph("Wähle, wie diese Cell eingerichtet wird. Die Auswahl kann nicht heimlich geändert werden.", 58),
                verbund, lokal));
            panel.Tag = new Func<bool>(() => { selection.Mode = "verbund"; return true; });
            return Page("Betriebsart", panel);
        }

        /// <summary>
        /// Page where the install location is chosen. The path box starts from selection.RootPath.
        /// The action radio buttons share one container, so WinForms keeps them mutually exclusive.
        /// RefreshExistingInstallState decides which of them are visible and enabled for the
        /// detected installation.
        /// </summary>
        private Control ExistingInstallMode()
        {
            existingPath = new TextBox { Width = 340, Text = selection.RootPath };
            Button choose = Action("Ordner wählen", 135);
            Button discover = Action("Computer prüfen", 145);
            // The refresh runs after the dialog closes, whether or not a folder was picked, so the
            // status always matches the text in the box.
            choose.Click += (_, __) => { using (FolderBrowserDialog dialog = new FolderBrowserDialog()) { dialog.SelectedPath = existingPath.Text; if (dialog.ShowDialog(this) == DialogResult.OK) existingPath.Text = dialog.SelectedPath; RefreshExistingInstallState(); } };
            // Passing true shows the search result in a message box, including the case where
            // nothing was found.
            discover.Click += (_, __) => DiscoverExistingInstallations(true);
            actionNew = new RadioButton { Text = "Neue zusätzliche Cell in einem anderen Ordner installieren", Width = 920, Height = 32, Checked = true };
            actionUpdate = new RadioButton { Text = "PriroDex aktualisieren", Width = 920, Height = 32 };
            actionRepair = new RadioButton { Text = "Installation reparieren", Width = 920, Height = 32 };
            actionReset = new RadioButton { Text = "Vollständig neu installieren (bisherige Testinstallation löschen)", Width = 920, Height = 32 };
            actionCancel = new RadioButton { Text = "Abbrechen", Width = 920, Height = 32 };

            // Der Pfad ist bewusst sofort änderbar. So können Fortsetzung, Reparatur und
            // bestätigte Neuinstallation ohne erneutes Suchen auch an einem anderen Ort geprüft werden.
            existingStatus = Paragraph("", 92);
            // Every edit re-inspects the typed path, so the status text and the offered actions
            // follow what is being typed.
            existingPath.TextChanged += (_, __) => { RefreshExistingInstallState(); };

            // These two checkboxes are local to the page. They are read only by the validator
            // below, which copies them into the selection.
            CheckBox startup = Check("PriroDex mit Windows starten", 980); startup.Checked = true;
            CheckBox shortcuts = Check("Startmenü- und Desktop-Verknüpfungen erstellen", 980); shortcuts.Checked = true;
            Panel panel = Wrap(Stack(820,
                Paragraph("Wähle hier einmalig den Installationsort. Falls dort bereits eine Cell vorhanden ist, zeigt der Installer automatisch nur die dafür sinnvollen Möglichkeiten.", 64),
                Row(Field("Installationspfad"), existingPath, choose, discover), existingStatus,
                actionNew, actionUpdate, actionRepair, actionReset,
                startup, shortcuts));
            // Runs when Next is pressed on this page. It re-reads the path and re-inspects the
            // folder, then refuses in a fixed order. Each refusal shows a warning and returns
            // false, and only a confirmed reset has set the install action by that point.
            panel.Tag = new Func<bool>(() => {
                RefreshExistingInstallState();
                if (actionCancel.Checked) { Close(); return false; }
                ExistingInstallationInfo installed = InstallEngine.InspectExistingInstallation(selection);
                // The folder counts as the same cell when its cell id matches the chosen server
                // cell, ignoring case. For example, "abc" chosen on the server and "ABC" in the
                // folder count as the same cell.
                bool serverSelected = !string.IsNullOrWhiteSpace(selection.SelectedServerCellId);
                bool sameSelectedCell = serverSelected && installed.HasValidCell &&
                    string.Equals(installed.CellId, selection.SelectedServerCellId, StringComparison.OrdinalIgnoreCase);
                // The folder holds a different valid cell than the one chosen from the account.
                // This is refused unless the full reset is selected.
                if (installed.HasValidCell && serverSelected && !sameSelectedCell && !actionReset.Checked)
                {
                    Warn("Der gewählte Ordner gehört zu einer anderen Cell als der zuvor ausgewählten. Keine Datei wird verändert. Wähle die passende Cell oder einen anderen Installationsordner.");
                    return false;
                }
                // A server cell marked completed that is not found in this folder is refused even
                // when reset is selected. This way no second identity is started for it here.
                if (serverSelected && string.Equals(selection.SelectedServerCellStatus, "completed", StringComparison.OrdinalIgnoreCase)
                    && !sameSelectedCell)
                {
                    Warn("Diese Cell ist serverseitig bereits vollständig eingerichtet, wurde an diesem Ort aber nicht sicher erkannt. Eine zweite Identität wird nicht erzeugt. Wähle ihren vorhandenen Ordner oder eine unvollständige Cell zum Fortsetzen.");
                    return false;
                }
                // A reset needs an explicit Yes in a dialog that names the folder. Button2 (No) is
                // the default, so pressing Enter does not confirm. Only Yes sets "reset-all".
                if (actionReset.Checked)
                {
                    DialogResult confirmed = MessageBox.Show(this,
                        "PriroDex beendet alle zu dieser Installation gehörenden Prozesse und löscht anschließend den gesamten Ordner:" + Environment.NewLine + Environment.NewLine + selection.RootPath + Environment.NewLine + Environment.NewLine +
                        "Cell, Identität, Erinnerungen, Einstellungen, Sicherungen und Protokolle in diesem Ordner gehen endgültig verloren. Danach wird eine vollständig neue Cell installiert. Fortfahren?",
                        "Testinstallation vollständig neu installieren", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
                    if (confirmed != DialogResult.Yes) return false;
                    selection.InstallAction = "reset-all";
                }
                // A new cell may only go into a folder that holds no installation of any kind,
                // complete or incomplete.
                if (actionNew.Checked && installed.HasAnyInstallation)
                {
                    Warn(installed.IsIncomplete
                        ? "An diesem Ort liegen unvollständige Installationsreste. Wähle für eine neue Cell einen anderen, leeren Ordner. Die Reste bleiben unverändert und können später untersucht oder gesichert werden."
                        : "An diesem Ort lebt bereits eine Cell. Wähle für eine zusätzliche Cell einen anderen, leeren Ordner.");
                    return false;
                }
                // A repair needs either a valid cell or recognised incomplete remains. A folder
                // with neither is left untouched.
                if (actionRepair.Checked && !installed.HasValidCell && !installed.IsIncomplete)
                {
                    Warn("Eine Reparatur ist ohne lesbare Cell- und Installationsidentität nicht sicher möglich. Die vorhandenen Reste bleiben unverändert. Wähle einen anderen Ordner für eine neue Cell.");
                    return false;
                }
                // Maps the radio buttons to the action string. Repair over incomplete remains
                // becomes "reset-incomplete", repair over a valid cell becomes "repair", update
                // becomes "update", and anything else becomes "new". A confirmed reset keeps the
                // "reset-all" set above.
                if (!actionReset.Checked) selection.InstallAction = actionRepair.Checked ? (installed.IsIncomplete ? "reset-incomplete" : "repair") : (actionUpdate.Checked ? "update" : "new");
                selection.Startup = startup.Checked ? "windows" : "manual";
                selection.CreateShortcuts = shortcuts.Checked;
                return true;
            });
            // Runs once while the page is built, so the visible actions match the default path
            // before the page is first shown.
            RefreshExistingInstallState();
            return Page("Installationsmodus", panel);
        }

        /// <summary>
        /// Navigate checks the first three checkboxes when leaving page 1 and copies the optional
        /// community choice into the selection there. The three buttons only show short information
        /// boxes.
        /// </summary>
        private Control Consent()
        {
            RichTextBox terms = new RichTextBox { ReadOnly = true, Width = 980, Height = 310, BackColor = SystemColors.Window, BorderStyle = BorderStyle.FixedSingle, DetectUrls = false,
                Text = "BETA-NUTZUNGSBEDINGUNGEN\r\n\r\nProjekt-Cell ist experimentelle Beta-Software. Fehler, Datenverlust und unerwartetes Verhalten sind möglich. Sie darf nicht für medizinische, sicherheitskritische, lebenswichtige, behördliche oder wirtschaftlich wesentliche Aufgaben eingesetzt werden.\r\n\r\nDATENSCHUTZ UND DIAGNOSE\r\n\r\nFür das PriroDex-Konto werden die von dir eingegebenen Kontodaten an api.habitat-network.example übertragen. Passwörter werden nicht im Klartext gespeichert. Private Schlüssel, Tokens und sensible Sensorinhalte werden nicht übertragen. Technische Installationsschritte, Abbrüche, Änderungen und Fehlercodes werden zweckgebunden und ohne Klartext-Passwörter an den Projektserver gemeldet, damit Probleme nachvollzogen und behoben werden können.\r\n\r\nCOMMUNITY\r\n\r\nMit einem PriroDex-Konto kannst du später freiwillig Community-, Profil- und Nachrichtenfunktionen nutzen. Die Teilnahme ist keine Voraussetzung für das Leben deiner Cell und wird nur mit deiner ausdrücklichen Zustimmung aktiviert." };
            acceptTerms = Check("Ich akzeptiere die Beta-Nutzungsbedingungen und habe die Datenschutzhinweise gelesen.");
            acceptBeta = Check("Ich habe verstanden, dass PriroDex experimentelle Beta-Software ist.");
            acceptAdult = Check("Ich bestätige, mindestens 18 Jahre alt zu sein.");
            communityConsent = Check("Ich möchte die freiwilligen Community-, Profil- und Nachrichtenfunktionen nutzen.");
            Button termsButton = Action("Nutzungsbedingungen", 190); Button privacy = Action("Datenschutz", 150); Button capabilities = Action("Sensorhinweise", 160);
            termsButton.Click += (_, __) => ShowInformation("Beta-Nutzungsbedingungen", "PriroDex ist experimentelle Beta-Software. Sie darf nicht für medizinische, sicherheitskritische, lebenswichtige, behördliche oder wirtschaftlich wesentliche Aufgaben eingesetzt werden.");
            privacy.Click += (_, __) => ShowInformation("Datenschutz", "Kontodaten werden ausschließlich über api.habitat-network.example verarbeitet. Lebensdaten, private Schlüssel und Sensorrohwerte werden nicht als Kontodaten übertragen.");
            capabilities.Click += (_, __) => ShowInformation("Wahrnehmungen und Kontrolle", "Zeit, Wetter, grober Standort und die technischen Eigenheiten dieses Geräts prägen den Anfang deiner Cell. Kamera und Mikrofon bleiben ausgeschaltet, bis du sie später ausdrücklich freigibst. Dabei entstehen keine Ton-, Foto- oder Videoaufnahmen: lokal abgeleitete Merkmale dürfen ihr lediglich helfen, Helligkeit, Nähe, Stimmen oder Geräuschlagen zu unterscheiden.");
            return Page("Beta, Datenschutz und Teilnahme", Stack(980,
                Paragraph("Bitte lies die Hinweise. Die ersten drei Bestätigungen sind erforderlich; die Community-Teilnahme bleibt freiwillig.", 48), terms,
                Row(termsButton, privacy, capabilities), acceptTerms, acceptBeta, acceptAdult, communityConsent));
        }
        /// <summary>
        /// A three-row table: a fixed 54-pixel row for the mode choice, a stretching form area and
        /// a fixed 62-pixel status line. The new-account, login and reset forms are stacked in one
        /// panel, and ShowAccount makes exactly one of them visible. The page has no Tag, because
        /// Navigate hands page 3 to ProcessAccount.
        /// </summary>
        private Control Account()
        {
            newMode = new RadioButton { Text = "Ich habe noch kein PriroDex-Konto", Checked = true, AutoSize = true, Font = new Font(Font, FontStyle.Bold), Margin = new Padding(10, 12, 35, 5) };
            existingMode = new RadioButton { Text = "Ich habe bereits ein PriroDex-Konto", AutoSize = true, Font = new Font(Font, FontStyle.Bold), Margin = new Padding(10, 12, 5, 5) };
            FlowLayoutPanel choice = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight, WrapContents = false };
            choice.Controls.AddRange(new Control[] { newMode, existingMode });
            newPanel = NewAccountForm();
            existingPanel = ExistingAccountForm();
            resetPanel = ResetForm();
            Panel forms = new Panel { Dock = DockStyle.Fill };
            forms.Controls.AddRange(new Control[] { newPanel, existingPanel, resetPanel });
            accountStatus = new Label { Dock = DockStyle.Fill, BorderStyle = BorderStyle.FixedSingle, Padding = new Padding(12) };
            TableLayoutPanel root = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 3, ColumnCount = 1 };
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 54));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 62));
            root.Controls.Add(choice, 0, 0); root.Controls.Add(forms, 0, 1); root.Controls.Add(accountStatus, 0, 2);
            // CheckedChanged fires on both radio buttons when the choice switches. The Checked
            // test means only the newly selected one changes the form.
            newMode.CheckedChanged += (_, __) => { if (newMode.Checked) ShowAccount(newPanel, "Fülle die Pflichtfelder aus. Mit „Weiter“ prüft der Installer alles und erstellt dein Konto automatisch."); };
            existingMode.CheckedChanged += (_, __) => { if (existingMode.Checked) ShowAccount(existingPanel, "Gib deine Zugangsdaten ein. Mit „Weiter“ wirst du automatisch angemeldet."); };
            // Shows the new-account form at the start, matching newMode's default Checked state.
            ShowAccount(newPanel, "Fülle die Pflichtfelder aus. Mit „Weiter“ prüft der Installer alles und erstellt dein Konto automatisch.");
            return Page("Dein PriroDex-Konto", root);
        }
        /// <summary>
        /// The four required fields for a new account. This form only gives live feedback on the
        /// password; the real checks happen in ValidateNew when Next is pressed.
        /// </summary>
        private Panel NewAccountForm()
        {
            email = Input(420); cellName = Input(420); password = Password(420); password2 = Password(420);
            Label passwordHint = Paragraph("Passwort-Anforderung: mindestens 12 Zeichen. Empfohlen sind Groß- und Kleinbuchstaben, Zahlen und Sonderzeichen.", 30);
            Label passState = Paragraph("", 28);
            // Live password feedback. With 8 characters it shows "Noch 4 Zeichen". A match
            // requires a non-empty second field, so two empty boxes do not count as matching. The
            // text turns green only when both conditions hold.
            EventHandler validateNow = delegate
            {
                bool longEnough = password.Text.Length >= 12;
                bool matches = password.Text == password2.Text && password2.Text.Length > 0;
                passState.Text = (longEnough ? "✓ Mindestlänge erfüllt" : "• Noch " + Math.Max(0, 12 - password.Text.Length) + " Zeichen") +
                                 "     " + (matches ? "✓ Passwörter stimmen überein" : "• Passwörter stimmen noch nicht überein");
                passState.ForeColor = longEnough && matches ? Color.DarkGreen : Color.DarkRed;
            };
            password.TextChanged += validateNow; password2.TextChanged += validateNow;
            // The table starts with no row styles. Each AddSingle call adds a 56-pixel row, so
            // four calls give four rows.
            TableLayoutPanel table = new TableLayoutPanel { Width = 760, Height = 240, ColumnCount = 2, RowCount = 4 };
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 210));
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            AddSingle(table, 0, "E-Mail-Adresse *", email);
            AddSingle(table, 1, "Name deiner Cell *", cellName);
            AddSingle(table, 2, "Passwort *", password);
            AddSingle(table, 3, "Passwort wiederholen *", password2);
            FlowLayoutPanel panel = Stack(820,
                Paragraph("Für die Einrichtung benötigen wir nur diese vier Angaben. Profil- und Community-Angaben erfolgen später freiwillig in der Anwendung.", 64), table, passwordHint, passState);
            return Wrap(panel);
        }
        /// <summary>
        /// Login form for an existing account. "Passwort vergessen" copies the trimmed identity
        /// into the reset form and switches to it without leaving page 3.
        /// </summary>
        private Panel ExistingAccountForm()
        {
            loginIdentity = Input(340); loginPassword = Password(300);
            Button reset = Action("Passwort vergessen", 190);
            reset.Click += (_, __) => { resetIdentity.Text = loginIdentity.Text.Trim(); ShowAccount(resetPanel, "Fordere einen Reset-Code an und lege danach ein neues Passwort fest."); };
            return Wrap(Stack(820, Heading("Vorhandenes Konto verwenden"),
                Paragraph("Melde dich zuerst an. Danach zeigt dir der Installer alle Cells dieses Kontos – auch Anfänge, deren Einrichtung noch nicht abgeschlossen wurde.", 70),
                Row(Field("E-Mail-Adresse *"), loginIdentity), Row(Field("Passwort *"), loginPassword), Row(reset)));
        }
        /// <summary>
        /// Filled by LoadAccountCells after a login. The two radio buttons decide whether the list
        /// or the name box is active. The list stays disabled while it is empty, even when the
        /// known-cell option is not chosen.
        /// </summary>
        private Control CellSelection()
        {
            chooseKnownCell = new RadioButton { Text = "Eine Cell dieses Kontos auswählen", Width = 760, Height = 32 };
            knownCells = new ComboBox { Width = 520, DropDownStyle = ComboBoxStyle.DropDownList, Enabled = false };
            chooseNewCell = new RadioButton { Text = "Eine neue zusätzliche Cell beginnen", Width = 760, Height = 32, Checked = true };
            newCellName = Input(420);
            cellChoiceStatus = Paragraph("Nach der Anmeldung werden hier deine Cells angezeigt.", 70);
            chooseKnownCell.CheckedChanged += (_, __) => { knownCells.Enabled = chooseKnownCell.Checked; newCellName.Enabled = !chooseKnownCell.Checked; };
            chooseNewCell.CheckedChanged += (_, __) => { newCellName.Enabled = chooseNewCell.Checked; knownCells.Enabled = !chooseNewCell.Checked && knownCells.Items.Count > 0; };
            Panel panel = Wrap(Stack(820,
                Paragraph("Der Installer verbindet nun dein Konto mit diesem Computer. Wähle einen vorhandenen Anfang zum Fortsetzen oder beginne bewusst eine weitere Cell.", 66),
                chooseKnownCell, Row(Field("Vorhandene Cell"), knownCells),
                chooseNewCell, Row(Field("Name der neuen Cell"), newCellName),
                cellChoiceStatus));
            // For a known cell, the validator copies its id into both SelectedServerCellId and
            // CellId and takes its status and name. For a new cell, the trimmed name must have 3
            // to 60 characters: "  Al  " becomes "Al" and is rejected. A new cell also clears both
            // ids and sets the status to "new", so later checks treat it as a cell not yet known
            // to the server.
            panel.Tag = new Func<bool>(() => {
                if (chooseKnownCell.Checked)
                {
                    ServerCellChoice entry = knownCells.SelectedItem as ServerCellChoice;
                    if (entry == null) { Warn("Bitte wähle eine Cell aus."); return false; }
                    selection.SelectedServerCellId = entry.CellId;
                    selection.SelectedServerCellStatus = entry.Status;
                    selection.CellId = entry.CellId;
                    selection.CellRequestedName = entry.Name;
                    return true;
                }
                string newName = newCellName.Text.Trim();
                if (newName.Length < 3 || newName.Length > 60)
                {
                    Warn("Der Cell-Name muss 3–60 Zeichen lang sein.");
                    return false;
                }
                selection.SelectedServerCellId = "";
                selection.SelectedServerCellStatus = "new";
                selection.CellId = "";
                selection.CellRequestedName = newName;
                return true;
            });
            return Page("Welche Cell gehört hierher?", panel);
        }
        /// <summary>
        /// The reset form. Requesting a code and saving the new password are separate buttons, and
        /// the code box accepts at most 8 characters. ApplyReset checks that all of them are
        /// digits.
        /// </summary>
        private Panel ResetForm()
        {
            resetIdentity = Input(340); resetCode = Input(180); resetCode.MaxLength = 8; resetPassword = Password(300); resetPassword2 = Password(300);
            Button request = Action("Reset-Code senden", 180); request.Click += async (_, __) => await RequestReset(request).ConfigureAwait(true);
            Button apply = Action("Neues Passwort speichern", 220); apply.Click += async (_, __) => await ApplyReset(apply).ConfigureAwait(true);
            Button backToLogin = Action("Zur Anmeldung", 150); backToLogin.Click += (_, __) => ShowAccount(existingPanel, "Gib deine Zugangsdaten ein.");
            return Wrap(Stack(820, Heading("Passwort zurücksetzen"), Paragraph("Der Reset-Code besteht aus 8 Ziffern und ist 30 Minuten gültig. Das neue Passwort muss mindestens 12 Zeichen haben.", 68),
                Row(Field("E-Mail-Adresse *"), resetIdentity), Row(request), Row(Field("Reset-Code *"), resetCode), Row(Field("Neues Passwort *"), resetPassword), Row(Field("Bestätigung *"), resetPassword2), Row(apply, backToLogin)));
        }
        /// <summary>
        /// Page 4, reached directly from ProcessAccount after an account is created. Navigate hands
        /// this page to ProcessConfirmation. confirmInfo is overwritten with the target address
        /// once the account exists.
        /// </summary>
        private Control Confirmation()
        {
            confirmInfo = Paragraph("Nach der Kontoerstellung wird hier die Zieladresse angezeigt.", 80);
            confirmCode = Input(180); confirmCode.MaxLength = 8;
            Button resend = Action("Code erneut senden", 180); resend.Click += async (_, __) => await Resend(resend).ConfigureAwait(true);
            return Page("E-Mail bestätigen", Wrap(Stack(820,
                Heading("Prüfe jetzt dein E-Mail-Postfach"), confirmInfo,
                Paragraph("Gib den 8-stelligen Zahlencode ein und klicke auf „Weiter“. Der Installer bestätigt das Konto und meldet dich automatisch an.", 76),
                Row(Field("Bestätigungscode *"), confirmCode),
                Row(resend))));
        }
        /// <summary>
        /// Summary page at index 7. Its validator always returns true. Navigate calls it once when
        /// the page is entered and again just before the install starts.
        /// </summary>
        private Control Summary()
        {
            Label data = Paragraph("", 330);
            Panel summary = Wrap(Stack(980,
                Paragraph("Bitte pruefe die Angaben. Mit „Installieren“ wird die ausgewaehlte Aktion mit signiertem Programmpaket ausgefuehrt.", 78),
                data));
            // The summary text is produced from the current selection when the page is entered.
            summary.Tag = new Func<bool>(() => { data.Text = SummaryText(); return true; });
            return Page("Bereit", summary);
        }
        /// <summary>
        /// The progress page stores its Label in Tag, so UpdateProgress can write the current
        /// message and the rotating text into it.
        /// </summary>
        private Control ProgressPage() { Label l = Paragraph("Die Installation wird vorbereitet.", 180); Panel p = Wrap(Stack(980, l)); p.Tag = l; return Page("Installation läuft", p); }
        /// <summary>
        /// Tag holds message, start button and help button in this order. RunInstall reads them by
        /// position and casts them, so the order must stay. Both buttons stay disabled until
        /// RunInstall finds an executable to start.
        /// </summary>
        private Control FinishPage()
        {
            Label message = Paragraph("Installation noch nicht abgeschlossen.", 180);
            Button start = Action("PriroDex starten", 190); Button help = Action("Hilfe und Diagnose öffnen", 210);
            start.Enabled = help.Enabled = false;
            start.Click += (_, __) => { if (result != null) StartIfExists(ResolveStartTarget(result.InstallationPath)); };
            help.Click += (_, __) => { if (result != null) StartIfExists(ResolveStartTarget(result.InstallationPath)); };
            Panel p = Wrap(Stack(980, message, Row(start, help)));
            p.Tag = new object[] { message, start, help };
            return Page("Fertig", p);
        }

        /// <summary>
        /// Back only steps back and never validates. Forward on the last page closes the form.
        /// Otherwise the current page's checks run first, and only when they pass does the page
        /// advance or the install start.
        /// </summary>
        private async Task Navigate(int direction)
        {
            if (busy || installing) return;
            if (direction < 0) { if (page > 0) { page--; ShowPage(); } return; }
            if (page == pages.Count - 1) { Close(); return; }
            // Leaving the consent page requires all three mandatory checkboxes. Only then are the
            // acceptance flags and the optional community consent written into the selection.
            if (page == 1)
            {
                if (!acceptTerms.Checked || !acceptBeta.Checked || !acceptAdult.Checked) { Warn("Alle drei Bestätigungen sind erforderlich."); return; }
                selection.TermsAccepted = true; selection.PrivacyRead = true; selection.BetaAccepted = true; selection.AdultConfirmed = true; selection.CommunityConsent = communityConsent.Checked;
            }
            if (page == 2 && pages[page].Tag is Func<bool> checkMode && !checkMode()) return;
            // Pages 3 and 4 do server work. Their handlers set page themselves on success, so
            // Navigate returns without incrementing.
            if (page == 3) { await ProcessAccount().ConfigureAwait(true); return; }
            if (page == 4) { await ProcessConfirmation().ConfigureAwait(true); return; }
            // Runs the validator of any page whose Tag is a Func<bool>. The progress and finish
            // pages store other objects in Tag, so they are skipped.
            if (pages[page].Tag is Func<bool> validate && !validate()) return;
            // On the summary page, Next is the "Installieren" button, and it starts the install
            // instead of advancing.
            if (page == pages.Count - 3) { selection.InstallConfirmed = true; RunInstall(); return; }
            page++;
            // Entering page 6 re-inspects the folder, because the cell chosen on page 5 changes
            // the status text and the action that is preselected.
            if (page == 6) RefreshExistingInstallState();
            // Entering the summary fills its text from the current selection.
            if (page == pages.Count - 3 && pages[page].Tag is Func<bool> fillSummary) fillSummary();
            ShowPage();
        }

        /// <summary>
        /// A new account is validated, saved, checked for availability, created, and then the
        /// wizard jumps to the confirmation page. An existing account is logged in, its cells are
        /// loaded, and the wizard goes straight to page 5, skipping the confirmation. In both cases
        /// the finally block re-enables the buttons, even after an early return.
        /// </summary>
        private async Task ProcessAccount()
        {
            if (newMode.Checked)
            {
                if (!ValidateNew()) return;
                // The fields are saved before any request. This way selection.AccountEmail and the
                // password are already set for the confirmation text, the automatic login after
                // confirmation, and Resend.
                SaveFields();
                Busy(true, "Angaben werden geprüft und das Konto wird erstellt …");
                try
                {
                    InstallerUiResponse check = await Task.Run(() => AccountRecoveryClient.CheckAvailability("https://api.habitat-network.example", email.Text.Trim(), generatedAccountHandle, cellName.Text.Trim())).ConfigureAwait(true);
                    // Every failure puts the server's message, or a fallback, into the account
                    // status line and leaves the wizard on page 3.
                    if (!check.Ok) { accountStatus.Text = Error(check, "E-Mail-Adresse oder Cell-Name ist bereits vergeben."); return; }
                    InstallerUiResponse response = await Task.Run(() => ServerRegistrationClient.CreateAccount("https://api.habitat-network.example", email.Text.Trim(), generatedAccountHandle, CurrentCountryCode(), "18+", password.Text)).ConfigureAwait(true);
                    if (!response.Ok) { accountStatus.Text = Error(response, "Konto konnte nicht erstellt werden."); return; }
                    confirmInfo.Text = "Der Bestätigungscode wurde an " + selection.AccountEmail + " gesendet. Prüfe bitte auch den Spam-Ordner.";
                    // Jumps straight to the confirmation page instead of going through Navigate,
                    // then puts the focus on the code box.
                    page = 4; ShowPage(); confirmCode.Focus();
                }
                finally { Busy(false, ""); }
            }
            else
            {
                if (string.IsNullOrWhiteSpace(loginIdentity.Text) || string.IsNullOrWhiteSpace(loginPassword.Text)) { accountStatus.Text = "Bitte E-Mail-Adresse und Passwort eingeben."; return; }
                Busy(true, "Anmeldung und vorhandene Cells werden geprüft …");
                try
                {
                    InstallerUiResponse login = await Task.Run(() => AccountRecoveryClient.LoginByIdentity("https://api.habitat-network.example", loginIdentity.Text.Trim(), loginPassword.Text)).ConfigureAwait(true);
                    if (!ApplyLogin(login)) { accountStatus.Text = Error(login, "Anmeldung fehlgeschlagen."); return; }
                    // LoadAccountCells shows its own error text and returns false, so the wizard
                    // stays on the login page.
                    if (!await LoadAccountCells().ConfigureAwait(true)) return;
                    page = 5; ShowPage();
                }
                finally { Busy(false, ""); }
            }
        }

        /// <summary>
        /// The trimmed code must be exactly eight digits, so "1234567" and "1234 5678" are both
        /// rejected. It then confirms the account, logs in automatically with the email and
        /// password saved by SaveFields, loads the cells and moves to page 5.
        /// </summary>
        private async Task ProcessConfirmation()
        {
            if (!Regex.IsMatch(confirmCode.Text.Trim(), "^[0-9]{8}$")) { status.Text = "Bitte den vollständigen 8-stelligen Code eingeben."; return; }
            Busy(true, "Code wird geprüft und das Konto angemeldet …");
            try
            {
                InstallerUiResponse response = await Task.Run(() => ServerRegistrationClient.CheckConfirmation("https://api.habitat-network.example", selection.AccountEmail, confirmCode.Text.Trim())).ConfigureAwait(true);
                if (!response.Ok) { status.Text = Error(response, "Bestätigung fehlgeschlagen."); return; }
                InstallerUiResponse login = await Task.Run(() => ServerRegistrationClient.Login("https://api.habitat-network.example", selection.AccountEmail, selection.AccountPassword)).ConfigureAwait(true);
                if (!ApplyLogin(login)) { status.Text = Error(login, "Automatische Anmeldung fehlgeschlagen."); return; }
                if (!await LoadAccountCells().ConfigureAwait(true)) return;
                page = 5; ShowPage();
            }
            finally { Busy(false, ""); }
        }

        /// <summary>
        /// The button is disabled for the duration of the request so a second click cannot send
        /// another code. It reuses the email and password saved in the selection.
        /// </summary>
        private async Task Resend(Button button)
        {
            button.Enabled = false;
            try { InstallerUiResponse response = await Task.Run(() => ServerRegistrationClient.ResendConfirmation("https://api.habitat-network.example", selection.AccountEmail, selection.AccountPassword)).ConfigureAwait(true); status.Text = response.Ok ? "Ein neuer Code wurde gesendet." : Error(response, "Code konnte nicht gesendet werden."); }
            finally { button.Enabled = true; }
        }
        /// <summary>
        /// The success text does not say whether the account exists; it reads the same either way.
        /// </summary>
        private async Task RequestReset(Button button)
        {
            if (string.IsNullOrWhiteSpace(resetIdentity.Text)) { accountStatus.Text = "Bitte E-Mail oder Benutzername eingeben."; return; }
            button.Enabled = false;
            try { InstallerUiResponse response = await Task.Run(() => AccountRecoveryClient.RequestPasswordReset("https://api.habitat-network.example", resetIdentity.Text.Trim())).ConfigureAwait(true); accountStatus.Text = response.Ok ? "Falls das Konto existiert, wurde ein 8-stelliger Code gesendet." : Error(response, "Reset-Code konnte nicht angefordert werden."); }
            finally { button.Enabled = true; }
        }
        /// <summary>
        /// Checks run in order: an eight-digit code, at least 12 characters, then matching
        /// passwords. On success it pre-fills the login identity, clears the login password and
        /// switches back to the login form.
        /// </summary>
        private async Task ApplyReset(Button button)
        {
            if (!Regex.IsMatch(resetCode.Text.Trim(), "^[0-9]{8}$")) { accountStatus.Text = "Bitte den 8-stelligen Reset-Code eingeben."; return; }
            if (resetPassword.Text.Length < 12) { accountStatus.Text = "Das neue Passwort muss mindestens 12 Zeichen haben."; return; }
            if (resetPassword.Text != resetPassword2.Text) { accountStatus.Text = "Passwörter stimmen nicht überein."; return; }
            button.Enabled = false;
            try
            {
                InstallerUiResponse response = await Task.Run(() => AccountRecoveryClient.CompletePasswordReset("https://api.habitat-network.example", resetIdentity.Text.Trim(), resetCode.Text.Trim(), resetPassword.Text)).ConfigureAwait(true);
                if (!response.Ok) { accountStatus.Text = Error(response, "Passwort konnte nicht geändert werden."); return; }
                loginIdentity.Text = resetIdentity.Text.Trim(); loginPassword.Text = ""; existingMode.Checked = true; ShowAccount(existingPanel, "Passwort geändert. Bitte jetzt anmelden.");
            }
            finally { button.Enabled = true; }
        }

        private bool ValidateNew()
        {
            if (string.IsNullOrWhiteSpace(email.Text) || string.IsNullOrWhiteSpace(cellName.Text) || string.IsNullOrWhiteSpace(password.Text) || string.IsNullOrWhiteSpace(password2.Text))
            { accountStatus.Text = "Bitte alle vier Felder ausfüllen."; return false; }
            if (!Regex.IsMatch(email.Text.Trim(), @"^[^@\s]+@[^@\s]+\.[^@\s]+$")) { accountStatus.Text = "Bitte gib eine gültige E-Mail-Adresse ein."; return false; }
            if (cellName.Text.Trim().Length < 3 || cellName.Text.Trim().Length > 60) { accountStatus.Text = "Der Cell-Name muss 3–60 Zeichen lang sein."; return false; }
            if (password.Text.Length < 12) { accountStatus.Text = "Das Passwort muss mindestens 12 Zeichen haben."; return false; }
            if (password.Text != password2.Text) { accountStatus.Text = "Die Passwörter stimmen nicht überein."; return false; }
            // The GUID "N" format is 32 hex digits without hyphens. Taking the first 16 gives
            // "cell-" followed by 16 hex characters. The handle is created only once and kept for
            // later attempts.
            if (string.IsNullOrWhiteSpace(generatedAccountHandle)) generatedAccountHandle = "cell-" + Guid.NewGuid().ToString("N").Substring(0, 16);
            return true;
        }
        /// <summary>
        /// The password is kept in the selection because ProcessConfirmation and Resend need it for
        /// the automatic login and for resending the code.
        /// </summary>
        private void SaveFields()
        {
            selection.AccountEmail = email.Text.Trim();
            selection.AccountUsername = generatedAccountHandle;
            selection.AccountCountry = CurrentCountryCode();
            selection.AccountPassword = password.Text;
            selection.CellRequestedName = cellName.Text.Trim();
            selection.AdultConfirmed = true;
        }
        /// <summary>
        /// Succeeds only when the response is Ok and its data contains a "token". An email or
        /// username returned by the server replaces the value that was typed in. A blank token
        /// still counts as a failed login.
        /// </summary>
        private bool ApplyLogin(InstallerUiResponse r)
        {
            if (r == null || !r.Ok || r.Data == null || !r.Data.ContainsKey("token")) return false;
            sessionToken = Convert.ToString(r.Data["token"]);
            selection.AccountSessionToken = sessionToken;
            if (r.Data.ContainsKey("email")) selection.AccountEmail = Convert.ToString(r.Data["email"]);
            if (r.Data.ContainsKey("username")) selection.AccountUsername = Convert.ToString(r.Data["username"]);
            return !string.IsNullOrWhiteSpace(sessionToken);
        }

        /// <summary>
        /// Rebuilds the cell list from the server. Entries that are not dictionaries are skipped,
        /// and decommissioned cells are never offered. A failed listing is shown and returns
        /// false, so the wizard stays on its page instead of claiming the account has no cell.
        /// </summary>
        private async Task<bool> LoadAccountCells()
        {
            // The list is cleared only after a successful listing, so a failed reload keeps the
            // previous entries. On the login page the error is also shown in the account status
            // line.
            InstallerUiResponse cells = await Task.Run(() => AccountRecoveryClient.ListCells("https://api.habitat-network.example", selection.AccountSessionToken)).ConfigureAwait(true);
            if (cells == null || !cells.Ok) { status.Text = Error(cells, "Die Cells dieses Kontos konnten nicht geladen werden."); if (page == 3) accountStatus.Text = status.Text; return false; }
            knownCells.Items.Clear();
            if (cells.Data != null && cells.Data.ContainsKey("cells"))
            {
                IEnumerable rawList = cells.Data["cells"] as IEnumerable;
                if (rawList != null)
                {
                    foreach (object raw in rawList)
                    {
                        var values = raw as Dictionary<string, object>;
                        if (values == null) continue;
                        // Missing fields fall back to defaults, so the entry is still listed. The
                        // id becomes "", the name tries requested_name, then anzeigename, then
                        // "Cell", and the status becomes "unknown".
                        var entry = new ServerCellChoice {
                            CellId = PublicJson.GetString(values, "cell_id") ?? "",
                            Name = PublicJson.GetString(values, "requested_name") ?? PublicJson.GetString(values, "anzeigename") ?? "Cell",
                            Status = PublicJson.GetString(values, "installation_status") ?? "unknown",
                            CanResume = PublicJson.GetBool(values, "canResume")
                        };
                        if (!entry.IsDecommissioned) knownCells.Items.Add(entry);
                    }
                }
            }
            // The stored count leaves out skipped entries and decommissioned cells.
            selection.AccountExistingCellCount = knownCells.Items.Count;
            // When cells exist, the first one is preselected and the known-cell option is checked,
            // which enables the list through its CheckedChanged handler. The status reads
            // "Gefunden: 1 Cell" for one entry and "Gefunden: 2 Cells" for two.
            if (knownCells.Items.Count > 0)
            {
                knownCells.SelectedIndex = 0;
                chooseKnownCell.Checked = true;
                cellChoiceStatus.Text = "Gefunden: " + knownCells.Items.Count + " Cell" + (knownCells.Items.Count == 1 ? "" : "s") + ". Unvollständige Anfänge können mit derselben Identität fortgesetzt werden.";
            }
            else
            {
                chooseNewCell.Checked = true;
                cellChoiceStatus.Text = "Dieses Konto besitzt noch keine Cell. Du kannst jetzt ihren ersten Namen wählen.";
            }
            // For a freshly created account, SaveFields has already stored the cell name, so the
            // new-cell box arrives pre-filled.
            if (!string.IsNullOrWhiteSpace(selection.CellRequestedName)) newCellName.Text = selection.CellRequestedName;
            return true;
        }

        /// <summary>
        /// Item type for the cell list. ToString supplies the text the ComboBox shows. CanResume is
        /// checked before a completed status, and any other status reads "Zustand wird geprüft".
        /// </summary>
        private sealed class ServerCellChoice
        {
            public string CellId = "";
            public string Name = "";
            public string Status = "";
            public bool CanResume;
            public bool IsDecommissioned { get { return string.Equals(Status, "decommissioned", StringComparison.OrdinalIgnoreCase); } }
            public override string ToString()
            {
                if (CanResume) return Name + " — Einrichtung fortsetzen";
                if (string.Equals(Status, "completed", StringComparison.OrdinalIgnoreCase)) return Name + " — vollständig eingerichtet";
                return Name + " — Zustand wird geprüft";
            }
        }

        /// <summary>
        /// Disables all three buttons while busy. Afterwards Back is re-enabled only past the first
        /// page. An empty message leaves the status unchanged, so the finally blocks that pass ""
        /// do not erase an error text just written.
        /// </summary>
        private void Busy(bool on, string message)
        {
            busy = on; UseWaitCursor = on; back.Enabled = !on && page > 0; next.Enabled = !on; cancel.Enabled = !on;
            if (!string.IsNullOrWhiteSpace(message)) { status.Text = message; if (page == 3) accountStatus.Text = message; }
        }

        /// <summary>
        /// Shows exactly one of the three account forms, brings it to the front and replaces the
        /// account status line with the given hint.
        /// </summary>
        private void ShowAccount(Control visible, string message)
        {
            newPanel.Visible = visible == newPanel; existingPanel.Visible = visible == existingPanel; resetPanel.Visible = visible == resetPanel;
            visible.BringToFront(); if (accountStatus != null) accountStatus.Text = message;
        }

        /// <summary>
        /// Copies the trimmed path from the box into selection.RootPath, so the typed path becomes
        /// the install root immediately. The null checks let it run even before this page's
        /// controls exist.
        /// </summary>
        private void RefreshExistingInstallState()
        {
            selection.RootPath = existingPath == null ? selection.RootPath : existingPath.Text.Trim();
            ExistingInstallationInfo info = InstallEngine.InspectExistingInstallation(selection);
            // Zeigt ausschließlich, was wirklich erkannt wurde – nicht, was dort vielleicht noch zu erwarten wäre.
            if (existingStatus != null) existingStatus.Text = !info.HasAnyInstallation
                ? ((!string.IsNullOrWhiteSpace(selection.SelectedServerCellId) && !string.Equals(selection.SelectedServerCellStatus, "completed", StringComparison.OrdinalIgnoreCase))
                    ? selection.CellRequestedName + " kann an diesem Ort fertig eingerichtet werden." : "Der gewählte Ordner ist frei. PriroDex kann dort eingerichtet werden.")
                : info.Message + Environment.NewLine + "Version: " + (string.IsNullOrWhiteSpace(info.InstalledVersion) ? "unbekannt" : info.InstalledVersion) + " | Installation: " + (string.IsNullOrWhiteSpace(info.InstallationId) ? "unbekannt" : info.InstallationId) + Environment.NewLine + "Genesis: " + (info.HasGenesis ? "gültig" : "fehlt/ungültig") + " | Habitat: " + (info.HasHabitat ? "vorhanden" : "fehlt") + " | Zugang: " + (info.HasInstallationToken ? "vorhanden" : "fehlt");
            if (actionUpdate == null) return;

            // Sichtbare Aktionen sind streng an die erkannte Installation gebunden.
            actionRepair.Text = "Installation reparieren";
            actionNew.Visible = true;
            actionUpdate.Visible = info.HasValidCell;
            actionRepair.Visible = info.HasValidCell || info.IsIncomplete;
            actionReset.Visible = info.HasAnyInstallation;
            actionUpdate.Enabled = info.HasValidCell;
            actionRepair.Enabled = info.HasValidCell || info.IsIncomplete;
            actionReset.Enabled = info.HasAnyInstallation;
            actionNew.Enabled = true;
            if (info.HasValidCell)
            {
                actionNew.Text = "Zusätzliche neue Cell in einem anderen Ordner installieren";
                // With a valid cell present, the action simply follows whichever radio button is
                // checked.
                selection.InstallAction = actionReset.Checked ? "reset-all" : (actionRepair.Checked ? "repair" : (actionUpdate.Checked ? "update" : "new"));
                actionUpdate.Text = "PriroDex aktualisieren";
            }
            else if (info.IsIncomplete)
            {
                actionNew.Text = "Neue Cell in einem anderen Ordner installieren";
                actionRepair.Text = "Reste sichern und Installation automatisch neu einrichten";
                // For incomplete remains the repair option is preselected, unless the full reset is
                // chosen, and means "reset-incomplete", which backs up remains and reinstalls rather
                // than repairing in place.
                if (!actionReset.Checked) actionRepair.Checked = true;
                selection.InstallAction = actionReset.Checked ? "reset-all" : (actionRepair.Checked ? "reset-incomplete" : "new");
            }
            else
            {
                // When nothing is detected, the action is forced to new. The text names the chosen
                // unfinished server cell when there is one, so finishing it here reads as "fertig
                // einrichten".
                actionNew.Text = !string.IsNullOrWhiteSpace(selection.SelectedServerCellId) && !string.Equals(selection.SelectedServerCellStatus, "completed", StringComparison.OrdinalIgnoreCase)
                    ? selection.CellRequestedName + " auf diesem Computer fertig einrichten" : "Neue Cell auf diesem Computer einrichten";
                actionNew.Checked = true;
                selection.InstallAction = "new";
            }
        }

        /// <summary>
        /// Takes the first root the engine reports and loads it into the path box. A message box
        /// follows only when more than one root was found, or, when none was found and showResult
        /// is set, to say so.
        /// </summary>
        private void DiscoverExistingInstallations(bool showResult)
        {
            IList<string> found = InstallEngine.DiscoverInstallationRoots(existingPath == null ? selection.RootPath : existingPath.Text.Trim());
            if (found.Count > 0)
            {
                existingPath.Text = found[0];
                RefreshExistingInstallState();
                if (showResult && found.Count > 1) ShowInformation("Gefundene Installationen", "Es wurden " + found.Count + " mögliche Installationen gefunden. Angezeigt wird " + found[0] + ". Weitere Orte kannst du über „Ordner wählen“ prüfen.");
            }
            else if (showResult)
                ShowInformation("Keine Installation gefunden", "In gespeicherten Installationsorten und auf der obersten Ebene lokaler Laufwerke wurde keine PriroDex erkannt. Falls sie tiefer oder unter einem frei gewählten Namen liegt, wähle ihren Ordner bitte über „Ordner wählen“ aus.");
        }

        /// <summary>
        /// For "new", the summary returns fixed text without inspecting the folder. For the other
        /// actions it re-inspects the folder to show the cell id and version found there. Any
        /// action other than repair, reset-all or reset-incomplete is shown as an update.
        /// </summary>
        private string SummaryText()
        {
            if (string.Equals(selection.InstallAction, "new", StringComparison.OrdinalIgnoreCase))
                return "Aktion: Neue Cell einrichten\r\nKonto: " + selection.AccountEmail + "\r\nCell-Name: " + selection.CellRequestedName +
                       "\r\nBetriebsart: Projekt-Verbund\r\nInstallationspfad: " + selection.RootPath +
                       "\r\nWahrnehmungen: sichere System- und Umgebungssignale aktiv; Inhalts-, Eingabe-, Kamera-, Mikrofon- und Dateisensoren aus";
            ExistingInstallationInfo info = InstallEngine.InspectExistingInstallation(selection);
            string action = string.Equals(selection.InstallAction, "repair", StringComparison.OrdinalIgnoreCase) ? "Installation reparieren"
                : string.Equals(selection.InstallAction, "reset-all", StringComparison.OrdinalIgnoreCase) ? "Bisherige Installation vollständig löschen und neue Cell installieren"
                : string.Equals(selection.InstallAction, "reset-incomplete", StringComparison.OrdinalIgnoreCase) ? "Reste sichern und sauber neu installieren" : "PriroDex aktualisieren";
            string data = string.Equals(selection.InstallAction, "reset-all", StringComparison.OrdinalIgnoreCase)
                ? "Nach deiner letzten ausdrücklichen Bestätigung werden alle bisherigen Inhalte dieses Installationsordners gelöscht."
                : "Daten, Runtime-Identität und Lebensdaten bleiben erhalten.";
            return "Aktion: " + action + "\r\nCell-ID: " + info.CellId + "\r\nInstallierte Version: " + (string.IsNullOrWhiteSpace(info.InstalledVersion) ? "unbekannt" : info.InstalledVersion) + "\r\nInstallationspfad: " + selection.RootPath + "\r\n" + data;
        }

        /// <summary>
        /// Uses the region of the current culture and accepts it only as two uppercase letters, so
        /// "de-DE" gives "DE". An invalid result, or an exception while building the region, falls
        /// back to "DE".
        /// </summary>
        private static string CurrentCountryCode()
        {
            try { string code = new RegionInfo(CultureInfo.CurrentCulture.Name).TwoLetterISORegionName; return Regex.IsMatch(code ?? "", "^[A-Z]{2}$") ? code : "DE"; }
            catch { return "DE"; }
        }

        /// <summary>
        /// Prefers the server's error message. A null response, a missing error or a blank message
        /// yields the fallback.
        /// </summary>
        private static string Error(InstallerUiResponse r, string fallback) { return r != null && r.Error != null && !string.IsNullOrWhiteSpace(r.Error.Message) ? r.Error.Message : fallback; }

        /// <summary>
        /// installing is set before the progress page is shown, so ShowPage disables Back and Next
        /// and shows the bar. The engine runs on the thread pool. Each progress message and the
        /// final continuation are posted back with BeginInvoke, so every control update happens on
        /// the UI thread.
        /// </summary>
        private void RunInstall()
        {
            installing = true;
            // Die Fortschrittsseite benennt die laufende Aktion dynamisch. Sie ersetzt keinen
            // bereits freigegebenen Abschluss - Start kommt erst nach einer erfolgreichen Kette.
            page = pages.Count - 2; ShowPage();
            progress.Visible = true; progress.Value = 0; back.Enabled = next.Enabled = false;
            Task.Run(() => InstallEngine.Install(selection, message => BeginInvoke(new Action(() => UpdateProgress(message))))) 
                .ContinueWith(t => BeginInvoke(new Action(() => {
                    installing = false;
                    // GetBaseException unwraps the task's AggregateException, so
                    // HandleInstallFailure can test for OperationCanceledException.
                    if (t.IsFaulted) HandleInstallFailure(t.Exception.GetBaseException());
                    else { result = t.Result; page = pages.Count - 1;
                        object[] f = (object[])pages[page].Tag; ((Label)f[0]).Text = "Installation abgeschlossen.\r\n\r\nAktion: " + result.Action + "\r\nCell-ID: " + result.CellId + "\r\nInstallationspfad: " + result.InstallationPath;
                        // The start and help buttons are enabled only when ResolveStartTarget
                        // finds an executable. If it finds none it returns an empty string, for
                        // which File.Exists is false.
                        bool programReady = File.Exists(ResolveStartTarget(result.InstallationPath));
                        ((Button)f[1]).Enabled = programReady;
                        ((Button)f[2]).Enabled = programReady;
                        ShowPage(); }
                })));
        }

        /// <summary>
        /// A cancellation returns to the installation-mode page without offering a retry. Any other
        /// error offers Retry, which calls RunInstall again with the same selection; declining
        /// returns to page 6 with the path box reset to selection.RootPath.
        /// </summary>
        private void HandleInstallFailure(Exception error)
        {
            // Kein Erfolgstext und kein Start bei Abbruch oder Rückabwicklung.
            progress.Visible = false;
            status.Text = "Die Installation wurde sicher zurückgerollt.";
            if (error is OperationCanceledException)
            {
                MessageBox.Show(this,
                    "Die Installation wurde abgebrochen. Laufende PriroDex-Prozesse wurden beendet, vorbereitete Dateien entfernt und die Diagnose liegt auf deinem Desktop.",
                    "PriroDex wurde aufgeräumt", MessageBoxButtons.OK, MessageBoxIcon.Information);
                // Cancel disabled itself when cancellation was requested, so it is re-enabled here
                // before the page is shown.
                page = 6; cancel.Enabled = true; RefreshExistingInstallState(); ShowPage();
                return;
            }
            DialogResult retry = MessageBox.Show(this, error.Message + Environment.NewLine + Environment.NewLine +
                "Es wurden keine vorhandenen Cell-Daten überschrieben. Ein bereinigtes Diagnosepaket liegt auf deinem Desktop. Möchtest du die Installation jetzt erneut versuchen?",
                "PriroDex konnte noch nicht fertig eingerichtet werden", MessageBoxButtons.RetryCancel, MessageBoxIcon.Warning);
            if (retry == DialogResult.Retry)
            {
                // Die Auswahl der Cell bleibt unverändert.
                RunInstall();
            }
            else
            {
                page = 6;
                if (existingPath != null) existingPath.Text = selection.RootPath;
                RefreshExistingInstallState();
                ShowPage();
                // This is set after ShowPage because ShowPage replaces the status with the step
                // counter whenever no install is running.
                status.Text = "Installation sicher zurückgerollt. Du kannst die Auswahl ändern oder erneut starten.";
            }
        }
        /// <summary>
        /// The status line gets only the message, while the progress-page label gets the message
        /// plus the current text. The bar only moves forward: it takes the larger of its current
        /// value and the phase value, and an unmatched message returns 0, which leaves it
        /// unchanged.
        /// </summary>
        private void UpdateProgress(string m)
        {
            if ((DateTime.UtcNow - lastProjectTextAt).TotalSeconds >= 14)
            {
                currentProjectText = projectTexts[(projectTextIndex++) % projectTexts.Length];
                lastProjectTextAt = DateTime.UtcNow;
            }
            string combined = m + "\r\n\r\n" + currentProjectText;
            status.Text = m;
            Label label = pages[pages.Count - 2].Tag as Label;
            if (label != null) label.Text = combined;
            progress.Value = Math.Min(100, Math.Max(progress.Value, PhaseProgressValue(m)));
        }
        /// <summary>
        /// Twelve phases. The first phase found in the message, matched case-insensitively as a
        /// substring, gives round((i+1)/12*100) for its 0-based index i. The first phase gives 8,
        /// the ninth 75 and the last 100.
        /// </summary>
        private static int PhaseProgressValue(string m)
        {
            string[] phases = { "Installationspaket wird geprueft", "Programmdateien werden vorbereitet", "Vorhandene Installation wird untersucht", "Konto und Cell-Zuordnung werden geprueft", "Cell-Identitaet wird vorbereitet", "Serverregistrierung wird abgeschlossen", "Genesis wird erzeugt oder geprueft", "Habitat wird initialisiert oder geprueft", "Runtime wird gestartet", "Lebenszeichen wird geprueft", "Oberflaeche und Tray werden eingerichtet", "Installation wird abgeschlossen" };
            for (int i = 0; i < phases.Length; i++) if (m.IndexOf(phases[i], StringComparison.OrdinalIgnoreCase) >= 0) return (int)Math.Round((i + 1) / (double)phases.Length * 100);
            // A download message such as "Download: ... (50%)" is parsed with invariant culture
            // and mapped to 5 + p * 0.30, clamped to 5 to 35. So 0% gives 5, 50% gives 20 and 100%
            // gives 35.
            Match dl = Regex.Match(m, @"Download: .*?\((\d+(?:\.\d+)?)%\)"); double p;
            if (dl.Success && double.TryParse(dl.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out p)) return Math.Min(35, Math.Max(5, (int)Math.Round(5 + p * 0.30)));
            return 0;
        }
        /// <summary>
        /// Swaps the visible page and takes the title from the AccessibleName that Page set. Back
        /// is disabled on the first and last pages. Cancel stays enabled during an install so it
        /// can request cancellation. While installing, the status keeps the install message;
        /// otherwise it shows, for example, "Schritt 4 von 10".
        /// </summary>
        private void ShowPage()
        {
            host.Controls.Clear(); Control p = pages[page]; title.Text = p.AccessibleName; host.Controls.Add(p);
            back.Enabled = !busy && !installing && page > 0 && page < pages.Count - 1;
            next.Enabled = !busy && !installing;
            cancel.Enabled = !busy;
            next.Text = page == pages.Count - 3 ? "Installieren" : (page == pages.Count - 1 ? "Schließen" : "Weiter");
            next.BackColor = next.Enabled ? brand : Color.FromArgb(205, 213, 220);
            status.Text = installing ? status.Text : "Schritt " + (page + 1) + " von " + pages.Count;
            progress.Visible = installing;
            // Marks each step in the rail: a filled dot for the current page, a check for earlier
            // pages and an open circle for later ones.
            for (int index = 0; index < stepLabels.Count; index++)
            {
                bool active = index == page;
                bool done = index < page;
                stepLabels[index].Text = (active ? "●  " : done ? "✓  " : "○  ") + InstallerFlowContract.Title(InstallerFlowContract.NewInstallationSteps[index]);
                stepLabels[index].ForeColor = active ? Color.White : done ? Color.FromArgb(103, 218, 202) : Color.FromArgb(151, 171, 188);
                stepLabels[index].Font = new Font("Segoe UI", 9.5f, active ? FontStyle.Bold : FontStyle.Regular);
            }
        }

        private void Warn(string m) { MessageBox.Show(this, m, "PriroDex", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        private void ShowInformation(string heading, string body) { MessageBox.Show(this, body, heading, MessageBoxButtons.OK, MessageBoxIcon.Information); }
        /// <summary>
        /// Prefers the apphost executable, then the gui executable under the program path, and
        /// returns an empty string when neither exists.
        /// </summary>
        internal static string ResolveStartTarget(string programPath)
        {
            string appHost = Path.Combine(programPath, "apphost", "PriroDex.AppHost.exe");
            if (File.Exists(appHost)) return appHost;
            string legacyGui = Path.Combine(programPath, "gui", "PriroDex.Gui.exe");
            return File.Exists(legacyGui) ? legacyGui : string.Empty;
        }
        /// <summary>
        /// Warns instead of starting when the file is missing. Otherwise it starts the file through
        /// the shell with the executable's own folder as the working directory.
        /// </summary>
        private void StartIfExists(string path) { if (!File.Exists(path)) { Warn("Datei nicht gefunden: " + path); return; } Process.Start(new ProcessStartInfo(path) { WorkingDirectory = Path.GetDirectoryName(path) ?? result.InstallationPath, UseShellExecute = true }); }

        /// <summary>
        /// A Panel given as content is used as it is, and any other control is wrapped first.
        /// AccessibleName carries the page title that ShowPage puts into the heading.
        /// </summary>
        private static Panel Page(string name, Control content) { Panel p = content as Panel ?? Wrap(content); p.AccessibleName = name; p.Dock = DockStyle.Fill; return p; }
        /// <summary>
        /// Makes the page scrollable and re-centres the content horizontally on every resize, never
        /// closer than 8 pixels to the left edge. For example, a client width of 1000 with content
        /// 820 wide gives a left offset of 90.
        /// </summary>
        private static Panel Wrap(Control content) { Panel p = new Panel { Dock = DockStyle.Fill, AutoScroll = true }; content.Top = 8; p.Controls.Add(content); p.Resize += delegate { content.Left = Math.Max(8, (p.ClientSize.Width - content.Width) / 2); }; return p; }
        /// <summary>
        /// The width is capped at 820, so Stack(980, ...) lays out the same as Stack(820, ...).
        /// AutoSize lets the panel grow to the height of its contents.
        /// </summary>
        private static FlowLayoutPanel Stack(int width, params Control[] controls) { var p = new FlowLayoutPanel { Width = Math.Min(width, 820), AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false }; p.Controls.AddRange(controls); return p; }
        private static FlowLayoutPanel Row(params Control[] controls) { var p = new FlowLayoutPanel { Width = 800, Height = 44, FlowDirection = FlowDirection.LeftToRight, WrapContents = false }; p.Controls.AddRange(controls); return p; }
        private static Label Paragraph(string text, int height) { return new Label { Text = text, Width = 820, Height = height }; }
        private static Label Big(string text) { Label l = Paragraph(text, 58); l.Font = new Font("Segoe UI", 15, FontStyle.Bold); return l; }
        private static Label Heading(string text) { return new Label { Text = text, Width = 800, Height = 38, Font = new Font("Segoe UI", 12, FontStyle.Bold), Padding = new Padding(0, 8, 0, 0) }; }
        private static GroupBox Box(string title, string text) { GroupBox g = new GroupBox { Text = title, Width = 820, Height = 88, Padding = new Padding(14) }; g.Controls.Add(new Label { Text = text, Dock = DockStyle.Fill, Padding = new Padding(4, 8, 4, 0) }); return g; }
        private static TextBox Input(int width) { return new TextBox { Width = width, MaxLength = 320 }; }
        private static TextBox Password(int width) { return new TextBox { Width = width, MaxLength = 128, UseSystemPasswordChar = true }; }
        private static CheckBox Check(string text, int width = 980) { return new CheckBox { Text = text, Width = width, Height = 36 }; }
        /// <summary>
        /// Preselects the first item, so at least one value must be passed.
        /// </summary>
        private static ComboBox Choice(params object[] values) { ComboBox c = new ComboBox { Width = 300, DropDownStyle = ComboBoxStyle.DropDownList }; c.Items.AddRange(values); c.SelectedIndex = 0; return c; }
        private static Button Action(string text, int width) { return new Button { Text = text, Width = width, Height = 36 }; }
        private static Label Field(string text) { return new Label { Text = text, Width = 150, Height = 32, TextAlign = ContentAlignment.MiddleLeft }; }
        /// <summary>
        /// A four-column grid for label and control pairs with column widths of 155 and 305 pixels
        /// and 52-pixel rows. Three rows give a height of 3 * 52 + 8 = 164.
        /// </summary>
        private static TableLayoutPanel Form(int rows) { TableLayoutPanel t = new TableLayoutPanel { Width = 920, Height = rows * 52 + 8, ColumnCount = 4, RowCount = rows }; t.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 155)); t.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 305)); t.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 155)); t.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 305)); for (int i = 0; i < rows; i++) t.RowStyles.Add(new RowStyle(SizeType.Absolute, 52)); return t; }
        /// <summary>
        /// Places two label and control pairs side by side in one row and gives both controls the
        /// same top margin so they line up with their labels.
        /// </summary>
        private static void Add(TableLayoutPanel t, int row, string l1, Control c1, string l2, Control c2) { t.Controls.Add(Field(l1), 0, row); t.Controls.Add(c1, 1, row); t.Controls.Add(Field(l2), 2, row); t.Controls.Add(c2, 3, row); c1.Margin = c2.Margin = new Padding(4, 10, 4, 4); }
        /// <summary>
        /// Adds its own 56-pixel row style on each call, so the table's height depends on how many
        /// rows are added.
        /// </summary>
        private static void AddSingle(TableLayoutPanel t, int row, string label, Control control)
        {
            t.RowStyles.Add(new RowStyle(SizeType.Absolute, 56));
            t.Controls.Add(Field(label), 0, row);
            t.Controls.Add(control, 1, row);
            control.Margin = new Padding(4, 10, 4, 4);
        }
    }
}
