/*
 * Tests, over every StampType value, that the glyph is empty only for NumberCircle, that titles
 * are unique, and how stamps map onto categories.
 */
namespace SnapBar.Core.Tests;

public class StampTests
{
    [Fact]
    public void EveryStampButTheNumberCircleHasAGlyph()
    {
        foreach (var type in Enum.GetValues<StampType>())
        {
            var glyph = StampGlyphs.Glyph(type, new PointD(0, 0), 10);
            // NumberCircle must yield no strokes and no fills.
            Assert.Equal(type != StampType.NumberCircle, glyph.Stroke.Count + glyph.Fill.Count > 0);
        }
    }

    [Fact]
    public void EachStampHasACategoryAndATitleOfItsOwn()
    {
        var types = Enum.GetValues<StampType>();
        Assert.Equal(types.Length, types.Select(t => t.Title()).Distinct().Count());
        // Distinct keeps first-seen order, so every category must be used, and categories must
        // first appear in their declaration order.
        Assert.Equal(Enum.GetValues<StampCategory>(), types.Select(t => t.Category()).Distinct());
        Assert.Equal(StampCategory.Access, StampType.Button.Category());
        Assert.Equal(StampCategory.Network, StampType.Ups.Category());
    }
}
