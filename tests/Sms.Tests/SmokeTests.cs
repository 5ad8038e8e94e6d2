using Xunit;

public class SmokeTests
{
    [Fact]
    public void HashMatchesListingNames()
    {
        Assert.Equal(1353197619, AppResources.GetHash("folder"));
    }
}
