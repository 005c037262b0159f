/*
 * Runs the launcher startup: it shows a splash window, loads the config and theme, and checks for
 * a newer launcher version. If one exists, it hands off to the downloaded update; otherwise it
 * installs or updates game files and the runtime, then logs in and starts the game only when
 * exactly two startup arguments are given. Every path ends in Shutdown.
 */
using System.Windows;

namespace DraveNor;

public partial class App : Application
{
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        var services = new LauncherServices();
        var viewModel = new SplashScreenViewModel();
        var splash = new SplashScreenWindow(viewModel);
        splash.Show();
        // Created on the UI thread, so progress callbacks are posted back to it and can update the
        // view model.
        var progress = new Progress<DownloadProgress>(viewModel.UpdateFromProgress);

        try
        {
            var config = await services.GetConfigAsync();
            var theme = await services.EnsureThemeAssetsAsync(config);
            splash.SetBackground(theme.SplashBackground ?? "");

            var versionInfo = await services.GetLauncherVersionAsync();
            if (LauncherServices.IsNewerVersion(versionInfo.Version, LauncherSettings.CurrentVersion))
            {
                services.RunLauncherUpdate(await services.DownloadLauncherUpdateAsync(versionInfo, progress));
                // Returning here skips installation, login and the final Shutdown.
                Shutdown();
                return;
            }

            var manifest = await services.GetManifestAsync(config);
            await services.InstallOrUpdateAsync(manifest, progress, CancellationToken.None);
            await services.EnsureMinecraftRuntimeAsync(config, progress, CancellationToken.None);

            // The first argument is used for login and again when starting the game.
            if (e.Args.Length == 2)
            {
                var login = await services.LoginAsync(config, e.Args[0], e.Args[1], false);
                if (login.Success)
                {
                    services.StartMinecraft(config, e.Args[0], login.Token);
                }
                else
                {
                    MessageBox.Show(login.Message);
                }
            }
        }
        catch (Exception ex)
        {
            LauncherLog.Error("Launcher baslatilamadi.", ex);
            MessageBox.Show(ex.Message);
        }

        // Reached after a launch, a failed login or a caught error.
        Shutdown();
    }
}
