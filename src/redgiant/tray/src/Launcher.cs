using System;
using System.Diagnostics;
using System.Threading;
using System.Windows.Forms;
using System.Drawing;
using System.Text;
using System.Collections.Generic;
using System.Globalization;

internal static class Texts {
    // English-speaking users (and any language we do not translate) get the
    // English texts; Italian systems get the Italian ones.
    private static readonly bool It =
        CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "it";

    public static string Title { get { return "RedGiant"; } }
    public static string Starting { get { return It ? "Avvio di RedGiant…" : "Starting RedGiant…"; } }
    public static string Open { get { return It ? "Apri RedGiant" : "Open RedGiant"; } }
    public static string Restart { get { return It ? "Riavvia" : "Restart"; } }
    public static string Quit { get { return It ? "Esci" : "Quit"; } }
    public static string Running { get { return It ? "RedGiant è acceso" : "RedGiant is running"; } }
    public static string Of { get { return It ? "di" : "of"; } }
    public static string Downloaded { get { return It ? "Scaricati" : "Downloaded"; } }

    // A rough estimate of the time left, rounded to keep it calm rather than
    // precise: "less than a minute", "about 3 min", "about 2 h 5 min".
    public static string Left(double seconds) {
        if (seconds < 60)
            return It ? "manca meno di un minuto" : "less than a minute left";
        // Example: 125 s gives m = 2, "about 2 min"; 7500 s gives m = 125, "about 2 h 5 min"; 3600
        // s gives "about 1 h 0 min".
        int m = (int)Math.Round(seconds / 60.0);
        if (m < 60)
            return It ? "mancano circa " + m + " min" : "about " + m + " min left";
        return It ? "mancano circa " + (m / 60) + " h " + (m % 60) + " min"
                  : "about " + (m / 60) + " h " + (m % 60) + " min left";
    }
    public static string Details { get { return It ? "Dettagli per chi ti aiuta:" : "Details for whoever helps you:"; } }
    public static string NotInstalled { get { return It ? "RedGiant non è installato bene su questo computer. Reinstallalo con RedGiant-Setup.exe."
                                                        : "RedGiant is not installed correctly on this computer. Install it again with RedGiant-Setup.exe."; } }
    public static string Failed { get { return It ? "RedGiant non è riuscito a partire. Riprova; se succede ancora, chiedi aiuto."
                                               : "RedGiant could not start. Try again; if it happens again, ask for help."; } }
}

// RedGiant.exe: the small Windows piece of RedGiant.
//
// It starts the engine inside RedGiant's WSL 2 distribution, shows the
// progress lines the engine reports, and never leaves a black console
// window behind. Once the engine
// says it is ready, the splash disappears, the icon stays in the tray, and
// the default browser opens the only window the user is meant to see.
internal sealed class Launcher : ApplicationContext {
    private const string Distro = "RedGiant";
    private readonly bool background;
    private readonly NotifyIcon tray;
    private readonly Form splash;
    private readonly Label status;
    private readonly Label detail;
    private readonly ProgressBar bar;
    private Process engine;
    private string url;
    // Download speed is taken over ~8 seconds rather than per line, or it
    // would leap around as wsl writes out.
    private readonly Queue<KeyValuePair<DateTime, long>> samples =
        new Queue<KeyValuePair<DateTime, long>>();
    private readonly StringBuilder log = new StringBuilder();

    public Launcher(bool background) {
        this.background = background;
        Icon icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);

        // Calm: dark colours, generous spacing, and the executable's own icon.
        splash = new Form {
            Text = Texts.Title,
            Icon = icon,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false,
            MinimizeBox = false,
            StartPosition = FormStartPosition.CenterScreen,
            ClientSize = new Size(480, 150),
            BackColor = Color.FromArgb(21, 23, 28),
            ForeColor = Color.FromArgb(232, 230, 227),
            Font = new Font("Segoe UI", 11f),
        };
        status = new Label { Text = Texts.Starting, Dock = DockStyle.Top, Height = 58,
            Padding = new Padding(18, 20, 18, 0) };
        detail = new Label { Text = "", Dock = DockStyle.Top, Height = 40,
            Padding = new Padding(18, 4, 18, 0), Font = new Font("Segoe UI", 9.5f),
            ForeColor = Color.FromArgb(160, 166, 178) };
        bar = new ProgressBar { Style = ProgressBarStyle.Marquee, Dock = DockStyle.Bottom,
            Height = 10, MarqueeAnimationSpeed = 30, Maximum = 1000 };
        // Closing the splash by hand just hides it: RedGiant runs from the
        // tray until the user asks it to quit.
        splash.Controls.Add(detail);
        splash.Controls.Add(status);
        splash.Controls.Add(bar);
        splash.FormClosing += (s, e) => {
            if (e.CloseReason == CloseReason.UserClosing) { e.Cancel = true; splash.Hide(); }
        };

