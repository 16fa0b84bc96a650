namespace BackupManager.Tests;

public class PlaceholderTests
{
    [Fact]
    public void Servers() => Assert.Equal("2121", Environment.GetEnvironmentVariable("BM_FTP_PORT"));
}
