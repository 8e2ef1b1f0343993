using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Windows.Forms;
using Xunit;

public class UpdatesTests
{
    [Fact]
    public void CompareOrdersBuildsByDateThenLiveNumber()
    {
        // The date decides first, so a later day wins whatever the live number.
        Assert.True(Updates.Compare("2026.12.17.live11", "2026.12.16.live11") > 0);
        // live100 must beat live11, so the live number is compared as a number: as text, "100"
        // sorts before "11".
        Assert.True(Updates.Compare("2026.12.16.live100", "2026.12.16.live11") > 0);
        Assert.Equal(0, Updates.Compare("2026.12.16.live11", "2026.12.16.live11"));
    }

    [Fact]
    public void VerifyNeedsBothSizeAndHash()
    {
        string file = Path.GetTempFileName();
        File.WriteAllText(file, "setup");
        string hash;
        // Lowercase hex with no dashes, the form in which the package's sha256 is given here.
        using (var sha = SHA256.Create()) hash = System.BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(file))).Replace("-", "").ToLowerInvariant();
        // "setup" is 5 bytes in UTF-8, so size 5 is the match and 6 is not.
        Assert.True(Updates.Verify(file, new Updates.Package { size = 5, sha256 = hash }));
        Assert.False(Updates.Verify(file, new Updates.Package { size = 6, sha256 = hash }));
        // Replaces every copy of the first hex digit with another digit, so the size still matches
        // while the hash does not.
        Assert.False(Updates.Verify(file, new Updates.Package { size = 5, sha256 = hash.Replace(hash[0], hash[0] == 'a' ? 'b' : 'a') }));
    }

    /// <summary>Starts the stand-in release server with args and waits until it listens.</summary>
    static Process Serve(params string[] args)
    {
        // UseShellExecute must be false for standard output to be redirected.
        var server = Process.Start(new ProcessStartInfo("node", "\"" + Path.Combine(Ui.Stubs, "release-server.mjs") + "\" " + string.Join(" ", args)) { UseShellExecute = false, RedirectStandardOutput = true });
        // Blocks until the server prints its ready line, so no update check starts before it
        // listens.
        Assert.StartsWith("release server ready", server.StandardOutput.ReadLine());
        return server;
    }

    /// <summary>Runs `RageMate.exe --update` (or, not standalone, the tray's "Check for updates") against
    /// a server started with args, pressing the action button each time it is enabled, presses times,
    /// then closing; returns the status texts shown.</summary>
    static List<string> Update(bool standalone, int presses, params string[] args)
    {
        var shown = new List<string>();
        using (var server = Serve(args))
            try
            {
                // Standalone runs Main with --update; otherwise the tray's update window is shown
                // and a message loop runs on the last open form until it closes.
                Ui.Run(f =>
                {
                    var timer = new System.Windows.Forms.Timer { Interval = 100 };
                    // Expects exactly one Label in the window, and treats the first button not
                    // labelled Cancel as the action.
                    var status = f.Controls.OfType<Label>().Single();
                    var action = f.Controls.OfType<Button>().First(b => b.Text != "Cancel");
                    // Disposing the timer with the window stops ticks on a closed form.
                    f.FormClosed += delegate { timer.Dispose(); };
                    timer.Tick += delegate
                    {
                        // Records a status only when it changes, so each text appears once per
                        // run.
                        if (shown.LastOrDefault() != status.Text) shown.Add(status.Text);
                        // Each tick with the button enabled spends one press; with presses 2, the
                        // first two enabled ticks click, and on the third the count is spent, so
                        // the else branch closes the window.
                        if (action.Enabled && presses-- > 0) action.PerformClick();
                        else if (action.Enabled || action.Text == "Up to date") f.Close();
                    };
                    timer.Start();
                }, standalone ? () => Ui.Main("--update") : (Action)(() => { Updates.ShowUpdates(false); Application.Run(Application.OpenForms.Cast<Form>().Last()); }));
            }
            finally { server.Kill(); server.WaitForExit(); }
        // Reached after the server is killed and waited for, so no server outlives the test.
        return shown;
    }

    [Fact]
    public void NewerReleaseIsDownloadedVerifiedAndStarted()
    {
        string log = Path.GetTempFileName();
        using (Ui.Env("RAGE_SETUP_LOG", log))
        {
            var shown = Update(true, 2, "--build", "2026.12.17.live11");
            Assert.Contains(shown, s => s.StartsWith("RageMate 5.0.2.live11 is available."));
            Assert.Contains(shown, s => s.StartsWith("SHA-256 verified."));
            Assert.True(ServiceTests.Eventually(() => File.ReadAllText(log).Contains("RAGE-MATE-Setup-5.0.2.live11.exe")));
        }
    }

    [Fact]
    public void WrongHashOrBadMetadataIsRefused()
    {
        // One press starts the download, and the last status is the refusal.
        Assert.Equal("Installer size or SHA-256 mismatch. Setup was blocked.", Update(true, 1, "--wrong", "sha256").Last());
        Assert.Equal("Unexpected installer type or size.", Update(true, 1, "--wrong", "size").Last());
        // No press is needed: bad metadata is reported without any click.
        Assert.Equal("Invalid release metadata.", Update(true, 0, "--version", "5.0.2.live12").Last());
    }

    [Fact]
    public void EqualBuildIsOfferedOnlyStandaloneAndOlderNever()
    {
        // The same build is offered when run standalone but not from the tray, and an older build
        // is not offered in either case.
        Assert.StartsWith("RageMate 5.0.2.live11 is available.", Update(true, 0, "--build", "2026.12.16.live11").Last());
        Assert.Equal("Live 11 is up to date.", Update(false, 0, "--build", "2026.12.16.live11").Last());
        Assert.Equal("Live 11 is up to date.", Update(true, 0, "--build", "2026.12.15.live11").Last());
    }
}