        ContextMenuStrip menu = new ContextMenuStrip();
        menu.Items.Add(Texts.Open, null, (s, e) => OpenBrowser());
        menu.Items.Add(Texts.Restart, null, (s, e) => { StopEngine(); StartEngine(); });
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(Texts.Quit, null, (s, e) => Quit());
        tray = new NotifyIcon {
            Icon = icon, Text = Texts.Title, ContextMenuStrip = menu, Visible = true,
        };
        tray.DoubleClick += (s, e) => OpenBrowser();

        if (!DistroInstalled()) {
            MessageBox.Show(Texts.NotInstalled, Texts.Title, MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
            Quit();
            return;
        }
        // Ui() hands work to the splash's thread, so it needs a handle even unshown.
        IntPtr handle = splash.Handle;
        if (!background) splash.Show();
        StartEngine();
    }

    // `wsl.exe --list --quiet` prints UTF-16; names may carry stray NUL characters.
    private static bool DistroInstalled() {
        try {
            Process p = Process.Start(new ProcessStartInfo("wsl.exe", "--list --quiet") {
                UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardOutput = true, StandardOutputEncoding = Encoding.Unicode });
            string output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            foreach (string line in output.Split('\n'))
                if (line.Trim().Trim('\0') == Distro) return true;
        } catch (Exception) { }
        return false;
    }

    // The engine prints "PROGRESS <downloaded> <size> <label>" while it waits
    // for WSL to download. The size header does not always arrive, so the
    // size comes from the subsequent lines.

    private static string Mb(long bytes) {
        // Under 10 MB one decimal is kept: 5242880 bytes shows "5.0 MB", 15728640 shows "15 MB".
        // The decimal separator follows the user's culture.
        return (bytes / 1048576.0).ToString(bytes < 10L * 1048576 ? "0.0" : "0", CultureInfo.CurrentCulture) + " MB";
    }

    private void StartEngine() {
        url = null;
        engine = new Process {
            StartInfo = new ProcessStartInfo("wsl.exe",
                "-d RedGiant -u root -- /usr/local/bin/redgiant-wsl run") {
                UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardOutput = true, RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8,
            },
            EnableRaisingEvents = true,
        };
        // These are locals captured by the handler, so each StartEngine begins again from the
        // defaults.
        string port = "7600", token = "";
        engine.OutputDataReceived += delegate(object s, DataReceivedEventArgs e) {
            if (e.Data == null) return;
            string line = e.Data.Trim();
            // The tail of this log is shown in the failure dialog, so the token is masked before
            // it is stored.
            lock (log) { log.AppendLine(line.StartsWith("TOKEN=") ? "TOKEN=…" : line); }
            if (line.StartsWith("STEP ")) {
                // Output events arrive on a worker thread, so every control change goes through
                // Ui.
                Ui(delegate { status.Text = line.Substring(5); detail.Text = "";
                    bar.Style = ProgressBarStyle.Marquee; });
            } else if (line.StartsWith("PROGRESS ")) {
                Progress(line);
            } else if (line.StartsWith("PORT=")) port = line.Substring(5);
            else if (line.StartsWith("TOKEN=")) token = line.Substring(6);
            else if (line == "READY") {
                // The token goes after '#', which browsers keep out of the HTTP request. Without
                // PORT or TOKEN lines the defaults 7600 and an empty token are used.
                url = "http://localhost:" + port + "/#token=" + token;
                Ui(delegate {
                    splash.Hide(); tray.Text = Texts.Running;
                    if (!background) OpenBrowser();
                });
            } else if (line.StartsWith("FAIL ")) {
                // The engine says what went wrong and what to do about it.
                Ui(delegate { ShowFailure(line.Substring(5)); });
            }
        };
        engine.ErrorDataReceived += delegate(object s, DataReceivedEventArgs e) {
            if (e.Data == null) return;
            lock (log) { log.AppendLine(e.Data); }
        };
        engine.Exited += delegate(object s, EventArgs e) {
            // Only a failure before the server was up is worth reporting.
            // An engine that Restart or Quit stopped is no failure.
            if (url == null && s == engine)
                Ui(delegate { ShowFailure(""); });
        };
        // The handlers are attached before Start, and BeginOutputReadLine may only be called after
        // it.
        engine.Start();
        engine.BeginOutputReadLine();
        engine.BeginErrorReadLine();
    }

