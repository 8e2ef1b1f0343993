using System.IO;
using System.Security.Cryptography;
using Xunit;

public class UpdatesTests
{
    [Fact]
    public void CompareOrdersBuildsByDateThenLiveNumber()
    {
        Assert.True(Updates.Compare("2026.12.17.live11", "2026.12.16.live11") > 0);
        Assert.True(Updates.Compare("2026.12.16.live100", "2026.12.16.live11") > 0);
        Assert.Equal(0, Updates.Compare("2026.12.16.live11", "2026.12.16.live11"));
    }

    [Fact]
    public void VerifyNeedsBothSizeAndHash()
    {
        string file = Path.GetTempFileName();
        File.WriteAllText(file, "setup");
        string hash;
        using (var sha = SHA256.Create()) hash = System.BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(file))).Replace("-", "").ToLowerInvariant();
        Assert.True(Updates.Verify(file, new Updates.Package { size = 5, sha256 = hash }));
        Assert.False(Updates.Verify(file, new Updates.Package { size = 6, sha256 = hash }));
        Assert.False(Updates.Verify(file, new Updates.Package { size = 5, sha256 = hash.Replace(hash[0], hash[0] == 'a' ? 'b' : 'a') }));
    }
}
