/*
 * Runs the real Launcher inside the test process through reflection, with a temporary
 * distributions folder and stub programs on PATH. Each test writes a shell-script engine whose
 * output lines drive the launcher, then reads private fields such as the splash, tray, log and url
 * to check the result. Every launcher runs inside Application.Run on one shared STA thread, fed by
 * a work queue and reached through OnUi. Message boxes are found among the open forms, their text
 * is read and they are closed. Dispose closes leftover boxes, quits any launcher still running and
 * deletes the temporary folder.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// The tests share one display, the mutex and the launcher's statics.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Drives the real Launcher in this process, with stubs/ first on PATH and the
// distributions folder pointed at a temporary one, whose engine prints just
// the lines a test needs.
public sealed class LauncherTests : IDisposable {
    /// <summary>
    /// Reaches private and static members, so tests can read launcher fields and call its
    /// non-public methods.
    /// </summary>
    const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
    /// <summary>
    /// Every failure box starts with this text. The reason and the tail of the log follow it.
    /// </summary>
    const string Failed = "RedGiant could not start. Try again; if it happens again, ask for help.\n\nDetails for whoever helps you:\n";
    /// <summary>
    /// With throwOnError set to true, a missing type stops the class from loading instead of giving
    /// null.
    /// </summary>
    static readonly Type LauncherType = Type.GetType("Launcher, RedGiant", true);
    static readonly Type TextsType = Type.GetType("Texts, RedGiant", true);
    /// <summary>
    /// The "N" format gives 32 hex digits with no dashes, so each test instance gets its own
    /// folder.
    /// </summary>
    readonly string root = Path.Combine(Path.GetTempPath(), "redgiant-" + Guid.NewGuid().ToString("N"));
    // Mono posts a quit to the thread that first used the display: every
    // launcher runs on that one thread, one after the other.
    static readonly BlockingCollection<Action> uiWork = new BlockingCollection<Action>();
    /// <summary>
    /// Created on the UI thread and static, so the thread is made once and shared by all test
    /// instances.
    /// </summary>
    static Control ui;
    object launcher;
    /// <summary>
    /// Set when the current launcher's Application.Run returns. It stays null if the test started
    /// no launcher, so Dispose skips Quit.
    /// </summary>
    ManualResetEvent ended;

    static LauncherTests() {
        // The invariant culture makes texts and numbers English, so "1.0 MB" uses a dot as the
        // decimal separator.
        CultureInfo.DefaultThreadCurrentCulture = CultureInfo.InvariantCulture;
        CultureInfo.DefaultThreadCurrentUICulture = CultureInfo.InvariantCulture;
        string dir = AppDomain.CurrentDomain.BaseDirectory;
        while (!Directory.Exists(Path.Combine(dir, "stubs"))) dir = Path.GetDirectoryName(dir);
        // PATH is prepended with a ':' separator so the stubs are found before the real programs.
        Environment.SetEnvironmentVariable("PATH", Path.Combine(dir, "stubs") + ":" + Environment.GetEnvironmentVariable("PATH"));
    }

    public LauncherTests() {
        Directory.CreateDirectory(Path.Combine(root, "distros"));
        Environment.SetEnvironmentVariable("WSL_DISTROS", Path.Combine(root, "distros"));
        // Only the first instance starts the UI thread. Later tests reuse it, because of the
        // quit-posting noted above.
        if (ui != null) return;
        var ready = new ManualResetEvent(false);
        var thread = new Thread(() => {
            ui = new Control();
            // Reading Handle creates the window on this thread. Without it, ui.Invoke would have
            // no thread to marshal to.
            IntPtr handle = ui.Handle;
            ready.Set();
            // Runs queued work one item at a time until the process ends. IsBackground lets the
            // process exit anyway.
            foreach (Action a in uiWork.GetConsumingEnumerable()) a();
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        ready.WaitOne();
    }

    public void Dispose() {
        // Open boxes are closed first: a modal box still up would keep the UI thread from running
        // Quit.
        foreach (Form box in Boxes()) Dismiss(box);
        if (ended != null && !ended.WaitOne(0)) {
            // Quit is called only if the loop is still running. The wait gives up after 10 s, so
            // Directory.Delete still runs.
            OnUi(() => LauncherType.GetMethod("Quit", Any).Invoke(launcher, null));
            ended.WaitOne(10000);
        }
        Directory.Delete(root, true);
    }

    // The RedGiant distribution's engine, as a shell script.
    void Engine(string script) {
        string bin = Path.Combine(root, "distros/RedGiant/usr/local/bin");
        Directory.CreateDirectory(bin);
        File.WriteAllText(bin + "/redgiant-wsl", "#!/bin/sh\n" + script + "\n");
        // WriteAllText makes a file that cannot be executed, so the launcher could not run the
        // engine without this.
        Process.Start("chmod", "+x " + bin + "/redgiant-wsl").WaitForExit();
    }

    // A shell line that waits until the test has made the file.
    static string WaitFor(string file) { return "while [ ! -e " + file + " ]; do sleep 0.1; done\n"; }

    // The launcher on the UI thread, run as Main runs it.
    void Start(bool background, string script) {
        Engine(script);
        var started = new ManualResetEvent(false);
        ended = new ManualResetEvent(false);
        uiWork.Add(() => {
            // The bool argument goes to the launcher's constructor as the background flag.
            launcher = Activator.CreateInstance(LauncherType, Any, null, new object[] { background }, null);
            // Signalled before Application.Run blocks, so the test can read fields as soon as
            // Start returns.
            started.Set();
            // This blocks the queue loop until the launcher ends, so a later queued launcher
            // cannot start before then.
            Application.Run((ApplicationContext)launcher);
            ended.Set();
        });
        Assert.True(started.WaitOne(10000));
    }

    static Thread RunMain(params string[] args) {
        // Main runs on its own STA thread, like a second program start. The caller Joins the
        // thread to see that it ended.
        var main = new Thread(() => LauncherType.GetMethod("Main", Any).Invoke(null, new object[] { args })) { IsBackground = true };
        main.SetApartmentState(ApartmentState.STA);
        main.Start();
        return main;
    }

    T Field<T>(string name) { return (T)LauncherType.GetField(name, Any).GetValue(launcher); }
    void OnUi(Action a) { ui.Invoke(a); }
    void Click(string item) {
        // First throws if no menu item has exactly this text.
        OnUi(() => Field<NotifyIcon>("tray").ContextMenuStrip.Items.Cast<ToolStripItem>()
            .First(i => i.Text == item).PerformClick());
    }

    /// <summary>
    /// Polls every 50 ms and fails the test once 20 s have passed.
    /// </summary>
    static void Until(Func<bool> done) {
        var clock = Stopwatch.StartNew();
        while (!done()) {
            Assert.True(clock.Elapsed.TotalSeconds < 20, "timed out");
            Thread.Sleep(50);
        }
    }

    static Form[] Boxes() {
        // OpenForms is copied with ToArray before filtering, since boxes may open or close on the
        // UI thread meanwhile.
        return Application.OpenForms.Cast<Form>().ToArray().Where(f => f.GetType().Name == "MessageBoxForm").ToArray();
    }

    // Waits for a message box, dismisses it and gives its text.
    static string Box() {
        Form box = null;
        // The lambda assigns box, so the form found is kept for reading below.
        Until(() => (box = Boxes().FirstOrDefault()) != null);
        string text = (string)box.GetType().GetField("msgbox_text", Any).GetValue(box);
        Dismiss(box);
        return text;
    }

    // Mono drops a box's handle once its modal loop has ended.
    static void Dismiss(Form box) {
        // Close runs on the box's own thread through Invoke.
        box.Invoke(new Action(box.Close));
        Until(() => !box.IsHandleCreated);
    }

    static string Left(double seconds) { return (string)TextsType.GetMethod("Left").Invoke(null, new object[] { seconds }); }

    [Fact]
    public void StepsAndProgressShowOnTheSplash() {
        // Lines with an unknown or missing size are skipped.
        string go = Path.Combine(root, "go");
        // "PROGRESS 0 0" and "PROGRESS 7" are skipped. 1048576 of 10485760 bytes shows as 1.0 MB
        // of 10 MB. After go, 2 s pass before 5242880 bytes (5.0 MB). That is about 4 MB in 2 s,
        // roughly 2 MB/s, so the 5 MB left take a few seconds. The half-done bar reads 500.
        Start(false, "echo 'STEP Fetching the image'\necho 'PROGRESS 0 0 image'\necho 'PROGRESS 7'\n" +
            "echo 'PROGRESS 1048576 10485760 image'\n" + WaitFor(go) + "sleep 2\necho 'PROGRESS 5242880 10485760 image'\nexec sleep 60");
        Label detail = Field<Label>("detail");
        // Speed is timed from when a line is read, which Mono may do late.
        Until(() => detail.Text == "Downloaded 1.0 MB of 10 MB");
        File.WriteAllText(go, "");
        Until(() => detail.Text.StartsWith("Downloaded 5.0 MB of 10 MB · "));
        Assert.EndsWith(" MB/s · less than a minute left", detail.Text);
        Assert.Equal("Fetching the image", Field<Label>("status").Text);
        Assert.Equal(500, Field<ProgressBar>("bar").Value);
        Assert.True(Field<Form>("splash").Visible);
    }

    [Fact]
    public void ReadyHidesTheSplashAndHandsOnTheAddress() {
        Start(false, "echo PORT=7611\necho TOKEN=abc\necho READY\nexec sleep 60");
        Until(() => Field<NotifyIcon>("tray").Text == "RedGiant is running");
        Assert.Equal("http://localhost:7611/#token=abc", Field<string>("url"));
        Assert.False(Field<Form>("splash").Visible);
        // No STEP came: the splash still says what it said at the start.
        Assert.Equal("Starting RedGiant…", Field<Label>("status").Text);
    }

    [Fact]
    public void FailShowsTheReasonAndTheLastOfTheLog() {
        string go = Path.Combine(root, "go");
        // The engine writes 1300 x's and "oops" to stderr and holds at go. Then it prints a TOKEN
        // line and the failure reason.
        Start(false, "{ printf 'x%.0s' $(seq 1300); echo; echo oops; } >&2\n" +
            WaitFor(go) + "echo TOKEN=secret\necho 'FAIL disk full'\nexec sleep 60");
        // Mono may read stderr late: the engine goes on once it is in the log.
        StringBuilder log = Field<StringBuilder>("log");
        Until(() => { lock (log) return log.ToString().Contains("oops"); });
        File.WriteAllText(go, "");
        string text = Box(), head = Failed + "disk full\n";
        Assert.StartsWith(head, text);
        string tail = text.Substring(head.Length);
        // Only the last 1200 characters of the log are shown. The x line is cut, and the masked
        // TOKEN line and the FAIL line both end up in it.
        Assert.Equal(1200, tail.Length);
        Assert.EndsWith("\noops\nTOKEN=…\nFAIL disk full\n", tail);
        Assert.DoesNotContain("secret", text);
        Assert.False(Field<Form>("splash").Visible);
    }

    [Fact]
    public void EngineEndingBeforeReadyIsAFailure() {
        // The engine exits without FAIL, so the reason is empty and the text after Failed starts
        // with "\n".
        Start(false, "exit 3");
        Assert.StartsWith(Failed + "\n", Box());
    }

    [Fact]
    public void NotInstalledWarnsAndEnds() {
        Thread main = RunMain(); // no RedGiant in the distributions folder
        Assert.Equal("RedGiant is not installed correctly on this computer. Install it again with RedGiant-Setup.exe.", Box());
        Assert.True(main.Join(5000), "the program did not end");
        bool first;
        // createdNew is true only if no other holder still has the named mutex open, so Main must
        // have let it go.
        using (var mutex = new Mutex(true, "RedGiant.Launcher", out first))
            if (first) mutex.ReleaseMutex();
        Assert.True(first, "the mutex was kept");
    }

    [Fact]
    public void TrayMenuOpensRestartsAndQuits() {
        string runs = Path.Combine(root, "runs"), ready = Path.Combine(root, "ready");
        // Each start appends "run". The TERM trap appends "stopped". "sleep 60 & wait" lets the
        // shell run the trap at once instead of after a foreground sleep.
        Start(false, "echo run >> " + runs + "\ntrap 'echo stopped >> " + runs + "; exit' TERM\n" +
            WaitFor(ready) + "echo TOKEN=t\necho READY\nsleep 60 & wait");
        Form splash = Field<Form>("splash");
        // Closing the splash hides it but keeps it, so Open can show it again before READY.
        OnUi(splash.Close);
        Assert.False(splash.Visible);
        Assert.False(splash.IsDisposed);
        Click("Open RedGiant");
        Assert.True(splash.Visible);

        File.WriteAllText(ready, "");
        Until(() => Field<string>("url") != null);
        Click("Open RedGiant");
        Assert.Equal("http://localhost:7600/#token=t", Field<string>("url"));

        // The new engine waits, so the old one's end comes before READY.
        File.Delete(ready);
        Process old = Field<Process>("engine");
        Click("Restart");
        Until(() => old.HasExited && File.ReadAllLines(runs).Length == 2);
        Thread.Sleep(1000);
        Assert.Empty(Boxes());

        Click("Quit");
        // Quit hides the tray, ends the loop and stops both engines, so "stopped" is written
        // twice.
        Assert.False(Field<NotifyIcon>("tray").Visible);
        Assert.True(ended.WaitOne(5000), "the loop did not end");
        Until(() => File.ReadAllLines(runs).Count(l => l == "stopped") == 2);
    }

    [Fact]
    public void BackgroundStartShowsNoSplash() {
        // The sleep makes READY come after the background start has been checked.
        Start(true, "sleep 1\necho TOKEN=t\necho READY\nexec sleep 60");
        Assert.False(Field<Form>("splash").Visible);
        Until(() => Field<NotifyIcon>("tray").Text == "RedGiant is running");
        // No PORT line came: the default port.
        Assert.Equal("http://localhost:7600/#token=t", Field<string>("url"));
    }

    [Fact]
    public void ASecondStartOpensTheFirstUnlessInBackground() {
        // The first one started in the background: no splash shown before.
        Start(true, "exec sleep 60");
        // Invoked by reflection to listen for other starts.
        LauncherType.GetMethod("ListenForSignals", Any).Invoke(null, new[] { launcher });
        Form splash = Field<Form>("splash");
        bool? shownOnUi = null;
        // InvokeRequired is false only on the UI thread. This records which thread showed the
        // splash.
        splash.VisibleChanged += delegate { shownOnUi = !ui.InvokeRequired; };
        // Holding the mutex makes each RunMain see a running instance, so it signals the launcher
        // and ends.
        using (var mutex = new Mutex(true, "RedGiant.Launcher")) {
            Assert.True(RunMain("--background").Join(5000));
            Thread.Sleep(500);
            Assert.False(splash.Visible);
            Assert.True(RunMain().Join(5000));
            Until(() => splash.Visible);
            Until(() => shownOnUi != null);
            Assert.True(shownOnUi.Value, "the splash was shown off the UI thread");
            // The mutex was taken on this thread, so it is released here before disposal.
            mutex.ReleaseMutex();
        }
    }

    [Fact]
    public void TimeLeftIsRoundedToMinutesAndHours() {
        // 59 s is under a minute. 170 s is 2.83 min, rounded to 3. 7500 s is 125 min, that is 2 h
        // 5 min.
        Assert.Equal("less than a minute left", Left(59));
        Assert.Equal("about 1 min left", Left(60));
        Assert.Equal("about 3 min left", Left(170));
        Assert.Equal("about 2 h 5 min left", Left(7500));
    }

    [Fact]
    public void ItalianSystemsGetEveryTextInItalian() {
        string[] english = Texts();
        // The new domain has its own copies of the assembly's statics. The texts are computed
        // there under Italian culture without touching this domain's values.
        AppDomain domain = AppDomain.CreateDomain("it", null, AppDomain.CurrentDomain.SetupInformation);
        try {
            domain.DoCallBack(Italian);
            string[] italian = (string[])domain.GetData("texts");
            Assert.Equal("Avvio di RedGiant…", italian[Array.IndexOf(english, "Starting RedGiant…")]);
            // Texts appends its three Left values last, so the final three entries are the Italian
            // time texts.
            Assert.Equal(new[] { "manca meno di un minuto", "mancano circa 3 min", "mancano circa 2 h 5 min" },
                italian.Skip(italian.Length - 3));
            for (int i = 0; i < english.Length; i++)
                if (english[i] != "RedGiant") Assert.NotEqual(english[i], italian[i]);
        } finally {
            AppDomain.Unload(domain);
        }
    }

    static string[] Texts() {
        // Every public static property of Texts, then Left for 30, 180 and 7500 s.
        return TextsType.GetProperties().Select(p => (string)p.GetValue(null))
            .Concat(new[] { Left(30), Left(180), Left(7500) }).ToArray();
    }
    static void Italian() {
        // Runs in the Italian domain through DoCallBack. The result comes back with SetData and is
        // read by GetData.
        Thread.CurrentThread.CurrentUICulture = new CultureInfo("it-IT");
        AppDomain.CurrentDomain.SetData("texts", Texts());
    }
}
