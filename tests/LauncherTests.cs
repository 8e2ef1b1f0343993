/*
 * Runs the launcher with a non-HTTPS then an HTTPS RAGE_CONNECT_URL; only the first shows a
 * message box, and only the second reaches the browser log.
 */
using System.IO;
using Xunit;

public class LauncherTests
{
    [Fact]
    public void ConnectUrlOpensOnlyHttpsAddresses()
    {
        string log = Path.GetTempFileName();
        using (Ui.Env("RAGE_BROWSER_LOG", log))
        {
            using (Ui.Env("RAGE_CONNECT_URL", "http://x"))
                Assert.Equal(new[] { "RAGE_CONNECT_URL requires an HTTPS address." }, Ui.Run(Ui.Close));
            using (Ui.Env("RAGE_CONNECT_URL", "https://example.test/app"))
                Assert.Empty(Ui.Run(Ui.Close));
        }
        // Pause before reading what the browser launch writes.
        System.Threading.Thread.Sleep(500);
        Assert.Equal("--app=https://example.test/app --window-size=1360,900", File.ReadAllText(log).Trim());
    }
}