    private void Progress(string line) {
        string[] parts = line.Split(' ');
        long got, total;
        // The total <= 0 check also guards the division by total further down.
        if (parts.Length < 3 || !long.TryParse(parts[1], out got) || !long.TryParse(parts[2], out total) || total <= 0)
            return; // size header unknown as yet: the next line carries it
        DateTime now = DateTime.UtcNow;
        string speed = "", eta = "";
        // Progress runs on the output-event thread.
        lock (samples) {
            samples.Enqueue(new KeyValuePair<DateTime, long>(now, got));
            while (samples.Count > 1 && (now - samples.Peek().Key).TotalSeconds > 8) samples.Dequeue();
            KeyValuePair<DateTime, long> first = samples.Peek();
            double span = (now - first.Key).TotalSeconds;
            // Below 1.5 s of history the rate would swing wildly; no growth would mean a zero rate
            // and an infinite ETA. Example: 30 MB gained over 6 s is 5.00 MB/s; 300 MB still to go
            // gives 60 s, "about 1 min left".
            if (span >= 1.5 && got > first.Value) {
                double bps = (got - first.Value) / span;
                speed = (bps / 1048576.0).ToString(bps < 1048576 ? "0.00" : "0.0",
                          CultureInfo.CurrentCulture) + " MB/s";
                eta = got < total ? Texts.Left((total - got) / bps) : "";
            }
        }
        string text = Texts.Downloaded + " " + Mb(got) + " " + Texts.Of + " " + Mb(total) +
            (speed != "" ? " · " + speed : "") + (eta != "" ? " · " + eta : "");
        // 512 MB of 2048 MB gives 250. Min caps the value at the bar's Maximum if got runs past
        // total.
        int value = (int)Math.Min(1000, got * 1000 / total);
        Ui(delegate { bar.Style = ProgressBarStyle.Continuous; bar.Value = value;
            detail.Text = text; });
    }

    // A calm explanation followed by the real log, so whoever helps can see it.
    private void ShowFailure(string why) {
        splash.Hide();
        string full;
        lock (log) { full = log.ToString(); }
        MessageBox.Show(Texts.Failed + "\n\n" + Texts.Details + "\n" + why + "\n"
            + Tail(full, 1200), Texts.Title, MessageBoxButtons.OK, MessageBoxIcon.Error);
    }
    private static string Tail(string s, int n) { return s.Length <= n ? s : s.Substring(s.Length - n); }

    private void OpenBrowser() {
        // Until READY there is no address, so the splash is shown again instead.
        if (url == null) { splash.Show(); splash.Activate(); return; }
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch (Exception) { }
    }

    private void StopEngine() {
        // Clearing the field before Kill means the old process's Exited handler sees a sender
        // other than engine, so a stop from Restart or Quit is never reported as a failure.
        Process old = engine; engine = null;
        try { if (old != null && !old.HasExited) old.Kill(); } catch (Exception) { }
    }

    // Quitting the tray application shuts the whole environment off: the
    // engine and every process inside RedGiant.
    private void Quit() {
        StopEngine();
        try {
            Process p = Process.Start(new ProcessStartInfo("wsl.exe",
                "--terminate RedGiant") {
                UseShellExecute = false, CreateNoWindow = true,
            });
            // Waits at most 15 s for the distribution to stop, then exits anyway.
            p.WaitForExit(15000);
        } catch (Exception) { }
        // Hidden before exiting so the icon does not linger in the tray.
        tray.Visible = false;
        ExitThread();
    }

    private void Ui(Action a) {
        // Only before the handle exists does the action run on the calling thread.
        if (splash.IsHandleCreated) splash.BeginInvoke(a); else a();
    }

    // One RedGiant.exe at a time: a second start just opens the browser. The
    // autostart path passes "--background" and stays in the tray.
    [STAThread]
    private static void Main(string[] args) {
        bool background = Array.IndexOf(args, "--background") >= 0;
        bool first;
        // The mutex stays held until Application.Run returns. A second copy started with
        // --background exits without signalling.
        using (new Mutex(true, "RedGiant.Launcher", out first)) {
            if (!first) {
                if (!background) Signal();
                return;
            }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            var launcher = new Launcher(background);
            // Quit hides the tray icon, so an invisible icon means the constructor already gave
            // up.
            if (!launcher.tray.Visible) return; // not installed: it has quit already
            ListenForSignals(launcher);
            Application.Run(launcher);
        }
    }

    // A second RedGiant.exe (for instance from a double click) asks the
    // running one to show its address instead of starting another engine.
    private static void Signal() {
        try {
            using (var e = EventWaitHandle.OpenExisting("RedGiant.Launcher.Open"))
                e.Set();
        } catch (Exception) { }
    }
    private static void ListenForSignals(Launcher launcher) {
        var e = new EventWaitHandle(false, EventResetMode.AutoReset, "RedGiant.Launcher.Open");
        // The event is auto-reset, so each Set wakes this loop exactly once. The work is handed to
        // the UI thread, and as a background thread it does not keep the process alive.
        var t = new Thread(delegate() { while (true) { e.WaitOne(); launcher.Ui(delegate() { launcher.OpenBrowser(); }); } });
        t.IsBackground = true;
        t.Start();
    }
}
