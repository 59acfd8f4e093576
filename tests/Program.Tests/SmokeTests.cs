using Xunit;
public class SmokeTests
{
    [Fact]
    public void BuildLoads() { Assert.NotNull(typeof(Start).Assembly); }
}
