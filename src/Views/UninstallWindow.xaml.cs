using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using WindowsNotch.Services;

namespace WindowsNotch.Views;

/// <summary>
/// Removes the app without Velopack's own uninstaller window.
/// </summary>
public partial class UninstallWindow : Window
{
    /// <summary>
    /// A normal window uses the real install state.
    /// </summary>
    public UninstallWindow() : this(false) { }

    /// <param name="asInstalled">
    /// Show the installed layout even when this copy isn't installed - for
    /// <see cref="SavePreview"/>.
    /// </param>
    private UninstallWindow(bool asInstalled)
    {
        InitializeComponent();
        // A copy that isn't installed has nothing to uninstall.
        if (!asInstalled && Installation.InstallRoot is null)
        {
            ShowNotInstalled();
        }
    }

    private void ShowNotInstalled()
    {
        Heading.Text = "Islet isn't installed here";
        Message.Text = "This copy runs without being installed, so there's nothing " +
                       "to uninstall. Quit it from its tray icon and delete the file.";
        DeleteData.Visibility = Visibility.Collapsed;
        UninstallButton.Visibility = Visibility.Collapsed;
        CancelButton.Content = "Close";
    }

    private void OnDrag(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton == MouseButton.Left && e.ButtonState == MouseButtonState.Pressed)
        {
            DragMove();
        }
    }

    private void OnCancel(object sender, RoutedEventArgs e) => Close();

    private async void OnUninstall(object sender, RoutedEventArgs e)
    {
        // Read before the checkbox is hidden.
        var deleteData = DeleteData.IsChecked == true;

        Heading.Text = "Removing Islet…";
        Message.Text = deleteData
            ? "Islet, your notes, settings and app usage history are being removed."
            : "Your notes and settings stay on this PC, in case you come back.";
        DeleteData.Visibility = Visibility.Collapsed;
        Buttons.Visibility = Visibility.Collapsed;
        CloseButton.Visibility = Visibility.Collapsed;
        Progress.Visibility = Visibility.Visible;

        // Running copies have to quit before their files can go.
        await Task.Run(() =>
        {
            // Waits up to 6 seconds; runs off the UI thread so the window keeps drawing progress.
            Installation.QuitRunningIslet(TimeSpan.FromSeconds(6));
            if (deleteData)
            {
                // Deleted only after running copies quit, so none writes the folder back.
                DeleteUserData();
            }
        });

        try
        {
            // On failure the window stays open with only Close, and the user data may already be
            // gone.
            Installation.StartSilentUninstall();
        }
        catch (Exception ex)
        {
            ErrorLog.Write("starting the uninstaller", ex);
            Heading.Text = "Islet couldn't be removed";
            Message.Text = "Restart your PC and try again from Settings › Apps.";
            Progress.Visibility = Visibility.Collapsed;
            Buttons.Visibility = Visibility.Visible;
            UninstallButton.Visibility = Visibility.Collapsed;
            CancelButton.Content = "Close";
            return;
        }

        // Leaves the removing state up briefly before closing.
        await Task.Delay(500);
        Close();
    }

    /// <summary>Everything the app wrote to its settings folder.</summary>
    private static void DeleteUserData()
    {
        try
        {
            // Muted first, since the log may sit in the folder being deleted.
            ErrorLog.Muted = true;

            // A missing folder is fine; any failure to delete is ignored.
            if (Directory.Exists(SettingsStore.Folder))
            {
                Directory.Delete(SettingsStore.Folder, recursive: true);
            }
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Renders the window, without showing it, to a PNG file.
    /// </summary>
    internal static void SavePreview(string path)
    {
        // Built in installed layout so the preview never shows the not-installed text.
        var window = new UninstallWindow(asInstalled: true);
        if (window.Content is not FrameworkElement content)
        {
            window.Close();
            return;
        }
        // Uses the window's set Width and Height; the window is never shown, so layout is run by
        // hand.
        var size = new Size(window.Width, window.Height);
        content.Measure(size);
        content.Arrange(new Rect(size));
        content.UpdateLayout();

        // Rendered at 96 DPI, so pixels equal device-independent units.
        var bitmap = new RenderTargetBitmap((int)size.Width, (int)size.Height, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
        bitmap.Render(content);
        // Closed once it is drawn, so a file that can't be written leaves no window behind.
        window.Close();
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using var stream = File.Create(path);
        encoder.Save(stream);
    }
}
