using Xunit;

public class SmokeTests
{
    [Fact]
    public void Builds() => Assert.NotNull(typeof(BelmeBex.ConnectorApp));
}
