using System.Buffers.Binary;
using System.Text;

namespace SnapBar.Core.Tests;

public class ProjectIOTests
{
    private static readonly byte[] BasePng = [0x89, 0x50, 0x4E, 0x47, 1, 2, 3, 4];
    private static readonly byte[] PastedPng = [0x89, 0x50, 0x4E, 0x47, 9, 8, 7];

    private static Annotation[] Sample() =>
    [
        new Annotation
        {
            Tool = EditorTool.Stamp, Stamp = StampType.CameraDome, Points = [new(10, 20)], ColorHex = "00FF7F",
            Width = 3, Text = "7", FontSize = 18, HeadScale = 2, Rotation = 0.5, Hollow = true,
            LabelOutside = false, ShowName = true,
        },
        new Annotation
        {
            Tool = EditorTool.Polygon, Points = [new(0, 0), new(40, 0), new(20, 30)], Filled = true, Width = 6,
        },
        new Annotation
        {
            Tool = EditorTool.Image, Points = [new(1, 1), new(5, 1), new(5, 5)], ImagePng = PastedPng,
            ImageFrame = new RectD(1, 1, 4, 4),
        },
    ];

    [Fact]
    public void SaveThenLoadGivesBackTheImageAndEveryField()
    {
        var saved = Sample();
        var data = ProjectIO.Save(BasePng, saved);

        Assert.Equal("SNPJ", Encoding.ASCII.GetString(data, 0, 4));
        Assert.Equal(2u, BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(4)));
        var manifestLength = (int)BinaryPrimitives.ReadUInt64LittleEndian(data.AsSpan(8));
        // The pasted PNG travels as a blob after the base image, not inline in the manifest.
        Assert.Equal(16 + manifestLength + BasePng.Length + PastedPng.Length, data.Length);
        Assert.Equal(PastedPng, data[^PastedPng.Length..]);

        var (png, loaded) = ProjectIO.Load(data);
        Assert.Equal(BasePng, png);
        Assert.Equal(saved.Length, loaded.Count);
        for (var i = 0; i < saved.Length; i++)
        {
            var (a, b) = (saved[i], loaded[i]);
            Assert.Equal(a.Tool, b.Tool);
            Assert.Equal(a.Stamp, b.Stamp);
            Assert.Equal(a.Points, b.Points);
            Assert.Equal(a.ColorHex, b.ColorHex);
            Assert.Equal((a.Width, a.Text, a.FontSize, a.HeadScale, a.Rotation), (b.Width, b.Text, b.FontSize, b.HeadScale, b.Rotation));
            Assert.Equal((a.Hollow, a.LabelOutside, a.ShowName, a.Filled), (b.Hollow, b.LabelOutside, b.ShowName, b.Filled));
            Assert.Equal(a.ImageFrame, b.ImageFrame);
            Assert.Equal(a.ImagePng, b.ImagePng);
        }
    }

    [Fact]
    public void LegacyJsonLoadsAndDropsOrRepairsBadAnnotations()
    {
        var json = $$"""
            {"version":1,"baseImagePNG":"{{Convert.ToBase64String(BasePng)}}","annotations":[
              {"tool":"arrow","points":[[1,2],[3,4]],"color":"00FF00","width":2},
              {"tool":"lasso","points":[[1,2]]},
              {"tool":"line","points":[[0,0],[5,5]],"color":"#12345"},
              {"tool":"dot","points":[[9,9]],"hollow":true},
              {"tool":"dot","points":[[9,9]]},
              {"tool":"stamp","stamp":"numberCircle","points":[[9,9]],"hollow":true},
              {"tool":"image","points":[[0,0]],"imagePNG":"{{Convert.ToBase64String(PastedPng)}}","imageFrame":[[1,2],[3,4]]}
            ]}
            """;
        var (png, annotations) = ProjectIO.Load(Encoding.UTF8.GetBytes(json));

        Assert.Equal(BasePng, png);
        Assert.Equal([EditorTool.Arrow, EditorTool.Line, EditorTool.Dot, EditorTool.Dot, EditorTool.Stamp, EditorTool.Image],
            annotations.Select(a => a.Tool));
        Assert.Equal([new PointD(1, 2), new PointD(3, 4)], annotations[0].Points);
        Assert.Equal("00FF00", annotations[0].ColorHex);
        Assert.Equal("FF0000", annotations[1].ColorHex);
        Assert.Equal([true, false, true], annotations.Skip(2).Take(3).Select(a => a.LabelOutside));
        Assert.Equal(PastedPng, annotations[5].ImagePng);
        Assert.Equal(new RectD(1, 2, 3, 4), annotations[5].ImageFrame);
    }

    [Fact]
    public void CorruptContainersThrow()
    {
        var good = ProjectIO.Save(BasePng, Sample());

        var badLength = (byte[])good.Clone();
        BinaryPrimitives.WriteUInt64LittleEndian(badLength.AsSpan(8), (ulong)good.Length);
        Assert.Contains("manifest length", Assert.Throws<InvalidDataException>(() => ProjectIO.Load(badLength)).Message);

        var truncated = good[..^1];
        Assert.Contains("blob bounds", Assert.Throws<InvalidDataException>(() => ProjectIO.Load(truncated)).Message);

        var noBase = ProjectIO.Save([], []);
        Assert.Contains("missing base image", Assert.Throws<InvalidDataException>(() => ProjectIO.Load(noBase)).Message);
    }
}
