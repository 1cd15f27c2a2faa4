/*
 * Feeds Manifest.Parse a single text with mixed line endings and a blank line. Of its four file
 * lines only the first is kept. Hashes come out lowercase, and exe defaults to TClient.exe.
 */
using DalsaDex;
using Xunit;

public class ManifestTests
{
    [Fact]
    public void ParseReadsTheLinesThatEveryUpdateRestsOn()
    {
        var m = Manifest.Parse("version 1.2.3\r\nexe Game.exe\nargs /play  /x\n\n" +
            "file AB12CD 1024 data/my map.pak\nfile ef34 7 ../evil.dll\nfile ef34 7 /evil.dll\nfile 99 12\n");
        Assert.Equal("1.2.3", m.Version);
        Assert.Equal("Game.exe", m.Exe);
        // Args keep their inner double space.
        Assert.Equal("/play  /x", m.Args);
        var e = Assert.Single(m.Files);
        Assert.Equal("ab12cd", e.Hash);
        Assert.Equal(1024, e.Size);
        Assert.Equal("data/my map.pak", e.Path);
        Assert.Equal("TClient.exe", Manifest.Parse("version 1\nfile aa 1 a.dat").Exe);
    }
}
