using System.Text;
using SolmeTro;

namespace selbevex.Tests;

public class FileFormatTests
{
    [Fact]
    public void EezSongTextRoundTripsThroughFunzip()
    {
        var json = "{\"Name\":\"Test Song\",\"BPM\":140,\"Channels\":[{\"ChannelFormat\":\"01_breaks\"}]}";

        var zipped = Funzip.Zip(json);

        Assert.Equal((char)0x1f, zipped[0]);
        Assert.Equal((char)0x8b, zipped[1]);
        Assert.Equal(json, Funzip.UnZip(zipped));
    }

    [Fact]
    public void PackContainerListsFoldersAndReadsFiles()
    {
        var toc = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".toc");
        TestPack.Write(toc, new Dictionary<string, byte[]>
        {
            ["\\01_breaks\\000_Test~Me\\loopNames.txt"] = Encoding.UTF8.GetBytes("Beat One"),
            ["/02_bass/000_Low~Me/01_Sub.wav"] = new byte[] { 1, 2, 3, 4 },
        });

        var pack = new SelbevexPackFormat(toc);

        Assert.Contains("01_breaks\\000_Test~Me", pack.Directories);
        Assert.Contains("02_bass", pack.Directories);
        Assert.Equal("Beat One", pack.GetStringFromFile("01_BREAKS/000_test~me/loopnames.txt"));
        Assert.Equal(new byte[] { 1, 2, 3, 4 }, pack.GetBytesForFile("\\02_bass\\000_Low~Me\\01_Sub.wav"));
        Assert.Throws<FileNotFoundException>(() => pack.GetBytesForFile("02_bass/none.wav"));
    }
}
