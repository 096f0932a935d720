/*
 * Shows a single fixed-size window for interactive install or removal, built in code with a drawn
 * background and one action button. Clicking the button disables it and runs Installer.Install or
 * Installer.Uninstall on a worker thread. After a successful install the app is launched, and on
 * success the window closes. A failure shows the exception message and turns the button into a
 * retry.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace BraleRa.Setup;

internal sealed class SetupForm : Form
{
    private readonly Label _title = new Label
    {
        Left = 0,
        Top = 226,
        Width = 400,
        Height = 44,
        TextAlign = ContentAlignment.MiddleCenter,
        Font = new Font("Bahnschrift Condensed", 24f, FontStyle.Bold | FontStyle.Italic),
        ForeColor = Color.White,
        BackColor = Color.Transparent
    };

    private readonly Label _text = new Label
    {
        Left = 30,
        Top = 276,
        Width = 340,
        Height = 84,
        TextAlign = ContentAlignment.TopCenter,
        Font = new Font("Segoe UI", 11f),
        ForeColor = Color.FromArgb(213, 222, 238),
        BackColor = Color.Transparent
    };

    private readonly ProgressBar _bar = new ProgressBar
    {
        Style = ProgressBarStyle.Marquee,
        Left = 50,
        Top = 366,
        Width = 300,
        Height = 8,
        Visible = false
    };

    private readonly Button _go = new Button
    {
        Left = 50,
        Top = 386,
        Width = 300,
        Height = 48,
        Font = new Font("Segoe UI", 12f, FontStyle.Bold),
        FlatStyle = FlatStyle.Flat,
        BackColor = Color.FromArgb(34, 217, 245),
        ForeColor = Color.FromArgb(4, 16, 26)
    };

    public SetupForm(bool remove)
    {
        Text = "BraleRa Setup";
        // Layout values are pixels at 96 DPI; Dpi scaling enlarges every fixed Left, Top, Width
        // and Height together on higher-DPI screens.
        AutoScaleDimensions = new SizeF(96f, 96f);
        AutoScaleMode = AutoScaleMode.Dpi;
        ClientSize = new Size(400, 464);
        BackColor = Color.FromArgb(6, 10, 20);
        DoubleBuffered = true;
        BackgroundImage = Art();
        BackgroundImageLayout = ImageLayout.Stretch;
        _title.Text = "BRALERA";
        _go.FlatAppearance.BorderSize = 0;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        Icon = Icon.ExtractAssociatedIcon(Assembly.GetExecutingAssembly().Location);
        _text.Text = remove
            ? "Remove BraleRa from this PC? Phones you added will be forgotten."
            : "Control this PC from your phone. Also turns off Windows Fast Startup so your phone can turn it on.";
        _go.Text = remove ? "REMOVE" : "INSTALL";
        _go.Click += async (sender, e) => await RunAsync(remove);
        // Earlier controls in the list sit in front, so the bar and button are drawn over the
        // title and text.
        Controls.AddRange(new Control[] { _bar, _go, _text, _title });
        AcceptButton = _go;
    }

    /// <summary>
    /// Renders the background at twice the 400 by 464 client size and lets Stretch fit it: the
    /// backdrop is scaled to the full 800 width and centred vertically, so a 1600 by 1200 image
    /// becomes 800 by 600 drawn from y = 164, then the logo is drawn near the top.
    /// </summary>
    private static Bitmap Art()
    {
        var art = new Bitmap(800, 928);
        using (var graphics = Graphics.FromImage(art))
        using (var backdrop = Load("backdrop.jpg"))
        using (var logo = Load("power_on.png"))
        {
            graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
            var height = backdrop.Height * 800f / backdrop.Width;
            graphics.DrawImage(backdrop, 0f, (928f - height) / 2f, 800f, height);
            graphics.DrawImage(logo, 190, 20, 420, 420);
        }
        return art;
    }

    /// <summary>
    /// Copying into a new Bitmap detaches the image from the resource stream, which GDI+ needs open
    /// for stream-backed images and which is disposed on return.
    /// </summary>
    private static Image Load(string name)
    {
        using Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(name);
        using var image = Image.FromStream(stream);
        return new Bitmap(image);
    }

    private async Task RunAsync(bool remove)
    {
        _go.Enabled = false;
        _go.Text = remove ? "REMOVING..." : "INSTALLING...";
        _bar.Visible = true;

        try
        {
            // The installer work runs on a thread-pool thread so the marquee keeps animating; the
            // await resumes on the UI thread, where Launch and Close run.
            await Task.Run(remove ? (Action)Installer.Uninstall : (Action)Installer.Install);
            if (!remove)
                Installer.Launch();
            Close();
        }
        catch (Exception ex)
        {
            _bar.Visible = false;
            _go.Enabled = true;
            _go.Text = "TRY AGAIN";
            // The button keeps the same Click handler, so TRY AGAIN reruns the whole install or
            // removal from the beginning.
            _text.Text = ex.Message;
        }
    }
}
