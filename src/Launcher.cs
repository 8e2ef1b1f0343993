/*
 * Starts a bundled local service inside a Windows job object and keeps it running from a tray icon
 * until the user quits. Main returns early in four cases: an HTTPS connect address only opens a
 * browser, missing service files or --update open the updater, owner commands run the service once
 * and show its output, and --quit signals a named event. Otherwise a per-folder mutex keeps a
 * single running instance, and later launches reopen the recorded origin. The first instance
 * checks licence acceptance, picks a port, starts the service and polls its health URL for a fresh
 * instance id. It then runs a message loop whose timer acts on flags set by the service's output
 * lines and watches for quit or exit.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Collections;
using System.Drawing;
using System.Net;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using System.Security.Cryptography;
using System.Text;

static class Launcher
{
    /// <summary>
    /// Used when RAGE_PORT is unset and also when ChoosePort rejects the given value.
    /// </summary>
    const string DefaultPort = "47183";
    const string DefaultProfile = "";
    /// <summary>
    /// The service process, shared by the output handler, the UI timer and the finally block in
    /// Main.
    /// </summary>
    static Process host;
    /// <summary>
    /// Set to 1 on the output-reading thread and swapped back to 0 by the UI timer, so each request
    /// line opens the updater once.
    /// </summary>
    static int showUpdate;

    /// <summary>
    /// Native layout: SetInformationJobObject receives
    /// Marshal.SizeOf(Limits) as the length, so field order and sizes must match the native basic
    /// job limit structure, with UIntPtr fields sized by the process bitness.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct Basic
    {
        public long perProcessTime, perJobTime;
        public uint flags;
        public UIntPtr min, max;
        public uint count;
        public UIntPtr affinity;
        public uint priority;
        public uint scheduling;
    }

    /// <summary>
    /// Extended job limit layout; only basic.flags is ever set, and every other field stays zero.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct Limits
    {
        public Basic basic;
        public ulong readOps, writeOps, otherOps, readBytes, writeBytes, otherBytes;
        public UIntPtr processMemory, jobMemory, peakProcessMemory, peakJobMemory;
    }

    /// <summary>
    /// Created in Main and closed in its finally block; closing it ends the service through the
    /// kill-on-close flag.
    /// </summary>
    static IntPtr job;

    [DllImport("kernel32.dll")]
    static extern IntPtr CreateJobObject(IntPtr attrs, string name);

    [DllImport("kernel32.dll")]
    static extern bool SetInformationJobObject(IntPtr h, int info, ref Limits v, int length);

    [DllImport("kernel32.dll")]
    static extern bool AssignProcessToJobObject(IntPtr h, IntPtr proc);

    [DllImport("kernel32.dll")]
    static extern bool CloseHandle(IntPtr h);

    /// <summary>
    /// Tries each relative path across all roots before moving to the next path, so the first
    /// listed browser wins in any root. Null means use the shell default, either because
    /// RAGE_BROWSER is "default" in any case or because nothing was found; unset root variables are
    /// skipped.
    /// </summary>
    static string FindBrowser()
    {
        string env = Environment.GetEnvironmentVariable("RAGE_BROWSER");
        if (string.Equals(env, "default", StringComparison.OrdinalIgnoreCase)) return null;
        string[] roots = {
            Environment.GetEnvironmentVariable("ProgramFiles(x86)"),
            Environment.GetEnvironmentVariable("ProgramFiles"),
            Environment.GetEnvironmentVariable("LOCALAPPDATA")
        };
        string[] rel = {
            @"Microsoft\Edge\Application\msedge.exe",
            @"Google\Chrome\Application\chrome.exe"
        };
        foreach (string file in rel)
            foreach (string r in roots)
                if (!string.IsNullOrEmpty(r))
                {
                    string candidate = Path.Combine(r, file);
                    if (File.Exists(candidate)) return candidate;
                }
        return null;
    }

    /// <summary>
    /// Opens the origin as an app-mode window of the found browser; if none is found or starting it
    /// throws, the shell opens the URL in the default handler.
    /// </summary>
    static void Open(string origin)
    {
        string browser = FindBrowser();
        if (browser != null)
        {
            try { Process.Start(new ProcessStartInfo(browser, "--app=\"" + origin + "\" --window-size=1360,900") { UseShellExecute = false }); return; }
            catch (Exception) { }
        }
        Process.Start(new ProcessStartInfo(origin) { UseShellExecute = true });
    }

    [STAThread]
    static void Main(string[] args)
    {
        Application.EnableVisualStyles();

        // A set connect address bypasses the local service entirely: only absolute https URLs are
        // opened, anything else shows an error, and the launcher exits either way.
        string connectUrl = Environment.GetEnvironmentVariable("RAGE_CONNECT_URL");
        if (!string.IsNullOrEmpty(connectUrl))
        {
            Uri uri;
            if (Uri.TryCreate(connectUrl, UriKind.Absolute, out uri) && uri.Scheme == Uri.UriSchemeHttps)
                Open(uri.ToString());
            else
                MessageBox.Show("RAGE_CONNECT_URL requires an HTTPS address.");
            return;
        }

        string root = AppDomain.CurrentDomain.BaseDirectory;
        // Only a preference: ChoosePort validates or moves it, while the second-instance branch
        // uses it unchanged as a fallback origin.
        string port = Environment.GetEnvironmentVariable("RAGE_PORT") ?? DefaultPort;

        // An explicit --update, or a missing service script or runtime, sends the user to the
        // updater instead of starting anything.
        if (Array.IndexOf(args, "--update") >= 0 || !File.Exists(Path.Combine(root, "platform", "server.mjs")) || !File.Exists(Path.Combine(root, "runtime", "node.exe")))
        {
            Updates.ShowUpdates(true);
            return;
        }

        // Owner commands are checked before the single-instance mutex, so they neither need nor
        // take it.
        if (OwnerCommand(args, root, DefaultProfile)) return;

        // The key comes from the install folder, so copies in different folders get separate
        // mutexes, quit events and origin files.
        string key = InstanceKey(root);
        string quitName = @"Local\RageMatePlatform.Quit." + key;
        // Only signals the running instance's event; if none exists, OpenExisting throws and the
        // launch ends quietly.
        if (Array.IndexOf(args, "--quit") >= 0)
        {
            try
            {
                using (var wake = EventWaitHandle.OpenExisting(quitName)) wake.Set();
            }
            catch (WaitHandleCannotBeOpenedException) { }
            return;
        }

        bool silentStart = Array.IndexOf(args, "--background") >= 0;
        bool created;
        // Owning the mutex for the whole block marks this process as the folder's running
        // instance; created is false when another process already holds the name.
        using (var already = new Mutex(true, @"Local\RageMatePlatform." + key, out created))
        {
            if (!created)
            {
                // A second launch reopens the origin recorded in the temp file, or the preferred
                // port when the file is absent or blank; background launches do nothing.
                if (!silentStart)
                {
                    string active = null;
                    try { active = File.ReadAllText(OriginFile(key)).Trim(); }
                    catch (FileNotFoundException) { }
                    Open(string.IsNullOrEmpty(active) ? "http://127.0.0.1:" + port : active);
                }
                return;
            }
            try
            {
                // Declining, or a background launch with no recorded acceptance, ends startup
                // before any port is chosen or process started.
                if (!AcceptVoiceTerms(root, silentStart)) return;
                bool moved;
                string chosen = ChoosePort(port, out moved);
                string origin = "http://127.0.0.1:" + chosen;
                // Lets later launches reopen this origin; if writing throws an IOException, they
                // fall back to the preferred port.
                try { File.WriteAllText(OriginFile(key), origin); } catch (IOException) { }
                // New on each launch; the health check requires the response to contain it, so
                // another server answering on the port is not taken for this service.
                string instance = Guid.NewGuid().ToString("N");
                var info = new ProcessStartInfo(Path.Combine(root, "runtime", "node.exe"), "\"" + Path.Combine(root, "platform", "server.mjs") + "\"")
                {
                    WorkingDirectory = root,
                    CreateNoWindow = true,
                    UseShellExecute = false
                };
                info.EnvironmentVariables["RAGE_ROOT"] = root;
                info.EnvironmentVariables["RAGE_PORT"] = chosen;
                info.EnvironmentVariables["RAGE_INSTANCE"] = instance;
                info.EnvironmentVariables["RAGE_ORIGIN"] = origin;
                info.EnvironmentVariables["RAGE_BIND"] = "127.0.0.1";
                // RAGE_DATA is set only when a profile name is configured and the user has not set
                // RAGE_DATA; otherwise any inherited value passes through.
                if (DefaultProfile.Length > 0 && string.IsNullOrEmpty(Environment.GetEnvironmentVariable("RAGE_DATA")))
                    info.EnvironmentVariables["RAGE_DATA"] = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), DefaultProfile);

                // Own the service in a Job, so it ends when this launcher closes the job.
                job = CreateJobObject(IntPtr.Zero, null);
                var limits = new Limits();
                limits.basic.flags = 0x2000; // the job ends its processes when it closes
                // Class 9 is the extended limit information class that Limits mirrors; a failure
                // here aborts before the service starts.
                if (job == IntPtr.Zero || !SetInformationJobObject(job, 9, ref limits, Marshal.SizeOf(typeof(Limits))))
                    throw new IOException("Windows could not create the companion background job.");

                info.RedirectStandardOutput = true;
                info.EnvironmentVariables["RAGE_UPDATER"] = "native";
                info.RedirectStandardInput = true;
                info.EnvironmentVariables["RAGE_HOTKEY"] = "1";
                info.EnvironmentVariables["RAGE11_SPEECH"] = "1";
                // Keys are copied first because removing entries while enumerating the collection
                // would throw; variables with two vendor prefixes and three RAGE11 flags are
                // withheld from the service.
                foreach (string leaked in new ArrayList(info.EnvironmentVariables.Keys))
                    if (leaked.StartsWith("STRIPE_") || leaked.StartsWith("CLOUDFLARE_") || leaked == "RAGE11_ISOLATED" || leaked == "RAGE11_FEATURES" || leaked == "RAGE11_QA_ADULT") info.EnvironmentVariables.Remove(leaked);
                string replayKey = null;
                host = Process.Start(info);
                // Runs on a background thread for each line and only swaps values into shared
                // fields for the UI timer. A line "REPLAY abc" stores "abc", the text after the
                // 7-character prefix; a newer line replaces any value not yet taken.
                host.OutputDataReceived += delegate(object sender, DataReceivedEventArgs line)
                {
                    if (line.Data != null && line.Data.StartsWith("REPLAY "))
                        Interlocked.Exchange(ref replayKey, line.Data.Substring(7));
                    if (line.Data == "RAGEMATE_OPEN_UPDATER")
                        Interlocked.Exchange(ref showUpdate, 1);
                };
                host.BeginOutputReadLine();
                // If attaching fails, startup aborts and the finally block kills the process.
                if (!AssignProcessToJobObject(job, host.Handle))
                    throw new IOException("Windows could not attach the companion process.");

                bool ready = false;
                // Polls up to 80 times with 125 ms pauses, about 10 seconds plus request time, and
                // stops early if the service exits. Clearing the proxy keeps loopback requests
                // direct, and a refused connection throws WebException and counts as not ready.
                for (int i = 0; i < 80 && !host.HasExited; i++)
                {
                    try { using (var wc = new WebClient()) { wc.Proxy = null; ready = wc.DownloadString(origin + "/health").Contains(instance); } }
                    catch (WebException) { }
                    if (ready) break;
                    Thread.Sleep(125);
                }
                // The moved-port note appears only when ChoosePort skipped the preferred port.
                if (!ready)
                    throw new IOException("The local service did not start on port " + chosen + ". Check that the folder is fully extracted, then try again." + (moved ? " (Port " + port + " was busy, so Rage Mate moved to " + chosen + ".)" : ""));

                using (var tray = new NotifyIcon())
                {
                    tray.Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
                    tray.Text = "RageMate Live 11 · companion service";
                    tray.Visible = true;
                    var menu = new ContextMenuStrip();
                    menu.Items.Add("Open RageMate Live 11", null, delegate { Open(origin); });
                    menu.Items.Add("Check for updates", null, delegate { Updates.ShowUpdates(false); });
                    // ExitThread ends Application.Run below, which leads into the tray cleanup and
                    // then the finally block.
                    menu.Items.Add("Quit Rage Mate", null, delegate { Application.ExitThread(); });
                    tray.ContextMenuStrip = menu;
                    tray.DoubleClick += delegate { Open(origin); };
                    if (!silentStart) Open(origin);

                    // A launch with --quit signals this event to close us.
                    using (var stop = new EventWaitHandle(false, EventResetMode.AutoReset, quitName))
                    using (var replay = new ReplayKey(host))
                    using (var watch = new System.Windows.Forms.Timer())
                    {
                        watch.Interval = 500;
                        // Every 500 ms on the UI thread, hands over any pending replay key, which
                        // is null when none arrived, and opens the updater if requested.
                        watch.Tick += delegate
                        {
                            replay.Update(Interlocked.Exchange(ref replayKey, null));
                            if (Interlocked.Exchange(ref showUpdate, 0) == 1) Updates.ShowUpdates(false);
                            // Quit is tested without blocking and before exit, so a requested quit
                            // never shows the stopped-service message.
                            if (stop.WaitOne(0))
                            {
                                watch.Stop();
                                Application.ExitThread();
                            }
                            else if (host.HasExited)
                            {
                                watch.Stop();
                                MessageBox.Show("The companion service stopped. Reopen Rage Mate to recover your saved account and conversation.");
                                Application.ExitThread();
                            }
                        };
                        watch.Start();
                        // Runs with no main form; the tray and timer keep the loop going until
                        // ExitThread.
                        Application.Run();
                    }
                    tray.Visible = false;
                    menu.Dispose();
                }
            }
            catch (Exception ex)
            {
                // Any startup or runtime error is shown once, and the finally block still cleans
                // up.
                MessageBox.Show(ex.Message, "Rage Mate");
            }
            finally
            {
                // Deleting the origin file stops later launches from reopening a dead address.
                try { File.Delete(OriginFile(key)); }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
                if (host != null)
                {
                    // InvalidOperationException covers a process that is already gone.
                    try { if (!host.HasExited) host.Kill(); } catch (InvalidOperationException) { }
                    host.Dispose();
                }
                // Closing the job also ends any process still assigned to it.
                if (job != IntPtr.Zero) CloseHandle(job);
            }
        }
    }

    /// <summary>
    /// Returns true whenever an owner command is present, whether it ran, lacked an account name or
    /// failed, so Main stops. Only the first command in list order is used: "--grant-admin bob
    /// --grant-founder amy" runs --grant-founder for amy. Quotes are stripped from the account
    /// before it is quoted into the command line.
    /// </summary>
    static bool OwnerCommand(string[] args, string root, string profile)
    {
        string[] commands = { "--grant-founder", "--revoke-founder", "--grant-admin" };
        string command = null;
        foreach (string c in commands) if (Array.IndexOf(args, c) >= 0) { command = c; break; }
        if (command == null) return false;
        int index = Array.IndexOf(args, command);
        // A next argument starting with -- counts as missing, so a command at the end or followed
        // by another flag shows the usage example.
        if (index + 1 >= args.Length || args[index + 1].StartsWith("--"))
        {
            MessageBox.Show("Add the account name after " + command + ".\r\n\r\nExample:\r\nRageMate.exe " + command + " yourname", "Rage Mate");
            return true;
        }
        string account = args[index + 1];
        var info = new ProcessStartInfo(Path.Combine(root, "runtime", "node.exe"), "\"" + Path.Combine(root, "platform", "server.mjs") + "\" " + command + " \"" + account.Replace("\"", "") + "\"")
        {
            WorkingDirectory = root,
            CreateNoWindow = true,
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };
        info.EnvironmentVariables["RAGE_ROOT"] = root;
        if (profile.Length > 0 && string.IsNullOrEmpty(Environment.GetEnvironmentVariable("RAGE_DATA")))
            info.EnvironmentVariables["RAGE_DATA"] = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), profile);
        try
        {
            using (var process = Process.Start(info))
            {
                // ReadToEnd returns only once the process closes that stream, so both reads finish
                // before the bounded wait. Standard error is read alongside, so a service that fills
                // it before closing standard output isn't left blocked.
                var errorRead = process.StandardError.ReadToEndAsync();
                string output = process.StandardOutput.ReadToEnd();
                string error = errorRead.Result;
                process.WaitForExit(20000);
                // An empty result shows a fallback text, and a nonzero exit code shows a warning
                // icon.
                string result = (output + "\r\n" + error).Trim();
                if (result.Length == 0) result = "No response from the service.";
                MessageBox.Show(result, "Rage Mate", MessageBoxButtons.OK, process.ExitCode == 0 ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show("Could not run " + command + ": " + ex.Message, "Rage Mate");
        }
        return true;
    }

    /// <summary>
    /// Returns true when a marker file starts with the SHA-256 of the exact agreement text now
    /// shown, so any change to the licence file or wording asks again. A missing licence, or one
    /// lacking the three section markers, throws, and Main shows the error. Background launches
    /// never show the dialog.
    /// </summary>
    static bool AcceptVoiceTerms(string root, bool background)
    {
        string licence = Path.Combine(root, "neural", "supertonic", "LICENSE");
        string full = File.ReadAllText(licence);
        if (!full.Contains("5. Use-based restrictions") || !full.Contains("Attachment A") || !full.Contains("Use Restrictions"))
            throw new IOException("The Supertonic licence is incomplete. Extract the full RageMate download again.");
        string terms = "RageMate voice model agreement\r\n\r\nRageMate includes the Supertonic voice model. As a condition of using it, you agree to comply with the BigScience Open RAIL-M License below. Section 5 and every use restriction in Attachment A are binding terms of this agreement and apply to you and anyone you allow to use the model or its derivatives. You must require those users to comply too. You may not use or distribute the model in violation of these restrictions.\r\n\r\nThe full licence is also included in neural\\supertonic\\LICENSE in the app folder. Declining closes the app without changing your account.\r\n\r\n" + full;
        string fingerprint;
        // Uppercase hex of the hash, 64 characters with the dashes removed.
        using (var crypto = SHA256.Create()) fingerprint = BitConverter.ToString(crypto.ComputeHash(Encoding.UTF8.GetBytes(terms))).Replace("-", "");
        string data = Environment.GetEnvironmentVariable("RAGE_DATA");
        // Uses RAGE_DATA when set, otherwise a profile folder or a fixed folder name under local
        // application data.
        if (string.IsNullOrEmpty(data)) data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), DefaultProfile.Length > 0 ? DefaultProfile : "Rage Mate Platform");
        string marker = Path.Combine(data, "voice-terms.accepted");
        // Only the fingerprint and its newline are compared; the timestamp after them is not
        // checked.
        if (File.Exists(marker) && File.ReadAllText(marker).StartsWith(fingerprint + "\n", StringComparison.Ordinal)) return true;
        if (background) return false;
        using (var form = new Form())
        {
            form.Text = "RageMate Live 11 | Voice model terms";
            form.StartPosition = FormStartPosition.CenterScreen;
            form.Font = new Font("Segoe UI", 10);
            form.ClientSize = new Size(720, 535);
            form.MinimumSize = new Size(510, 395);
            form.BackColor = Color.FromArgb(13, 21, 31);
            form.ForeColor = Color.White;
            form.Padding = new Padding(20);
            var heading = new Label { Dock = DockStyle.Top, Text = "Review the Supertonic voice licence", Height = 46, Font = new Font("Segoe UI", 15, FontStyle.Bold) };
            var sourceText = new RichTextBox { Dock = DockStyle.Fill, ReadOnly = true, DetectUrls = false, Text = terms, BackColor = Color.FromArgb(24, 36, 49), ForeColor = Color.White, BorderStyle = BorderStyle.None, WordWrap = true };
            var actions = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 58, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(0, 10, 0, 0) };
            var agree = new Button { Text = "I agree", Width = 132, Height = 40, BackColor = Color.FromArgb(79, 224, 242), ForeColor = Color.Black, FlatStyle = FlatStyle.Flat, DialogResult = DialogResult.OK };
            var decline = new Button { Text = "Decline and exit", Width = 164, Height = 40, FlatStyle = FlatStyle.Flat, DialogResult = DialogResult.Cancel };
            actions.Controls.Add(agree); actions.Controls.Add(decline);
            // Adding the Fill control first lets the later top and bottom controls claim their
            // edges before the text box fills the rest.
            form.Controls.Add(sourceText); form.Controls.Add(heading); form.Controls.Add(actions);
            // Escape or closing the window counts as decline, because only an OK result accepts.
            form.CancelButton = decline; form.ActiveControl = sourceText;
            if (form.ShowDialog() != DialogResult.OK) return false;
        }
        // The data folder is created only after agreement, and the marker stores the fingerprint,
        // a newline and the UTC time.
        Directory.CreateDirectory(data);
        File.WriteAllText(marker, fingerprint + "\n" + DateTime.UtcNow.ToString("o"));
        return true;
    }

    /// <summary>
    /// Trailing backslashes are dropped and the path is lowercased, so "C:\App\" and "c:\app" give
    /// the same key: the first 6 SHA-1 bytes as 12 hex characters.
    /// </summary>
    static string InstanceKey(string root)
    {
        using (SHA1 sha = SHA1.Create())
        {
            byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(root.TrimEnd('\\').ToLowerInvariant()));
            return BitConverter.ToString(hash, 0, 6).Replace("-", "");
        }
    }
    /// <summary>
    /// Per-folder file in the user's temp folder that holds the running origin.
    /// </summary>
    static string OriginFile(string key)
    {
        return Path.Combine(Path.GetTempPath(), "RageMate-" + key + ".origin");
    }
    /// <summary>
    /// Tests a port by briefly listening on loopback; any failure, including the port being in use,
    /// counts as busy.
    /// </summary>
    static bool PortFree(int port)
    {
        try
        {
            var l = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, port);
            l.Start();
            l.Stop();
            return true;
        }
        catch (Exception) { return false; }
    }
    /// <summary>
    /// Non-numeric values and values outside 1024 to 65535 fall back to the default. It tries the
    /// start port, then up to 40 following ports below 65535: if 47183 is busy and 47184 is free,
    /// it returns "47184" with moved true. It throws when all of them are busy.
    /// </summary>
    static string ChoosePort(string preferred, out bool moved)
    {
        moved = false;
        int start;
        if (!int.TryParse(preferred, out start) || start < 1024 || start > 65535) start = int.Parse(DefaultPort);
        if (PortFree(start)) return start.ToString();
        for (int port = start + 1; port <= start + 40 && port < 65535; port++)
            if (PortFree(port)) { moved = true; return port.ToString(); }
        throw new IOException("No free local port between " + start + " and " + (start + 40) + ". Close the program using it, or set RAGE_PORT to a free port.");
    }
}
