using System.ComponentModel;
using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using QRCoder;
using Application = System.Windows.Application;
using Button = System.Windows.Controls.Button;
using DataFormats = System.Windows.DataFormats;
using DragEventArgs = System.Windows.DragEventArgs;
using Image = System.Windows.Controls.Image;
using Orientation = System.Windows.Controls.Orientation;
using ProgressBar = System.Windows.Controls.ProgressBar;
using TextBox = System.Windows.Controls.TextBox;

namespace DropToPhone;

/// <summary>
/// The drop window: files or folders dropped on it are published to the phone and shown as a link,
/// a QR code and a preview, with the progress and buttons to open the drop here, clear it or read
/// the logs. Closing it hides it to the tray.
/// </summary>
internal sealed class MainWindow : Window
{
    private const string Waiting = "Drop photos, videos, PDFs, or other files here.";

    private readonly TransferServer _server;
    private readonly App _app = (App)Application.Current;
    private readonly TextBlock _status = new() { Text = Waiting, TextWrapping = TextWrapping.Wrap, FontSize = 15 };
    private readonly Image _qr = new() { Width = 240, Height = 240, Margin = new Thickness(0, 12, 0, 0) };
    private readonly TextBox _link = new() { IsReadOnly = true, BorderThickness = new Thickness(0), TextWrapping = TextWrapping.Wrap };
    private readonly Image _preview = new() { MaxHeight = 160, Margin = new Thickness(0, 8, 0, 0) };
    private readonly TextBlock _progressText = new() { Margin = new Thickness(0, 12, 0, 4) };
    private readonly ProgressBar _progressBar = new() { Height = 8, Maximum = 1 };
    private readonly TextBox _logs = new()
    {
        IsReadOnly = true, Height = 200, Visibility = Visibility.Collapsed,
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto
    };

    public MainWindow(TransferServer server)
    {
        _server = server;
        Title = AppInfo.DisplayName;
        Width = 460;
        SizeToContent = SizeToContent.Height;
        AllowDrop = true;
        Drop += OnDrop;

        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 12, 0, 8) };
        buttons.Children.Add(NewButton("Open on this PC", OpenOnThisPc));
        buttons.Children.Add(NewButton("Clear", server.Clear));
        buttons.Children.Add(NewButton("Logs", ToggleLogs));
        Content = new StackPanel
        {
            Margin = new Thickness(16),
            Children = { _status, _qr, _link, _preview, _progressText, _progressBar, buttons, _logs }
        };

        // The server raises these on its own threads.
        server.FilesReceived += (_, e) => Dispatcher.Invoke(() => _app.Balloon("Received from iPhone", e.DisplayName));
        server.IncomingStarted += (_, _) => Dispatcher.Invoke(_app.ShowMainWindow);

        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(400) };
        timer.Tick += (_, _) => ShowProgress();
        timer.Start();
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        // The tray's Quit sets IsQuitting first; any other close only hides the window.
        if (!_app.IsQuitting)
        {
            e.Cancel = true;
            Hide();
        }
        base.OnClosing(e);
    }

    private async void OnDrop(object sender, DragEventArgs e)
    {
        if (e.Data.GetData(DataFormats.FileDrop) is not string[] paths) return;
        _status.Text = "Preparing…";
        try
        {
            // Converting and packing run off the UI thread; the timer shows their progress.
            var session = await Task.Run(() => _server.PublishAsync(paths));
            var url = TransferServer.PhoneUrl(LanIp(), session.Token);
            _link.Text = url;
            _qr.Source = Png(new PngByteQRCode(QRCodeGenerator.GenerateQrCode(url, QRCodeGenerator.ECCLevel.M)).GetGraphic(8));
            _preview.Source = ShellThumbnail.ForFile(session.Items[0].SourcePath);
            _status.Text = $"{DropKinds.DisplayName(session.Items)} is ready. Scan the code with the iPhone.";
        }
        catch (OperationCanceledException)
        {
            // A newer drop replaced this one while it was being prepared.
        }
        catch (Exception ex)
        {
            AppLog.Warn("Drop refused: " + ex.Message);
            _status.Text = ex.Message;
        }
    }

    private void ShowProgress()
    {
        var incoming = _server.IncomingProgress;
        var progress = incoming.Phase == "idle" ? _server.Progress : incoming;
        var phone = _server.CurrentDropReachedFromLan ? "opened on the phone" : _server.LanClientSeen ? "phone connected" : "";
        _progressText.Text = string.Join(" · ", new[] { progress.Label, phone }.Where(text => text != ""));
        _progressBar.Value = progress.Fraction;
        // Cleared here, on the phone, or expired.
        if (_server.Current is null && _qr.Source is not null)
        {
            _status.Text = Waiting;
            _link.Text = "";
            _qr.Source = null;
            _preview.Source = null;
        }
    }

    private void OpenOnThisPc()
    {
        if (_server.Current is { } session)
            Process.Start(new ProcessStartInfo(TransferServer.LocalTestUrl(session.Token)) { UseShellExecute = true });
    }

    /// <summary>The on-screen Logs panel: the same text as /logs.</summary>
    private void ToggleLogs()
    {
        _logs.Text = AppLog.Tail();
        _logs.Visibility = _logs.IsVisible ? Visibility.Collapsed : Visibility.Visible;
        _logs.ScrollToEnd();
    }

    private static Button NewButton(string text, Action onClick)
    {
        var button = new Button { Content = text, Padding = new Thickness(12, 4, 12, 4), Margin = new Thickness(0, 0, 8, 0) };
        button.Click += (_, _) => onClick();
        return button;
    }

    /// <summary>This PC's first up, non-loopback IPv4 address: the one the phone reaches.</summary>
    private static string LanIp() =>
        NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.OperationalStatus == OperationalStatus.Up)
            .SelectMany(n => n.GetIPProperties().UnicastAddresses)
            .Select(a => a.Address)
            .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a))
            ?.ToString() ?? IPAddress.Loopback.ToString();

    private static BitmapImage Png(byte[] bytes)
    {
        var image = new BitmapImage();
        image.BeginInit();
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.StreamSource = new MemoryStream(bytes);
        image.EndInit();
        image.Freeze();
        return image;
    }
}
