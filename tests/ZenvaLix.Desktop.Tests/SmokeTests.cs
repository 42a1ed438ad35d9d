namespace ZenvaLix.Desktop.Tests;

public class SmokeTests
{
    [Fact]
    public void SelfTestPasses() => Assert.Equal(0, SelfTest.Run(Path.GetTempFileName()));
}
