using DeviceBattery;
using Xunit;

namespace Peldera.Tests;

public class ResourceTests
{
    [Fact]
    public void BoardListBuildsFromEveryTable()
    {
        var all = Board.All;
        Assert.NotEmpty(all);
        Assert.All(all, b => Assert.False(string.IsNullOrEmpty(b.Id)));
    }
}
