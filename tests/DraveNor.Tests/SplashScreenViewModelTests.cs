/*
 * Checks how SplashScreenViewModel turns a DownloadProgress into display text: the percentage, the
 * current file, the sizes, and a Turkish status line chosen from the file name.
 */
namespace DraveNor.Tests;

public class SplashScreenViewModelTests
{
    [Fact]
    public void UpdateFromProgressShowsPercentFileAndSizes()
    {
        var viewModel = new SplashScreenViewModel();

        // 1536 bytes is 1.5 × 1024, shown as 1.50 KB; 3 × 1024 × 1024 bytes is shown as 3.00 MB;
        // 42.4 percent is shown as 42%.
        viewModel.UpdateFromProgress(new DownloadProgress("mods/sodium.jar", 1536, 3 * 1024 * 1024, 42.4));

        Assert.Equal("42%", viewModel.ProgressPercentText);
        Assert.Equal("mods/sodium.jar", viewModel.CurrentFileName);
        Assert.Equal("1.50 KB", viewModel.DownloadedText);
        Assert.Equal("3.00 MB", viewModel.TotalText);
        Assert.Equal("Sodium client bileseni hazirlaniyor...", viewModel.CurrentStatusText);
    }

    /// <summary>
    /// Both file paths and step labels map to a status, so a versions/ JSON path counts as
    /// Minecraft runtime work, and 'Guncel', the installer's up-to-date report, means the game
    /// files are ready.
    /// </summary>
    [Theory]
    [InlineData("Client Manifest", "Client manifesti kontrol ediliyor...")]
    [InlineData("Minecraft client indiriliyor", "Minecraft calisma dosyalari hazirlaniyor...")]
    [InlineData("versions/1.21.1/1.21.1.json", "Minecraft calisma dosyalari hazirlaniyor...")]
    [InlineData("Fabric loader version json", "Fabric hazirlaniyor...")]
    [InlineData("mods/rithiamc-client.jar", "PrivirenMC client bileseni hazirlaniyor...")]
    [InlineData("Libraries indiriliyor: brigadier.jar", "Kutuphaneler hazirlaniyor...")]
    [InlineData("Assets indiriliyor", "Minecraft varliklari indiriliyor...")]
    [InlineData("Natives indiriliyor", "Natives hazirlaniyor...")]
    [InlineData("Guncel", "Oyun dosyalari hazir.")]
    [InlineData("Java 21 runtime hazir", "Client bilesenleri hazirlaniyor...")]
    public void StatusFollowsTheFileName(string fileName, string expected)
    {
        var viewModel = new SplashScreenViewModel();

        viewModel.UpdateFromProgress(new DownloadProgress(fileName, 0, 0, 0));

        Assert.Equal(expected, viewModel.CurrentStatusText);
    }
}
