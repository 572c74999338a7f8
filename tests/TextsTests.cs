using Bunit;
using GARVALIA.InfoNiv.Client.Pages;

namespace GARVALIA.InfoNiv.Client.Tests;

/// <summary>The other tests read the French texts under fr-CA; these read the English ones.</summary>
public class TextsTests : InfoNivTestContext
{
    public TextsTests() : base("en-US")
    {
    }

    [Fact]
    public void SearchPageShowsEnglishUnderEnUs()
    {
        var cut = Render<Home>();

        cut.Find("form").Submit();

        Assert.Equal("Insurer search", cut.Find("h3").TextContent);
        Assert.Equal(new[] { "Search", "New search" }, cut.FindAll("button").Select(b => b.TextContent.Trim()));
        Assert.Contains("The VIN is required.", cut.Markup);
    }
}
