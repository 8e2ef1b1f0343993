/*
 * Runs the launcher's Main in this process through Ui, each test with a fresh RAGE_DATA folder,
 * and checks owner commands, the voice-terms marker, the licence check, a service that never
 * listens, and a full agreed start. The full start waits for the browser log to name the service
 * origin, probes /health, takes and contends for replay hotkeys, then sends --quit from the test
 * thread and waits until the port stops answering.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

public class ServiceTests
{
    // Another program holding a hotkey, through the same stand-in.
    [DllImport("libwinapi.so")] static extern bool RegisterHotKey(IntPtr h, int id, uint mods, uint vk);

    /// <summary>
    /// A new random folder name under the temp path that is not created here, so tests do not share
    /// launcher data.
    /// </summary>
    static string Data() { return Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")); }

    static string Get(string url, string method = "GET")
    {
        // Any method other than GET becomes an upload with an empty body, which WebClient sends as
        // POST.
        using (var wc = new WebClient()) return method == "GET" ? wc.DownloadString(url) : wc.UploadString(url, "");
    }

    internal static bool Eventually(Func<bool> done)
    {
        // Polls up to 100 times, 100 ms apart, so about ten seconds; a WebException counts as not
        // done yet, so a service that is still starting does not fail the check.
        for (int i = 0; i < 100; i++) { try { if (done()) return true; } catch (WebException) { } Thread.Sleep(100); }
        return false;
    }

    [Fact]
    public void OwnerCommandsShowTheServiceOutput()
    {
        using (Ui.Env("RAGE_DATA", Data()))
        {
            Assert.Equal(new[] { "amy: founder" }, Ui.Run(Ui.Close, "--grant-founder", "amy"));
            Assert.Equal(new[] { "bob is not a founder." }, Ui.Run(Ui.Close, "--revoke-founder", "bob"));
            // --background is not taken as the account name, so the launcher asks for one.
            Assert.StartsWith("Add the account name after --grant-admin.", Ui.Run(Ui.Close, "--grant-admin", "--background").Single());
            // A service that writes much to standard error before it closes standard output.
            using (Ui.Swap(Path.Combine(Ui.Root, "platform", "server.mjs"), "process.stderr.write('warning\\n'.repeat(10000)); console.log('done');"))
                Assert.StartsWith("done", Ui.Run(Ui.Close, "--grant-admin", "amy").Single());
        }
    }

    [Fact]
    public void DecliningOrBackgroundStartWritesNoMarker()
    {
        string data = Data();
        using (Ui.Env("RAGE_DATA", data))
        {
            Assert.Empty(Ui.Run(Ui.Close, "--background"));
            // Without --background the voice-terms window appears, and declining must end Main
            // with that window as the only one shown.
            Assert.Equal(new[] { "RageMate Live 11 | Voice model terms" }, Ui.Run(Ui.Click("Decline and exit")));
        }
        // Checked after both runs, so neither a background start nor a decline may leave the
        // acceptance marker.
        Assert.False(File.Exists(Path.Combine(data, "voice-terms.accepted")));
    }

    [Fact]
    public void IncompleteLicenceIsRefused()
    {
        string licence = Path.Combine(Ui.Root, "neural", "supertonic", "LICENSE");
        // Dropping the Attachment A text from the licence file is enough for the launcher to
        // refuse it before any service starts.
        using (Ui.Swap(licence, File.ReadAllText(licence).Replace("Attachment A", "")))
        using (Ui.Env("RAGE_DATA", Data()))
            Assert.Equal(new[] { "The Supertonic licence is incomplete. Extract the full RageMate download again." }, Ui.Run(Ui.Close));
    }

    [Fact]
    public void ServiceThatNeverAnswersIsReported()
    {
        // A service script that exits at once leaves nothing listening, so the last window after
        // agreeing reports the port taken from RAGE_PORT.
        using (Ui.Swap(Path.Combine(Ui.Root, "platform", "server.mjs"), "process.exit(0);"))
        using (Ui.Env("RAGE_DATA", Data()))
        using (Ui.Env("RAGE_PORT", "47311"))
            Assert.StartsWith("The local service did not start on port 47311.", Ui.Run(Ui.Click("I agree")).Last());
    }

    [Fact]
    public void AgreedStartRunsTheServiceInItsJobUntilQuit()
    {
        string data = Data(), log = Path.GetTempFileName();
        using (Ui.Env("RAGE_DATA", data))
        using (Ui.Env("RAGE_PORT", "47411"))
        using (Ui.Env("RAGE_BROWSER_LOG", log))
        {
            // Main does not return until --quit, so it runs on a task and its window texts are
            // read from run.Result at the end.
            var run = Task.Run(() => Ui.Run(Ui.Click("I agree")));
            string origin = "http://127.0.0.1:47411";
            // The browser log naming the origin marks the point where the service is up.
            Assert.True(Eventually(() => File.ReadAllText(log).Contains("--app=" + origin)));
            Assert.True(File.Exists(Path.Combine(data, "voice-terms.accepted")));
            Assert.Contains("\"ok\":true", Get(origin + "/health"));
            // Replay hotkey: a free key is taken, one held elsewhere sends BUSY.
            Get(origin + "/replay?key=Ctrl+F9", "POST");
            // Ctrl+F9 is MOD_CONTROL 0x2 with VK_F9 0x78; once the service holds it, registering
            // it here must fail.
            Assert.True(Eventually(() => !RegisterHotKey(new IntPtr(7), 1, 0x2, 0x78)));
            // Alt+F10, MOD_ALT 0x1 with VK_F10 0x79, is taken here first, so the service's own
            // attempt must report BUSY on /input.
            Assert.True(RegisterHotKey(new IntPtr(7), 2, 0x1, 0x79));
            Get(origin + "/replay?key=Alt+F10", "POST");
            Assert.True(Eventually(() => Get(origin + "/input").Contains("BUSY")));
            // --quit opens no window, so it is called directly on the test thread rather than
            // through Run.
            Ui.Main("--quit");
            Assert.Equal("RageMate Live 11 | Voice model terms", run.Result.First());
            // The service counts as stopped once /health throws a WebException.
            Assert.True(Eventually(() => { try { Get(origin + "/health"); return false; } catch (WebException) { return true; } }));
        }
    }
}
