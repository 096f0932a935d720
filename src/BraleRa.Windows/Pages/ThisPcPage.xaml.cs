using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Navigation;
using BraleRa.Windows.Services;
using QRCoder;
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Windows.Storage.Streams;

namespace BraleRa.Windows.Pages;

/// <summary>
/// This PC: one place for this machine and its phones.
///
/// A pairing code is shown only for the lifetime of its offer and is hidden once that runs out.
/// </summary>
public sealed partial class ThisPcPage : Page
{
    private readonly AppServices _services = AppServices.Current;
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(2) };
    private DateTime _expires;
    private bool _awayReady;

    public ThisPcPage()
    {
        InitializeComponent();
        // Ticks every 2 seconds, so an expired code can stay on screen up to 2 seconds past its
        // lifetime.
        _timer.Tick += (_, _) => Tick();
    }

    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        MachineName.Text = Environment.MachineName;
        // A fault in the background service ends where you look first, not in a log nobody reads.
        AgentStatus.IsOpen = _services.AgentError is not null;
        AgentStatus.Message = _services.AgentError ?? "";
        _services.Clients.Changed += Clients_Changed;
        _services.Agent.DevicePaired += Agent_DevicePaired;
        RefreshDevices();
        _timer.Start();
        ShowAway();
        if (_services.Clients.GetAll().Count == 0)
        {
            // Invite, not demand: a phone is optional and the page is useful without one.
            await ShowCodeAsync();
        }
        else
        {
            HideCode("ADD A PHONE");
        }
        // Run once now so the hello bar is right at once, not after the first 2-second tick.
        Tick();
    }

    protected override void OnNavigatedFrom(NavigationEventArgs e)
    {
        _timer.Stop();
        // Give away the QR channel when the page goes away, so a code is only offered while
        // the person is actually looking for it.
        _services.Qr.Cancel();
        // Unhooked here so the services stop calling back into a page that is no longer shown.
        _services.Clients.Changed -= Clients_Changed;
        _services.Agent.DevicePaired -= Agent_DevicePaired;
    }

    private void Tick()
    {
        HelloBar.IsOpen = _services.QrHost.HelloOnly;
        // Only a code that is actually showing can expire; the deadline is compared in UTC, as it
        // was set.
        if (QrImage.Source is not null && DateTime.UtcNow >= _expires)
        {
            HideCode("SHOW CODE");
        }
    }

    private async Task ShowCodeAsync()
    {
        var addresses = Core.NetworkInfo.GetPhysicalAddresses();
        // With no address or no host there is nothing a phone could reach, so no offer is made.
        if (addresses.Count == 0 || _services.Host is null)
        {
            HideCode("TRY AGAIN");
            QrNote.Text = "Connect this PC to your network first.";
            return;
        }
        var offer = _services.Qr.Create(_services.Host.HttpPort, addresses);
        // The deadline starts when the offer is created, before the image is drawn.
        _expires = DateTime.UtcNow + Core.QrPairingManager.Lifetime;
        using var generator = new QRCodeGenerator();
        using var data = generator.CreateQrCode(offer.ToText(), QRCodeGenerator.ECCLevel.M);
        using var png = new PngByteQRCode(data);
        using var stream = new InMemoryRandomAccessStream();
        using (var writer = new DataWriter(stream))
        {
            // Ten pixels per QR module.
            writer.WriteBytes(png.GetGraphic(10));
            await writer.StoreAsync();
            // Detached so disposing the writer leaves the stream open for the bitmap.
            writer.DetachStream();
        }
        // Writing left the position at the end; the bitmap reads from the start.
        stream.Seek(0);
        var bitmap = new BitmapImage();
        await bitmap.SetSourceAsync(stream);
        QrImage.Source = bitmap;
        NewCode.Visibility = Hero.Visibility = Visibility.Collapsed;
        QrPanel.Visibility = Visibility.Visible;
        QrNote.Text = "";
    }

    private void HideCode(string label)
    {
        // Hiding a code also withdraws its offer, so a code no longer on screen cannot pair.
        _services.Qr.Cancel();
        QrImage.Source = null;
        NewCode.Content = label;
        NewCode.Visibility = Hero.Visibility = Visibility.Visible;
        QrPanel.Visibility = Visibility.Collapsed;
    }

    private async void NewCode_Click(object sender, RoutedEventArgs e) => await ShowCodeAsync();

    private void ShowAway()
    {
        // The away switch is not offered: it stays hidden and its state is not read.
    }

    private async void Away_Toggled(object sender, RoutedEventArgs e)
    {
        if (!_awayReady) return;
        var on = Away.IsOn;
        if (await Task.Run(() => _services.QrHost.SetAway(on))) return;
        // The service is where this lives, so a refused grant has to leave the switch where it
        // really is rather than showing a state nothing holds.
        ShowAway();
    }

    private void Setup_Click(object sender, RoutedEventArgs e) => Frame.Navigate(typeof(SetupPage));

    private void Hello_Click(object sender, RoutedEventArgs e) =>
        Process.Start(new ProcessStartInfo("ms-settings:signinoptions") { UseShellExecute = true });

    /// <summary>
    /// Handlers may run off the UI thread, so the work is queued onto the page's dispatcher.
    /// </summary>
    private void Clients_Changed(object? sender, EventArgs e) =>
        DispatcherQueue.TryEnqueue(RefreshDevices);

    private void Agent_DevicePaired(object? sender, Core.PairedClient client) =>
        DispatcherQueue.TryEnqueue(() =>
        {
            HideCode("ADD ANOTHER PHONE");
            QrNote.Text = $"{client.Name} is connected.";
        });

    private void RefreshDevices()
    {
        var items = _services.Clients.GetAll()
            .OrderBy(c => c.Name, StringComparer.CurrentCultureIgnoreCase)
            .Select(c => new DeviceItem(c.Id, c.Name, $"Added {c.PairedAt.LocalDateTime:d}"))
            .ToList();
        DeviceList.ItemsSource = items;
        DevicesTitle.Visibility = items.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void RevokeButton_Click(object sender, RoutedEventArgs e)
    {
        // The button's Tag carries the client id; anything else is ignored.
        if (((FrameworkElement)sender).Tag is not string id) return;
        _services.Clients.Remove(id);
        _services.QrHost.Remove(id);
    }
}
