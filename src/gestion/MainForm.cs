/*
 * Provides a desktop window that drives a PowerShell menu script in a worker folder. It reads the
 * script's JSON state, shows it as status lines and grouped action cards, and runs one numbered
 * entry at a time. RefreshState runs the script with -EtatJson on a pool thread and returns to the
 * UI thread with BeginInvoke to fill `state`. It then calls RenderState, RenderActions and
 * LaunchPending. Launch starts the script with redirected streams, and Pump threads stream its
 * output into the console and a rotating log file. When the process exits, Finished clears
 * `running` and refreshes the state. Build must run before any of these, since they all write to
 * the controls it creates.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;

/// <summary>
/// Every member runs on the UI thread except the bodies queued to the thread pool or started as
/// threads. Those bodies reach the controls only through BeginInvoke.
/// </summary>
internal class MainForm : Form
{
    /// <summary>
    /// Worker folder. It is the script's -Racine argument, the working directory of every
    /// PowerShell child, and the base for the log, README and rescue batch paths.
    /// </summary>
    private readonly string root;
    private readonly string menuScript;
    private readonly string logFile;

    /// <summary>
    /// Last parsed -EtatJson result whose "ok" flag was true. It is null until the first good read,
    /// and a failed read leaves the previous value in place.
    /// </summary>
    private Dictionary<string, object> state;
    /// <summary>
    /// Key of the selected nav group. "tout" shows every entry, and any other key shows only
    /// entries whose "groupe" matches it.
    /// </summary>
    private string group = "tout";
    /// <summary>
    /// The single child process started by Launch, or null when idle. Launch, Send, StopRunning and
    /// OnClosing all check it. Finished compares it by reference so it ignores a process that is no
    /// longer current.
    /// </summary>
    private Process running;
    private string runningName = "";
    private DateTime runningSince;
    /// <summary>
    /// Set while a state read is in flight, so F5, the refresh button and Finished cannot start a
    /// second read at the same time.
    /// </summary>
    private bool stateLoading;
    /// <summary>
    /// Filled from the same refresh as `state`, just before RenderState reads them. Known means the
    /// config held a server address, and online means its /health check answered.
    /// </summary>
    private bool dashboardKnown;
    private bool dashboardOnline;

    private readonly List<Pill> navButtons = new List<Pill>();
    private Label workerLine, agentLine, launchLine, dashboardLine, engineLine, alertLine;
    private Label runLabel, hintLabel;
    private FlowLayoutPanel actions;
    private RichTextBox console;
    private TextBox input;
    private Pill sendButton, yesButton, noButton, stopButton, refreshButton;
    private ProgressBar progress;
    private Timer clock;
    private PictureBox logo;
    /// <summary>
    /// Entry number to launch automatically, taken from the constructor. LaunchPending uses it once
    /// after the first successful state read. Zero or a negative value means nothing is launched.
    /// </summary>
    private int pendingLaunch;

    [DllImport("uxtheme.dll", CharSet = CharSet.Unicode)]
    private static extern int SetWindowTheme(IntPtr handle, string app, string id);

    /// <summary>
    /// Applies the dark Explorer theme to the control's scroll bars. Any failure, such as the theme
    /// library being missing, is ignored so startup still goes on.
    /// </summary>
    private static void DarkScroll(Control control)
    {
        try { SetWindowTheme(control.Handle, "DarkMode_Explorer", null); }
        catch { }
    }

    /// <summary>
    /// Builds the window, then schedules the first state read for when the form is shown. It also
    /// starts a one-second clock for the elapsed-time label.
    /// </summary>
    public MainForm(string rootFolder, string toolsFolder, int launch)
    {
        root = rootFolder;
        pendingLaunch = launch;
        // An empty toolsFolder falls back to the "outils" subfolder of the root. For example, root
        // C:\W and toolsFolder "" give C:\W\outils\menu_worker.ps1.
        menuScript = Path.Combine(toolsFolder != "" ? toolsFolder : Path.Combine(root, "outils"), "menu_worker.ps1");
        logFile = Path.Combine(Path.Combine(root, "logs"), "worker-manager.log");

        Text = "Summit Forge — Gestionnaire du Worker";
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        BackColor = Theme.Bg;
        ForeColor = Theme.Text;
        Font = Theme.Ui(9f, FontStyle.Regular);
        // DPI scaling against a 96 DPI design base, so the fixed pixel bounds used in Build grow
        // on high-DPI screens.
        AutoScaleMode = AutoScaleMode.Dpi;
        AutoScaleDimensions = new SizeF(96F, 96F);
        MinimumSize = new Size(940, 640);
        Size = new Size(1180, 800);
        StartPosition = FormStartPosition.CenterScreen;
        // KeyPreview lets the form see F5 even when the console or the input box has focus.
        KeyPreview = true;
        // Build must come before the event wiring and the timer. The F5, Shown and Tick handlers
        // all touch controls that Build creates.
        Build();
        KeyDown += delegate(object s, KeyEventArgs e) { if (e.KeyCode == Keys.F5) { RefreshState(); e.Handled = true; } };
        Shown += delegate { RefreshState(); };
        FormClosing += new FormClosingEventHandler(OnClosing);
        clock = new Timer();
        clock.Interval = 1000;
        clock.Tick += new EventHandler(OnTick);
        clock.Start();
    }

    private void Build()
    {
        // Menu latéral
        Panel side = new Panel();
        side.Dock = DockStyle.Left;
        side.Width = 214;
        side.BackColor = Theme.Bg2;
        side.Padding = new Padding(12, 14, 12, 12);

        logo = new PictureBox();
        logo.Size = new Size(132, 132);
        logo.Location = new Point(41, 12);
        logo.SizeMode = PictureBoxSizeMode.Zoom;
        logo.BackColor = Theme.Bg2;
        // The logo comes from an embedded resource. If the resource is missing, the stream is null
        // and the picture box stays empty.
        Stream img = Assembly.GetExecutingAssembly().GetManifestResourceStream("logo.png");
        if (img != null) logo.Image = Image.FromStream(img);
        side.Controls.Add(logo);

        Label brand = MakeLabel("SUMMIT FORGE", 11.5f, FontStyle.Bold, Theme.Text);
        brand.SetBounds(0, 150, 214, 22);
        brand.TextAlign = ContentAlignment.MiddleCenter;
        side.Controls.Add(brand);
        Label sub = MakeLabel("GESTIONNAIRE DU WORKER", 7.5f, FontStyle.Bold, Theme.Blue);
        sub.SetBounds(0, 172, 214, 16);
        sub.TextAlign = ContentAlignment.MiddleCenter;
        side.Controls.Add(sub);

        // Nav buttons are stacked from y=204, one every 40 px. Each Tag holds the group key, which
        // RenderNav and the filter in RenderActions compare against `group`.
        int y = 204;
        string[][] linksDef = new string[][] {
            new string[] { "tout", "Vue d'ensemble" },
            new string[] { "diagnostic", "Diagnostic" },
            new string[] { "connexion", "Connexion" },
            new string[] { "moteurs", "Moteurs et Worker" },
            new string[] { "entretien", "Entretien" },
            new string[] { "rouge", "Zone rouge" }
        };
        foreach (string[] def in linksDef)
        {
            Pill b = new Pill();
            b.Text = def[1];
            b.Tag = def[0];
            b.SetBounds(12, y, 190, 34);
            // A nav click only changes the filter and re-renders the buttons and cards. It never
            // reads the state again.
            b.Click += delegate(object s, EventArgs e) { group = (string)((Pill)s).Tag; RenderNav(); RenderActions(); };
            side.Controls.Add(b);
            navButtons.Add(b);
            y += 40;
        }

        Pill openFolder = SideLink("Ouvrir le dossier du Worker", delegate(object s, EventArgs e) { Open(root, ""); });
        Pill openDash = SideLink("Ouvrir le Dashboard", delegate(object s, EventArgs e) { OpenDashboard(); });
        Pill openReadme = SideLink("Mode d'emploi", delegate(object s, EventArgs e) { OpenReadme(); });
        Pill rescue = SideLink("Menu console (secours)", delegate(object s, EventArgs e) { OpenRescueMenu(); });
        Panel bottom = new Panel();
        bottom.Dock = DockStyle.Bottom;
        bottom.Height = 148;
        bottom.BackColor = Theme.Bg2;
        // The four bottom links sit 36 px apart at 0, 36, 72 and 108. The last one ends at 138,
        // inside the panel's 148 px height.
        int by = 0;
        foreach (Pill link in new Pill[] { openFolder, openDash, openReadme, rescue })
        {
            link.SetBounds(0, by, 190, 30);
            bottom.Controls.Add(link);
            by += 36;
        }
        side.Controls.Add(bottom);

        // Zone principale
        SplitContainer split = new SplitContainer();
        split.Dock = DockStyle.Fill;
        split.Orientation = Orientation.Horizontal;
        split.BackColor = Theme.Bg;
        split.SplitterWidth = 6;

        Card status = new Card();
        status.Dock = DockStyle.Top;
        status.Height = 156;
        status.Padding = new Padding(14, 10, 14, 8);
        Label statusTitle = MakeLabel("ÉTAT DU WORKER", 7.5f, FontStyle.Bold, Theme.Head);
        statusTitle.SetBounds(14, 9, 300, 16);
        statusTitle.BackColor = Theme.Panel;
        status.Controls.Add(statusTitle);
        refreshButton = new Pill();
        refreshButton.Text = "↻ Actualiser (F5)";
        refreshButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        // The button is placed from the card's width at build time. The right anchor then keeps it
        // at the same distance from the right edge when the card resizes.
        refreshButton.SetBounds(status.Width - 150, 6, 136, 26);
        refreshButton.Font = Theme.Ui(8f, FontStyle.Bold);
        refreshButton.Click += delegate(object s, EventArgs e) { RefreshState(); };
        status.Controls.Add(refreshButton);

        // Six status lines, 20 px apart from y=32 to y=132, fit inside the 156 px card.
        // RenderState rewrites all of them on each successful refresh.
        workerLine = StatusLine(status, 32);
        agentLine = StatusLine(status, 52);
        launchLine = StatusLine(status, 72);
        dashboardLine = StatusLine(status, 92);
        engineLine = StatusLine(status, 112);
        alertLine = StatusLine(status, 132);
        alertLine.ForeColor = Theme.Orange;

        actions = new FlowLayoutPanel();
        actions.Dock = DockStyle.Fill;
        actions.AutoScroll = true;
        actions.BackColor = Theme.Bg;
        actions.Padding = new Padding(0, 8, 0, 0);
        // Card widths depend on the panel width, so every resize re-runs LayoutActions.
        actions.Resize += delegate(object s, EventArgs e) { LayoutActions(); };

        Panel actionsHost = new Panel();
        actionsHost.Dock = DockStyle.Fill;
        actionsHost.BackColor = Theme.Bg;
        actionsHost.Padding = new Padding(12, 12, 12, 4);
        actionsHost.Controls.Add(actions);
        // Status is added after the actions panel. Docking handles later-added controls first, so
        // the top-docked card takes its height and the Fill panel gets only what remains.
        actionsHost.Controls.Add(status);

        split.Panel1.Controls.Add(actionsHost);

        Card logCard = new Card();
        logCard.Dock = DockStyle.Fill;
        logCard.Fill = Theme.Bg2;
        logCard.Padding = new Padding(10, 30, 10, 8);
        Label logTitle = MakeLabel("JOURNAL DES ACTIONS", 7.5f, FontStyle.Bold, Theme.Head);
        logTitle.SetBounds(14, 9, 170, 16);
        logTitle.BackColor = Theme.Bg2;
        logCard.Controls.Add(logTitle);
        runLabel = MakeLabel("Aucune action en cours.", 8f, FontStyle.Regular, Theme.Muted);
        runLabel.SetBounds(190, 8, 420, 18);
        runLabel.BackColor = Theme.Bg2;
        logCard.Controls.Add(runLabel);
        progress = new ProgressBar();
        progress.Style = ProgressBarStyle.Marquee;
        // Speed 0 keeps the marquee still while idle. SetRunning sets it to 30 and shows the bar
        // during a run.
        progress.MarqueeAnimationSpeed = 0;
        progress.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        progress.SetBounds(logCard.Width - 430, 10, 120, 12);
        progress.Visible = false;
        logCard.Controls.Add(progress);
        // The offsets are counted from the card's right edge: 300, 210 and 96. SmallButton gives
        // "Fichier journal" 108 px, since it has more than 8 characters, and the two shorter
        // labels 82 px.
        Pill copy = SmallButton("Copier", logCard, 300);
        copy.Click += delegate(object s, EventArgs e) { CopyLog(); };
        Pill openLog = SmallButton("Fichier journal", logCard, 210);
        // The log file is opened in Notepad only if it already exists. WriteLog creates it on the
        // first launch.
        openLog.Click += delegate(object s, EventArgs e) { if (File.Exists(logFile)) Open("notepad.exe", Quote(logFile)); else Append("Aucun fichier journal pour l'instant : " + logFile + "\n", Theme.Muted); };
        Pill clear = SmallButton("Effacer", logCard, 96);
        clear.Click += delegate(object s, EventArgs e) { console.Clear(); };

        console = new RichTextBox();
        console.Dock = DockStyle.Fill;
        console.ReadOnly = true;
        console.BorderStyle = BorderStyle.None;
        console.BackColor = Color.FromArgb(5, 9, 15);
        console.ForeColor = ColorTranslator.FromHtml("#cfe0f2");
        console.Font = new Font("Consolas", 9.5f);
        console.DetectUrls = false;
        // The selection stays visible after focus moves to the Copy button, so CopyLog can still
        // copy just the selected text.
        console.HideSelection = false;
        console.WordWrap = false;
        logCard.Controls.Add(console);

        Panel inputBar = new Panel();
        inputBar.Dock = DockStyle.Bottom;
        inputBar.Height = 36;
        inputBar.BackColor = Theme.Bg2;
        hintLabel = MakeLabel("Réponse à l'outil :", 8f, FontStyle.Regular, Theme.Muted);
        hintLabel.SetBounds(0, 9, 112, 18);
        hintLabel.BackColor = Theme.Bg2;
        inputBar.Controls.Add(hintLabel);
        input = new TextBox();
        input.BackColor = Theme.Panel2;
        input.ForeColor = Theme.Text;
        input.BorderStyle = BorderStyle.FixedSingle;
        input.Font = new Font("Consolas", 10f);
        input.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        input.SetBounds(116, 6, 300, 24);
        // Enter sends the typed line. SuppressKeyPress stops the key from being handled further by
        // the text box.
        input.KeyDown += delegate(object s, KeyEventArgs e) { if (e.KeyCode == Keys.Return) { Send(input.Text); e.SuppressKeyPress = true; } };
        inputBar.Controls.Add(input);
        sendButton = BarButton("Envoyer", inputBar, 0, Theme.Blue, ColorTranslator.FromHtml("#07111e"));
        sendButton.Click += delegate(object s, EventArgs e) { Send(input.Text); };
        yesButton = BarButton("Oui", inputBar, 1, Theme.Green, ColorTranslator.FromHtml("#07130e"));
        // The yes and no buttons send fixed one-letter replies through the same path as typed
        // text.
        yesButton.Click += delegate(object s, EventArgs e) { Send("O"); };
        noButton = BarButton("Non", inputBar, 2, Theme.Dark, Theme.Head);
        noButton.Click += delegate(object s, EventArgs e) { Send("N"); };
        stopButton = BarButton("Interrompre", inputBar, 3, Theme.Red, ColorTranslator.FromHtml("#19060a"));
        stopButton.Click += delegate(object s, EventArgs e) { StopRunning(); };
        // The four buttons are laid out from right to left with fixed slot widths. For a 700 px
        // bar: stop at 600, no at 544, yes at 488, send at 404. The input then gets max(80,
        // 404-122) = 282 px starting at x=116, which leaves a 6 px gap.
        inputBar.Resize += delegate(object s, EventArgs e)
        {
            int right = inputBar.Width;
            Pill[] row = new Pill[] { stopButton, noButton, yesButton, sendButton };
            int[] widths = new int[] { 100, 56, 56, 84 };
            for (int index = 0; index < row.Length; index++)
            {
                right -= widths[index];
                row[index].SetBounds(right, 4, widths[index] - 6, 28);
            }
            input.Width = Math.Max(80, right - 122);
        };
        // The input bar is added after the console, so its bottom dock is applied first and the
        // console fills the space above it.
        logCard.Controls.Add(inputBar);

        Panel consoleHost = new Panel();
        consoleHost.Dock = DockStyle.Fill;
        consoleHost.BackColor = Theme.Bg;
        consoleHost.Padding = new Padding(12, 2, 12, 12);
        consoleHost.Controls.Add(logCard);
        split.Panel2.Controls.Add(consoleHost);

        Controls.Add(split);
        // The side panel is added last, so it docks left first and the split container fills the
        // rest.
        Controls.Add(side);
        Load += delegate
        {
            // The splitter is set to 60% of the height once the form has its real size.
            // SplitContainer rejects distances or minimum sizes that do not fit its height, so any
            // such error is ignored.
            try { split.SplitterDistance = (int)(split.Height * 0.60); split.Panel1MinSize = 240; split.Panel2MinSize = 170; }
            catch { }
        };

        RenderNav();
        DarkScroll(actions);
        DarkScroll(console);
        // Starts idle, which disables the input bar until an action is launched.
        SetRunning(false);
        Append("Gestionnaire du Worker — dossier : " + root + "\n", Theme.Muted);
        Append("Fermer cette fenêtre n'arrête pas le Worker.\n\n", Theme.Muted);
    }

    private static Label MakeLabel(string text, float size, FontStyle style, Color color)
    {
        // UseMnemonic false makes an '&' in the state texts show as itself instead of an underline
        // marker.
        return new Label { Text = text, Font = Theme.Ui(size, style), ForeColor = color, AutoSize = false, BackColor = Theme.Bg2, UseMnemonic = false };
    }

    private Label StatusLine(Card host, int y)
    {
        Label line = MakeLabel("", 9f, FontStyle.Regular, Theme.Text);
        line.BackColor = Theme.Panel;
        line.AutoEllipsis = true;
        line.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        // The width comes from the card's current width minus 14 px of margin on each side. The
        // left and right anchors then stretch the line with the card.
        line.SetBounds(14, y, host.Width - 28, 19);
        host.Controls.Add(line);
        return line;
    }

    private Pill SideLink(string text, EventHandler handler)
    {
        Pill b = new Pill();
        b.Text = text;
        b.Font = Theme.Ui(8f, FontStyle.Bold);
        b.Style(Theme.Bg2, Theme.Muted, Theme.Line);
        b.Click += handler;
        return b;
    }

    private Pill SmallButton(string text, Card host, int fromRight)
    {
        Pill b = new Pill();
        b.Text = text;
        b.Font = Theme.Ui(8f, FontStyle.Bold);
        b.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        // Only the text length sets the width: more than 8 characters gives 108 px, otherwise 82
        // px.
        b.SetBounds(host.Width - fromRight, 5, text.Length > 8 ? 108 : 82, 22);
        host.Controls.Add(b);
        return b;
    }

    /// <summary>
    /// Bounds are set later by the input bar's Resize handler, which places the bar buttons by
    /// their slot widths.
    /// </summary>
    private Pill BarButton(string text, Panel host, int index, Color fill, Color ink)
    {
        Pill b = new Pill();
        b.Text = text;
        b.Style(fill, ink, fill);
        host.Controls.Add(b);
        return b;
    }

    /// <summary>
    /// The selected button is filled blue, or red for the "rouge" group. The others are dark, and
    /// the "rouge" button keeps red text even when not selected.
    /// </summary>
    private void RenderNav()
    {
        foreach (Pill b in navButtons)
        {
            bool on = (string)b.Tag == group;
            bool red = (string)b.Tag == "rouge";
            if (on)
                b.Style(red ? Theme.Red : Theme.Blue, ColorTranslator.FromHtml("#07111e"), red ? Theme.Red : Theme.Blue);
            else
                b.Style(Theme.Dark, red ? Theme.Red : Theme.Head, Theme.DarkLine);
        }
    }

    /// <summary>
    /// Reads the script's state off the UI thread and applies the result on it. If the script file
    /// is missing, it shows an error and stops there, leaving `state` and the cards as they were.
    /// </summary>
    private void RefreshState()
    {
        if (stateLoading) return;
        if (!File.Exists(menuScript))
        {
            workerLine.Text = "Outils introuvables : " + menuScript;
            workerLine.ForeColor = Theme.Red;
            agentLine.Text = "Mets le Worker à jour depuis le Dashboard (Mes Workers) pour réinstaller ses outils.";
            return;
        }
        // The flag and the disabled button are both reset inside the BeginInvoke callback. If that
        // callback cannot run because the form is gone, nothing resets them.
        stateLoading = true;
        refreshButton.Enabled = false;
        refreshButton.Text = "Lecture…";
        ThreadPool.QueueUserWorkItem(delegate
        {
            Dictionary<string, object> result = null;
            string error = "";
            try
            {
                ProcessStartInfo info = PowerShell("-EtatJson");
                info.RedirectStandardInput = true;
                using (Process process = Process.Start(info))
                {
                    // Closing stdin straight away means a script that reads input gets
                    // end-of-stream instead of waiting forever.
                    process.StandardInput.Close();
                    string errors = "";
                    // Stderr is drained on its own thread while this thread reads stdout to the
                    // end. Neither pipe can then fill up and block the child.
                    Thread pump = new Thread(delegate()
                    {
                        try { errors = process.StandardError.ReadToEnd(); } catch { }
                    });
                    pump.Start();
                    string output = process.StandardOutput.ReadToEnd();
                    // By this point stdout has reached its end. The child then gets up to 60 s to
                    // exit before it is killed and the timeout message is recorded.
                    if (!process.WaitForExit(60000))
                    {
                        try { process.Kill(); } catch { }
                        error = "lecture trop longue (60 s).";
                    }
                    pump.Join(2000);
                    // Parsing starts at the first '{', so anything printed before the JSON is
                    // skipped. For example, "note\n{\"ok\":true}" parses as {"ok":true}. A parse
                    // exception falls into the catch below.
                    int brace = output.IndexOf('{');
                    if (brace >= 0)
                        result = new JavaScriptSerializer().DeserializeObject(output.Substring(brace)) as Dictionary<string, object>;
                    else if (error == "")
                        error = errors.Trim() != "" ? errors.Trim() : "réponse vide.";
                }
            }
            catch (Exception ex) { error = ex.Message; }
            bool online = false;
            bool known = false;
            // The /health check runs here on the pool thread because it can block for up to 6 s.
            string server = result != null ? Json.S(Json.Map(result.ContainsKey("config") ? result["config"] : null), "serveur") : "";
            if (server != "")
            {
                known = true;
                online = Reachable(server);
            }
            try
            {
                // Everything after this runs on the UI thread. The catch covers a form whose
                // handle is already gone, such as after closing.
                BeginInvoke(new MethodInvoker(delegate
                {
                    stateLoading = false;
                    refreshButton.Enabled = true;
                    refreshButton.Text = "↻ Actualiser (F5)";
                    dashboardKnown = known;
                    dashboardOnline = online;
                    // Only a result with "ok" true replaces `state` and rebuilds the view.
                    // Otherwise the worker line shows the script's "erreur" text, or the exception
                    // or timeout text if no JSON was parsed.
                    if (result != null && Json.B(result, "ok"))
                    {
                        state = result;
                        RenderState();
                        RenderActions();
                        LaunchPending();
                    }
                    else
                    {
                        string failure = result != null ? Json.S(result, "erreur") : error;
                        workerLine.Text = "État illisible : " + failure;
                        workerLine.ForeColor = Theme.Red;
                    }
                }));
            }
            catch { }
        });
    }

    /// <summary>
    /// Clears the pending number before any check, so it is used at most once. The number is
    /// dropped without launching if a process is already running.
    /// </summary>
    private void LaunchPending()
    {
        int number = pendingLaunch;
        pendingLaunch = 0;
        if (number <= 0 || running != null) return;
        // Looks for a matching "numero" that is also marked "disponible". If none matches, a
        // warning is printed instead. For example, pending 7 launches entry 7 only when its
        // "disponible" flag is true.
        foreach (Dictionary<string, object> entry in Json.L(state, "entrees"))
        {
            if (Convert.ToInt32(entry["numero"]) == number && Json.B(entry, "disponible"))
            {
                Launch(number, Json.S(entry, "nom"), Json.B(entry, "rouge"), Json.B(entry, "admin"), Json.S(entry, "description"));
                return;
            }
        }
        Append("Entrée " + number + " inconnue ou indisponible sur ce Worker.\n", Theme.Orange);
    }

    /// <summary>
    /// Sends GET {server}/health with a 6 s timeout and redirects off. Any status below 500 counts
    /// as reachable, so a 404 is reachable and a 503 is not. Network errors and timeouts count as
    /// unreachable.
    /// </summary>
    private static bool Reachable(string server)
    {
        try
        {
            // This assignment sets the TLS protocol for the whole process, not just this request.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(server.TrimEnd('/') + "/health");
            request.Method = "GET";
            request.Timeout = 6000;
            request.UserAgent = "SummitForgeWorkerManager";
            request.AllowAutoRedirect = false;
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            {
                return (int)response.StatusCode < 500;
            }
        }
        catch (WebException exception)
        {
            // HttpWebRequest reports 4xx and 5xx as a WebException carrying the response. The
            // status is read from that response with the same below-500 rule.
            HttpWebResponse response = exception.Response as HttpWebResponse;
            return response != null && (int)response.StatusCode < 500;
        }
        catch { return false; }
    }

    /// <summary>
    /// Maps the script's level strings to colors. Any other value, including empty, uses the normal
    /// text color.
    /// </summary>
    private static Color Level(string level)
    {
        if (level == "ok") return Theme.Green;
        if (level == "alerte") return Theme.Orange;
        if (level == "erreur") return Theme.Red;
        return Theme.Text;
    }

    private void RenderState()
    {
        Dictionary<string, object> config = Json.Map(state.ContainsKey("config") ? state["config"] : null);
        Dictionary<string, object> agent = Json.Map(state.ContainsKey("agent") ? state["agent"] : null);
        Dictionary<string, object> launch = Json.Map(state.ContainsKey("lancement") ? state["lancement"] : null);

        string name = Json.S(config, "nom");
        if (name == "") name = "(sans nom)";
        string version = Json.S(state, "version");
        string ident = Json.S(config, "identifiant");
        workerLine.ForeColor = Theme.Text;
        // The identifier is followed by an ellipsis. The version falls back to a placeholder when
        // it is empty.
        workerLine.Text = "Worker        " + name
            + (ident != "" ? "   ·   identifiant " + ident + "…" : "")
            + "   ·   version " + (version != "" ? version : "inconnue");

        string detail = Json.S(agent, "detail");
        agentLine.ForeColor = Level(Json.S(agent, "niveau"));
        agentLine.Text = "Agent           ● " + Json.S(agent, "texte") + (detail != "" ? "   —   " + detail : "");

        string mode = Json.S(launch, "mode");
        Dictionary<string, object> service = Json.Map(launch != null && launch.ContainsKey("service") ? launch["service"] : null);
        // Launch line priority: unreadable launch data, then Windows service, then scheduled task,
        // and otherwise no automatic start found.
        if (launch == null)
        {
            launchLine.Text = "Lancement    illisible sur ce PC";
            launchLine.ForeColor = Theme.Orange;
        }
        else if (mode == "service")
        {
            string st = Json.S(service, "etat");
            // Known service states get translated labels and any other state is shown as is. The
            // color is green for Running, red for Stopped and orange for anything else.
            string etat = st == "Running" ? "démarré" : st == "Stopped" ? "arrêté" : st == "Start Pending" ? "en cours de démarrage" : st == "Stop Pending" ? "en cours d'arrêt" : st;
            string sd = Json.S(service, "demarrage");
            string start = sd == "Auto" ? "démarrage automatique" : sd == "Manual" ? "démarrage manuel (pas de relance)" : sd == "Disabled" ? "désactivé" : sd;
            launchLine.Text = "Lancement    service Windows SummitWorker " + etat + "   ·   " + start;
            launchLine.ForeColor = st == "Running" ? Theme.Green : st == "Stopped" ? Theme.Red : Theme.Orange;
        }
        else if (mode == "tache")
        {
            launchLine.Text = "Lancement    tâche planifiée à l'ouverture de session";
            launchLine.ForeColor = Theme.Text;
        }
        else
        {
            launchLine.Text = "Lancement    aucun démarrage automatique ne vise ce dossier";
            launchLine.ForeColor = Theme.Orange;
        }

        string server = Json.S(config, "serveur");
        // Dashboard line priority: no config, then config without a server address, then reachable
        // (green only if associated), then unreachable in red.
        if (!Json.B(config, "present"))
        {
            dashboardLine.Text = "Dashboard    aucune configuration : ce Worker n'a jamais été associé";
            dashboardLine.ForeColor = Theme.Orange;
        }
        else if (!dashboardKnown)
        {
            dashboardLine.Text = "Dashboard    adresse absente de la configuration";
            dashboardLine.ForeColor = Theme.Orange;
        }
        else if (dashboardOnline)
        {
            dashboardLine.Text = "Dashboard    ● accessible   ·   " + server + (Json.B(config, "associe") ? "   ·   Worker associé" : "   ·   Worker NON associé");
            dashboardLine.ForeColor = Json.B(config, "associe") ? Theme.Green : Theme.Orange;
        }
        else
        {
            dashboardLine.Text = "Dashboard    ● inaccessible depuis ce PC   ·   " + server + "   (les outils locaux restent utilisables)";
            dashboardLine.ForeColor = Theme.Red;
        }

        // Each engine gets a filled dot when listening and a hollow dot otherwise, followed by one
        // "used / total" entry per GPU. An example is "● A    ○ B       ·   GPU0 : 3.1 / 8 Gio".
        // The line is muted when no engine is listening.
        StringBuilder engines = new StringBuilder("Moteurs        ");
        int listening = 0;
        foreach (Dictionary<string, object> moteur in Json.L(state, "moteurs"))
        {
            bool on = Json.B(moteur, "en_ecoute");
            if (on) listening++;
            engines.Append(on ? "● " : "○ ").Append(Json.S(moteur, "nom")).Append("    ");
        }
        foreach (Dictionary<string, object> vram in Json.L(state, "vram"))
            engines.Append("   ·   ").Append(Json.S(vram, "nom")).Append(" : ").Append(Json.S(vram, "utilise_gio")).Append(" / ").Append(Json.S(vram, "total_gio")).Append(" Gio");
        engineLine.Text = engines.ToString();
        engineLine.ForeColor = listening > 0 ? Theme.Text : Theme.Muted;

        // An empty alert list clears the line. The tooltip shows each alert on its own line, since
        // the line itself may be cut off with an ellipsis.
        List<string> alerts = Json.Strings(state, "alertes");
        alertLine.Text = alerts.Count == 0 ? "" : "⚠ " + string.Join("   ⚠ ", alerts.ToArray());
        ToolTip tip = new ToolTip();
        tip.SetToolTip(alertLine, string.Join("\n", alerts.ToArray()));
    }

    /// <summary>
    /// Rebuilds all cards from `state` for the current group. With no state yet, it just leaves the
    /// panel empty.
    /// </summary>
    private void RenderActions()
    {
        actions.SuspendLayout();
        actions.Controls.Clear();
        if (state == null) { actions.ResumeLayout(); return; }

        Dictionary<string, string> titleByGroup = new Dictionary<string, string>();
        Dictionary<string, string> helpByGroup = new Dictionary<string, string>();
        // Group titles and help texts are indexed by "cle". A later group with the same key
        // overwrites an earlier one.
        foreach (Dictionary<string, object> g in Json.L(state, "groupes"))
        {
            titleByGroup[Json.S(g, "cle")] = Json.S(g, "titre");
            helpByGroup[Json.S(g, "cle")] = Json.S(g, "aide");
        }

        string current = "";
        foreach (Dictionary<string, object> entry in Json.L(state, "entrees"))
        {
            string entryGroup = Json.S(entry, "groupe");
            if (group != "tout" && entryGroup != group) continue;
            // A header is inserted whenever the group changes from one entry to the next. Entries
            // therefore need to arrive grouped, because a group that appears again later gets a
            // second header. A group with no title shows its key in capitals.
            if (entryGroup != current)
            {
                current = entryGroup;
                Label header = MakeLabel((titleByGroup.ContainsKey(entryGroup) ? titleByGroup[entryGroup] : entryGroup.ToUpperInvariant())
                    + (helpByGroup.ContainsKey(entryGroup) ? "   —   " + helpByGroup[entryGroup] : ""), 8f, FontStyle.Bold, entryGroup == "rouge" ? Theme.Red : Theme.Blue);
                header.BackColor = Theme.Bg;
                header.Margin = new Padding(2, 8, 0, 2);
                // The "titre" tag tells LayoutActions to give the header the full row width. The
                // flow break set below makes the cards start on the next row.
                header.Tag = "titre";
                header.Height = 20;
                actions.Controls.Add(header);
                actions.SetFlowBreak(header, true);
            }
            actions.Controls.Add(ActionCard(entry));
        }
        actions.ResumeLayout();
        // Runs after ResumeLayout so the new cards get their widths for the current panel size.
        LayoutActions();
    }

    private Card ActionCard(Dictionary<string, object> entry)
    {
        bool red = Json.B(entry, "rouge");
        bool admin = Json.B(entry, "admin");
        bool stops = Json.B(entry, "arret");
        bool available = Json.B(entry, "disponible");
        // "numero" is read with a direct index, unlike the other fields. The number shown on the
        // card is the same one passed to the script as -Choix.
        int number = Convert.ToInt32(entry["numero"]);
        string name = Json.S(entry, "nom");

        Card card = new Card();
        card.Height = 92;
        card.Margin = new Padding(2, 3, 8, 5);
        if (red) card.Border = Color.FromArgb(120, Theme.Red);

        Label title = MakeLabel(number + "   " + name, 9.5f, FontStyle.Bold, red ? Theme.Red : Theme.Text);
        title.BackColor = Theme.Panel;
        title.AutoEllipsis = true;
        title.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        title.SetBounds(12, 9, 200, 20);
        card.Controls.Add(title);

        // The badge text combines the admin, engine-stop and unavailable markers. The badge is red
        // when the entry is unavailable and orange otherwise.
        string badge = (admin ? "ADMINISTRATEUR   " : "") + (stops ? "ARRÊTE DES MOTEURS   " : "") + (!available ? "INDISPONIBLE" : "");
        Label note = MakeLabel(Json.S(entry, "description"), 8.5f, FontStyle.Regular, Theme.Muted);
        note.BackColor = Theme.Panel;
        note.AutoEllipsis = true;
        note.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        note.SetBounds(12, 31, 200, 18);
        card.Controls.Add(note);
        Label tag = MakeLabel(badge, 7f, FontStyle.Bold, !available ? Theme.Red : Theme.Orange);
        tag.BackColor = Theme.Panel;
        tag.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
        tag.SetBounds(12, 64, 100, 16);
        tag.AutoSize = true;
        card.Controls.Add(tag);

        Pill launchButton = new Pill();
        // SetRunning re-enables only buttons whose text is "Lancer". An unavailable entry's
        // "Absent" button therefore stays disabled after every run.
        launchButton.Text = available ? "Lancer" : "Absent";
        launchButton.Enabled = available && running == null;
        launchButton.Tag = "lancer";
        if (red) launchButton.Style(Theme.Red, ColorTranslator.FromHtml("#19060a"), Theme.Red);
        else launchButton.Style(Theme.Blue, ColorTranslator.FromHtml("#07111e"), Theme.Blue);
        launchButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
        // The button is placed from the initial card width and anchored bottom-right, so it
        // follows the card when LayoutActions widens it.
        launchButton.SetBounds(card.Width - 96, 56, 84, 28);
        launchButton.Click += delegate { Launch(number, name, red, admin, Json.S(entry, "description")); };
        card.Controls.Add(launchButton);
        // BringToFront draws the button over the stretched title and description labels wherever
        // they overlap it.
        launchButton.BringToFront();

        ToolTip tip = new ToolTip();
        tip.SetToolTip(title, name + " — " + Json.S(entry, "description") + (admin ? "\nWindows demandera l'autorisation administrateur pour cette action." : ""));
        return card;
    }

    /// <summary>
    /// Splits the usable width into columns of at least 330 px. For example, with a 1010 px client
    /// and a 17 px scroll bar, the width is 989, giving 2 columns of 484 px and headers of 983 px.
    /// Below 200 px nothing changes.
    /// </summary>
    private void LayoutActions()
    {
        int width = actions.ClientSize.Width - SystemInformation.VerticalScrollBarWidth - 4;
        if (width < 200) return;
        int columns = Math.Max(1, width / 330);
        // The 10 px taken off each card matches its 2 px left and 8 px right margins.
        int cardWidth = width / columns - 10;
        foreach (Control child in actions.Controls)
        {
            if (child.Tag as string == "titre") child.Width = width - 6; else child.Width = cardWidth;
        }
    }

    /// <summary>
    /// Wraps the value in double quotes and backslash-escapes inner quotes, for use as one
    /// command-line argument.
    /// </summary>
    private static string Quote(string value)
    {
        return "\"" + value.Replace("\"", "\\\"") + "\"";
    }

    /// <summary>
    /// Makes a PowerShell single-quoted literal by doubling inner quotes. For example, C:\it's
    /// becomes 'C:\it''s'.
    /// </summary>
    private static string PsQuote(string value)
    {
        return "'" + value.Replace("'", "''") + "'";
    }

    private ProcessStartInfo PowerShell(string menuArguments)
    {
        // Switches the console streams to UTF-8 without BOM to match the decoders set below. It
        // then runs the script with the root folder and the given arguments, and exits with the
        // script's $LASTEXITCODE so Finished sees that code.
        string command = "$u=New-Object System.Text.UTF8Encoding($false);[Console]::OutputEncoding=$u;[Console]::InputEncoding=$u;& "
            + PsQuote(menuScript) + " -Racine " + PsQuote(root) + " " + menuArguments + ";exit $LASTEXITCODE";
        ProcessStartInfo info = new ProcessStartInfo();
        // PowerShell is started by its full path under the system directory, not looked up on
        // PATH.
        info.FileName = Path.Combine(Environment.SystemDirectory, "WindowsPowerShell\\v1.0\\powershell.exe");
        info.Arguments = "-NoProfile -ExecutionPolicy Bypass -Command " + Quote(command);
        info.WorkingDirectory = root;
        info.UseShellExecute = false;
        info.CreateNoWindow = true;
        info.RedirectStandardOutput = true;
        info.RedirectStandardError = true;
        info.StandardOutputEncoding = new UTF8Encoding(false);
        info.StandardErrorEncoding = new UTF8Encoding(false);
        // The script gets this variable in its environment, on top of the inherited ones.
        info.EnvironmentVariables["ALPINE_WORKER_GUI"] = "1";
        return info;
    }

    /// <summary>
    /// Starts one menu entry, for example "-Choix 12 -SansPause", with "-Oui" added for red
    /// entries. Does nothing if another entry is still running.
    /// </summary>
    private void Launch(int number, string name, bool red, bool admin, string description)
    {
        if (running != null) return;
        string arguments = "-Choix " + number + " -SansPause";
        if (red)
        {
            // Red entries need an explicit Yes, and No is the default button. Cancelling only
            // prints a note and starts nothing.
            DialogResult answer = MessageBox.Show(this,
                "ZONE ROUGE : « " + name + " ».\n" + description + "\n\nL'outil demandera encore sa propre confirmation dans le journal.\n\nOuvrir cet outil ?",
                "Confirmation — zone rouge", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
            if (answer != DialogResult.Yes)
            {
                Append("Annulé : « " + name + " » n'a pas été lancé.\n", Theme.Muted);
                return;
            }
            arguments += " -Oui";
        }

        try
        {
            ProcessStartInfo info = PowerShell(arguments);
            info.RedirectStandardInput = true;
            Process process = new Process();
            process.StartInfo = info;
            process.EnableRaisingEvents = true;
            process.Start();
            // `running` is set right after Start and before the pumps. Send and the waiter thread
            // depend on it.
            running = process;
            runningName = number + " — " + name;
            runningSince = DateTime.Now;
            Append("\n▶ " + runningName + (admin ? "   (Windows peut demander l'autorisation administrateur)" : "") + "\n", Theme.Blue);
            WriteLog("DEBUT " + runningName);
            SetRunning(true);
            Pump(process, process.StandardOutput, false);
            Pump(process, process.StandardError, true);
            // The waiter thread blocks until the process exits, then passes the exit code to
            // Finished on the UI thread. If the form is gone, that hand-off is skipped.
            new Thread(delegate()
            {
                process.WaitForExit();
                int code = process.ExitCode;
                try { BeginInvoke(new MethodInvoker(delegate { Finished(process, code); })); } catch { }
            }) { IsBackground = true }.Start();
        }
        catch (Exception exception)
        {
            // Start or stream setup failed. The busy state is reset so the launch buttons work
            // again.
            running = null;
            SetRunning(false);
            Append("Lancement impossible : " + exception.Message + "\n", Theme.Red);
        }
    }

    /// <summary>
    /// Reads chunks of up to 2048 characters, not whole lines, so prompts without a newline appear
    /// as soon as they are written. Stderr text is shown in red. Each chunk also goes to the log as
    /// its own timestamped line.
    /// </summary>
    private void Pump(Process process, StreamReader reader, bool error)
    {
        new Thread(delegate()
        {
            char[] buffer = new char[2048];
            try
            {
                int read;
                while ((read = reader.Read(buffer, 0, buffer.Length)) > 0)
                {
                    string text = new string(buffer, 0, read);
                    try
                    {
                        BeginInvoke(new MethodInvoker(delegate
                        {
                            Append(text, error ? Theme.Red : console.ForeColor);
                            WriteLog(text);
                        }));
                    }
                    catch { break; }
                }
            }
            catch { }
        }) { IsBackground = true }.Start();
    }

    /// <summary>
    /// Reports the result of the current run and returns to idle. Any process other than the
    /// current `running` one is ignored.
    /// </summary>
    private void Finished(Process process, int code)
    {
        if (!ReferenceEquals(running, process)) return;
        string outcome;
        // Exit code 0 is success, 2 is cancelled or refused, 3 is admin rights refused, and
        // anything else is an error. Only that last group gets the hint about next steps.
        switch (code)
        {
            case 0: outcome = "terminé"; break;
            case 2: outcome = "annulé ou refusé"; break;
            case 3: outcome = "autorisation administrateur refusée : rien n'a été fait"; break;
            default: outcome = "terminé en erreur"; break;
        }
        Append("\n■ " + runningName + " : " + outcome + " (code " + code + ", " + (int)(DateTime.Now - runningSince).TotalSeconds + " s).\n",
            code == 0 ? Theme.Green : (code == 2 ? Theme.Orange : Theme.Red));
        if (code != 0 && code != 2 && code != 3)
            Append("  Pistes : relance l'action, ou lance « Rapport de diagnostic » ; le menu console de secours reste disponible.\n", Theme.Muted);
        WriteLog("FIN " + runningName + " code=" + code);
        running = null;
        try { process.Dispose(); } catch { }
        SetRunning(false);
        // Re-reading the state after each run updates the status lines and the availability of the
        // cards.
        RefreshState();
    }

    /// <summary>
    /// Writes the reply as UTF-8 without BOM plus CRLF straight to the stdin base stream, echoes it
    /// in green and clears the box. Does nothing when idle, and prints an error if the pipe is
    /// closed.
    /// </summary>
    private void Send(string text)
    {
        if (running == null) return;
        try
        {
            byte[] bytes = new UTF8Encoding(false).GetBytes(text + "\r\n");
            running.StandardInput.BaseStream.Write(bytes, 0, bytes.Length);
            running.StandardInput.BaseStream.Flush();
            Append(text + "\n", Theme.Green);
            input.Clear();
        }
        catch (Exception exception)
        {
            Append("Réponse non transmise : " + exception.Message + "\n", Theme.Red);
        }
    }

    private void StopRunning()
    {
        if (running == null) return;
        DialogResult answer = MessageBox.Show(this,
            "Interrompre « " + runningName + " » ?\n\nL'outil sera arrêté tel quel, là où il en est. Le Worker lui-même n'est pas arrêté par cette interruption.",
            "Interrompre l'action", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
        // `running` is checked again because the run may have finished while the dialog was open.
        if (answer != DialogResult.Yes || running == null) return;
        try
        {
            // taskkill /T /F ends PowerShell and every process it started. `running` is cleared
            // later by Finished when the waiter thread sees the exit.
            Process.Start(new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "taskkill.exe"), "/PID " + running.Id + " /T /F")
            {
                UseShellExecute = false,
                CreateNoWindow = true
            });
            Append("\nInterruption demandée.\n", Theme.Orange);
        }
        catch (Exception exception)
        {
            Append("Interruption impossible : " + exception.Message + "\n", Theme.Red);
        }
    }

    /// <summary>
    /// Toggles the busy state: the progress marquee, the whole input bar and every launch button.
    /// The idle label text is set here, while the running text comes from OnTick.
    /// </summary>
    private void SetRunning(bool busy)
    {
        progress.Visible = busy;
        progress.MarqueeAnimationSpeed = busy ? 30 : 0;
        input.Enabled = sendButton.Enabled = yesButton.Enabled = noButton.Enabled = stopButton.Enabled = busy;
        hintLabel.ForeColor = busy ? Theme.Text : Theme.Muted;
        if (!busy) runLabel.Text = "Aucune action en cours.";
        foreach (Control child in actions.Controls)
        {
            foreach (Control inner in child.Controls)
            {
                // Launch buttons are found by their "lancer" tag one level inside each card. They
                // are enabled only when idle and available.
                if (inner.Tag as string == "lancer") inner.Enabled = !busy && inner.Text == "Lancer";
            }
        }
        if (busy) input.Focus();
    }

    /// <summary>
    /// Updates the elapsed time once a second. For example, 125 s is shown as "2 min 05 s".
    /// </summary>
    private void OnTick(object sender, EventArgs e)
    {
        if (running != null)
        {
            TimeSpan elapsed = DateTime.Now - runningSince;
            runLabel.Text = "En cours : " + runningName + "   ·   " + (int)elapsed.TotalMinutes + " min " + elapsed.Seconds.ToString("00") + " s";
            runLabel.ForeColor = Theme.Blue;
        }
        else runLabel.ForeColor = Theme.Muted;
    }

    /// <summary>
    /// Adds colored text at the end of the console and scrolls to it. Past 400,000 characters, the
    /// oldest 200,000 are removed first, with ReadOnly lifted just around that deletion.
    /// </summary>
    private void Append(string text, Color color)
    {
        if (console.IsDisposed) return;
        if (console.TextLength > 400000)
        {
            console.Select(0, 200000);
            console.ReadOnly = false;
            console.SelectedText = "";
            console.ReadOnly = true;
        }
        // The caret moves to the end with an empty selection and the chosen color, so the appended
        // text picks up that color.
        console.SelectionStart = console.TextLength;
        console.SelectionLength = 0;
        console.SelectionColor = color;
        // CRLF is turned into LF before appending.
        console.AppendText(text.Replace("\r\n", "\n"));
        console.SelectionStart = console.TextLength;
        console.ScrollToCaret();
    }

    /// <summary>
    /// Appends one timestamped line with trailing line breaks removed. Above 2 MiB, the file is
    /// first moved to ".1", replacing any earlier archive. Any file error is ignored.
    /// </summary>
    private void WriteLog(string text)
    {
        try
        {
            string folder = Path.GetDirectoryName(logFile);
            if (!Directory.Exists(folder)) Directory.CreateDirectory(folder);
            FileInfo info = new FileInfo(logFile);
            if (info.Exists && info.Length > 2 * 1024 * 1024)
            {
                string archived = logFile + ".1";
                if (File.Exists(archived)) File.Delete(archived);
                File.Move(logFile, archived);
            }
            File.AppendAllText(logFile, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + text.TrimEnd('\r', '\n') + Environment.NewLine, new UTF8Encoding(false));
        }
        catch { }
    }

    private void CopyLog()
    {
        try
        {
            // Copies the selection, or the whole console when nothing is selected, with LF turned
            // back into CRLF. An empty console copies nothing but still shows the "copied"
            // message.
            string selected = console.SelectionLength > 0 ? console.SelectedText : console.Text;
            if (selected != "") Clipboard.SetText(selected.Replace("\n", Environment.NewLine));
            runLabel.Text = console.SelectionLength > 0 ? "Sélection copiée." : "Journal copié.";
        }
        catch (Exception exception) { Append("Copie impossible : " + exception.Message + "\n", Theme.Red); }
    }

    /// <summary>
    /// Opens a file, folder or address through the shell. Any failure other than the Unix retry is
    /// printed to the console.
    /// </summary>
    private void Open(string file, string arguments)
    {
        try { Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = true }); }
        catch (Exception exception)
        {
            // Mono on Linux does not hand a folder, an address or a .bat to xdg-open itself.
            if (Environment.OSVersion.Platform == PlatformID.Unix && file != "xdg-open") { Open("xdg-open", Quote(file)); return; }
            Append("Ouverture impossible : " + exception.Message + "\n", Theme.Red);
        }
    }

    /// <summary>
    /// Opens the dashboard only when the config holds an absolute http or https address. A bare
    /// host such as "dash.local" fails the absolute-URI check and gets the "unknown address"
    /// message.
    /// </summary>
    private void OpenDashboard()
    {
        string server = state != null ? Json.S(Json.Map(state.ContainsKey("config") ? state["config"] : null), "serveur") : "";
        Uri target;
        if (server == "" || !Uri.TryCreate(server, UriKind.Absolute, out target) || (target.Scheme != "https" && target.Scheme != "http"))
        {
            Append("Adresse du Dashboard inconnue : ce Worker n'est pas encore associé.\n", Theme.Orange);
            return;
        }
        Open(target.AbsoluteUri, "");
    }

    private void OpenReadme()
    {
        string readme = Path.Combine(root, "README.md");
        if (File.Exists(readme)) Open("notepad.exe", Quote(readme));
        else Append("README.md est absent de ce Worker : mets le Worker à jour pour le récupérer.\n", Theme.Orange);
    }

    private void OpenRescueMenu()
    {
        string menu = Path.Combine(root, "MENU-WORKER.bat");
        if (File.Exists(menu)) Open(menu, "");
        else Append("MENU-WORKER.bat est absent de ce dossier.\n", Theme.Orange);
    }

    /// <summary>
    /// Asks only when an action is running, and No cancels the close. On Yes, the process tree is
    /// killed and logged, and the window closes without waiting for the exit.
    /// </summary>
    private void OnClosing(object sender, FormClosingEventArgs e)
    {
        if (running == null) return;
        DialogResult answer = MessageBox.Show(this,
            "« " + runningName + " » est encore en cours.\n\nFermer la fenêtre interrompt cette action (pas le Worker). Fermer quand même ?",
            "Action en cours", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
        if (answer != DialogResult.Yes) { e.Cancel = true; return; }
        try
        {
            Process.Start(new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "taskkill.exe"), "/PID " + running.Id + " /T /F")
            {
                UseShellExecute = false,
                CreateNoWindow = true
            });
            WriteLog("INTERROMPU a la fermeture : " + runningName);
        }
        catch { }
    }
}
