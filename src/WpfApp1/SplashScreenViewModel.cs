/*
 * Supplies the splash screen's bindings: progress text, a percentage and byte counts.
 * PropertyChanged is raised only when a value really changes. UpdateFromProgress maps one
 * DownloadProgress onto all shown properties. It formats byte counts with
 * LauncherServices.FormatBytes and picks a status line from keywords in the file name. The
 * percentage setter clamps to 0–100 and also announces the derived ProgressPercentText.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace DraveNor;

public sealed class SplashScreenViewModel : INotifyPropertyChanged
{
    private string _progressText = "OYUN DOSYALARI HAZIRLANIYOR";
    private double _progressPercent;
    private string _currentStatusText = "Client bilesenleri kontrol ediliyor...";
    private string _currentFileName = "";
    private string _downloadedText = "0 MB";
    private string _totalText = "0 MB";

    public event PropertyChangedEventHandler? PropertyChanged;

    public double ProgressPercent
    {
        get => _progressPercent;
        set
        {
            // The value is clamped first, so 120 is stored as 100. After clamping, changes under
            // 0.01 are dropped: 42.004 after 42 raises no event and starts no new bar animation.
            var clamped = Math.Clamp(value, 0, 100);
            if (Math.Abs(_progressPercent - clamped) < 0.01)
            {
                return;
            }

            _progressPercent = clamped;
            OnPropertyChanged();
            // ProgressPercentText has no field of its own, so its change has to be announced here
            // with every percent change.
            OnPropertyChanged(nameof(ProgressPercentText));
        }
    }

    public string ProgressPercentText => ProgressPercent.ToString("0") + "%";

    public string ProgressText
    {
        get => _progressText;
        set => SetField(ref _progressText, value);
    }

    public string CurrentStatusText
    {
        get => _currentStatusText;
        set => SetField(ref _currentStatusText, value);
    }

    public string CurrentFileName
    {
        get => _currentFileName;
        set => SetField(ref _currentFileName, value);
    }

    public string DownloadedText
    {
        get => _downloadedText;
        set => SetField(ref _downloadedText, value);
    }

    public string TotalText
    {
        get => _totalText;
        set => SetField(ref _totalText, value);
    }

    public void UpdateFromProgress(DownloadProgress progress)
    {
        // The headline is reset on every update, so any other headline set earlier is replaced
        // once progress arrives.
        ProgressText = "OYUN DOSYALARI HAZIRLANIYOR";
        ProgressPercent = progress.Percent;
        CurrentFileName = progress.FileName;
        DownloadedText = LauncherServices.FormatBytes(progress.DownloadedBytes);
        TotalText = LauncherServices.FormatBytes(progress.TotalBytes);
        CurrentStatusText = DescribeStatus(progress.FileName);
    }

    /// <summary>
    /// The checks run in order and the first match wins. A name holding both "fabric" and
    /// "libraries" gets the Fabric message. "versions/" matches only with a forward slash. Matching
    /// ignores case because the name is lowercased with invariant culture.
    /// </summary>
    private static string DescribeStatus(string fileName)
    {
        var normalized = fileName.ToLowerInvariant();
        if (normalized.Contains("manifest"))
        {
            return "Client manifesti kontrol ediliyor...";
        }

        if (normalized.Contains("minecraft") || normalized.Contains("versions/"))
        {
            return "Minecraft calisma dosyalari hazirlaniyor...";
        }

        if (normalized.Contains("fabric"))
        {
            return "Fabric hazirlaniyor...";
        }

        if (normalized.Contains("sodium"))
        {
            return "Sodium client bileseni hazirlaniyor...";
        }

        if (normalized.Contains("rithiamc-client"))
        {
            return "PrivirenMC client bileseni hazirlaniyor...";
        }

        if (normalized.Contains("libraries"))
        {
            return "Kutuphaneler hazirlaniyor...";
        }

        if (normalized.Contains("assets"))
        {
            return "Minecraft varliklari indiriliyor...";
        }

        if (normalized.Contains("natives"))
        {
            return "Natives hazirlaniyor...";
        }

        if (normalized.Contains("guncel"))
        {
            return "Oyun dosyalari hazir.";
        }

        return "Client bilesenleri hazirlaniyor...";
    }

    private void SetField(ref string field, string value, [CallerMemberName] string? propertyName = null)
    {
        // This uses ordinal string equality, so assigning the same text again raises no event.
        if (field == value)
        {
            return;
        }

        field = value;
        OnPropertyChanged(propertyName);
    }

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
