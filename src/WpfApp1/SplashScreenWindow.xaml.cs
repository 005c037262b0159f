/*
 * Code-behind for the splash window. It binds to the shared view model and animates the progress
 * bar toward each new percentage rather than binding it directly. Once loaded, it starts four
 * storyboards from resources. It can also show a background image from a local file.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;

namespace DraveNor;

public partial class SplashScreenWindow : Window
{
    private readonly SplashScreenViewModel _viewModel;
    private readonly QuarticEase _progressEase = new() { EasingMode = EasingMode.EaseOut };

    public SplashScreenWindow(SplashScreenViewModel viewModel)
    {
        InitializeComponent();
        _viewModel = viewModel;
        DataContext = viewModel;
        // Only ProgressPercent changes move the bar. Each change starts a fresh 320 ms ease-out
        // animation from the bar's current value.
        _viewModel.PropertyChanged += (_, args) =>
        {
            if (args.PropertyName == nameof(SplashScreenViewModel.ProgressPercent))
            {
                AnimateProgress(_viewModel.ProgressPercent);
            }
        };

        Loaded += (_, _) =>
        {
            // This seeds the bar with any percent reached before the window loaded.
            ProgressBarControl.Value = _viewModel.ProgressPercent;
            BeginStoryboard((Storyboard)FindResource("OpenStoryboard"));
            BeginStoryboard((Storyboard)FindResource("BackgroundZoomStoryboard"));
            BeginStoryboard((Storyboard)FindResource("LogoGlowStoryboard"));
            BeginStoryboard((Storyboard)FindResource("ParticleStoryboard"));
        };
    }

    private void AnimateProgress(double targetValue)
    {
        var animation = new DoubleAnimation
        {
            To = targetValue,
            Duration = TimeSpan.FromMilliseconds(320),
            EasingFunction = _progressEase
        };

        ProgressBarControl.BeginAnimation(RangeBase.ValueProperty, animation);
    }

    public void SetBackground(string imagePath)
    {
        // Blank or missing paths are ignored and the current background stays.
        if (string.IsNullOrWhiteSpace(imagePath) || !File.Exists(imagePath))
        {
            return;
        }

        var bitmap = new BitmapImage();
        bitmap.BeginInit();
        // OnLoad reads the whole file during EndInit, so the file is not held open. Freeze makes
        // the bitmap immutable and usable from any thread.
        bitmap.CacheOption = BitmapCacheOption.OnLoad;
        bitmap.UriSource = new Uri(imagePath, UriKind.Absolute);
        bitmap.EndInit();
        bitmap.Freeze();

        SplashBackgroundImage.Source = bitmap;
    }
}
