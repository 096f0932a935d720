/*
 * Shows the setup checks as cards. On every navigation to the page and every Refresh click,
 * RunAsync awaits SetupChecks.RunAsync and rebuilds the Results panel with one card per check,
 * keeping the Refresh button disabled and the progress ring active meanwhile. BuildCard turns one
 * check into an icon and text colored by its state, adding fix text and an optional action button
 * when the check did not pass.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using BraleRa.Windows.Services;

namespace BraleRa.Windows.Pages;

public sealed partial class SetupPage : Page
{
    public SetupPage()
    {
        InitializeComponent();
    }

    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        await RunAsync();
    }

    private void Back_Click(object sender, RoutedEventArgs e) => Frame.Navigate(typeof(ThisPcPage));

    private async void RefreshButton_Click(object sender, RoutedEventArgs e)
    {
        await RunAsync();
    }

    /// <summary>
    /// Disabling the button first stops a second click from starting an overlapping run while one
    /// is still being awaited.
    /// </summary>
    private async Task RunAsync()
    {
        RefreshButton.IsEnabled = false;
        Checking.IsActive = true;

        try
        {
            var checks = await SetupChecks.RunAsync();

            // Old cards are cleared only after the new results arrive, so the previous results
            // stay visible while the checks run; if the checks throw, nothing is cleared and the
            // finally block still restores the button and ring.
            Results.Children.Clear();
            foreach (var check in checks)
            {
                Results.Children.Add(BuildCard(check));
            }
        }
        finally
        {
            RefreshButton.IsEnabled = true;
            Checking.IsActive = false;
        }
    }

    /// <summary>
    /// Maps the state to a glyph, a theme brush key and a verdict word; any state other than Pass,
    /// Fail or Unknown falls to the last arm with the attention brush and "Check yourself". The one
    /// looked-up brush colors both the verdict text and the icon, so the two always match.
    /// </summary>
    private static UIElement BuildCard(SetupCheck check)
    {
        (var icon, var brushKey, var verdict) = check.State switch
        {
            CheckState.Pass => ("\uE73E", "SystemFillColorSuccessBrush", "Pass"),
            CheckState.Fail => ("\uE711", "SystemFillColorCriticalBrush", "Needs fixing"),
            CheckState.Unknown => ("\uE9CE", "SystemFillColorCautionBrush", "Couldn't check"),
            _ => ("\uE946", "SystemFillColorAttentionBrush", "Check yourself")
        };

        var brush = (Brush)Application.Current.Resources[brushKey];

        var body = new StackPanel { Spacing = 4 };

        body.Children.Add(new TextBlock
        {
            Text = check.Title,
            Style = (Style)Application.Current.Resources["BodyStrongTextBlockStyle"],
            TextWrapping = TextWrapping.Wrap
        });

        body.Children.Add(new TextBlock
        {
            Text = verdict,
            Foreground = brush,
            Style = (Style)Application.Current.Resources["CaptionTextBlockStyle"]
        });

        body.Children.Add(new TextBlock
        {
            Text = check.Detail,
            TextWrapping = TextWrapping.Wrap
        });

        if (check.State != CheckState.Pass)
        {
            body.Children.Add(new TextBlock
            {
                Text = check.Fix,
                TextWrapping = TextWrapping.Wrap,
                Foreground = (Brush)Application.Current.Resources["TextFillColorSecondaryBrush"]
            });

            // A button is added only when both a label and an action are present; a check with one
            // but not the other gets fix text and no button.
            if (check.ActionLabel is not null && check.Action is Action action)
            {
                var button = new Button
                {
                    Content = check.ActionLabel,
                    Margin = new Thickness(0, 4, 0, 0)
                };

                // Exceptions from the action are caught and dropped inside the handler, so a
                // failing action leaves the page as it was.
                button.Click += (_, _) =>
                {
                    try { action(); }
                    catch (Exception) { }
                };

                body.Children.Add(button);
            }
        }

        var glyph = new FontIcon
        {
            Glyph = icon,
            Foreground = brush,
            FontSize = 20,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 2, 0, 0)
        };

        var row = new Grid { ColumnSpacing = 12 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.Children.Add(glyph);

        Grid.SetColumn(body, 1);
        row.Children.Add(body);

        return new Border
        {
            Child = row,
            Padding = new Thickness(16, 12, 16, 12),
            CornerRadius = new CornerRadius(14, 4, 4, 14),
            BorderThickness = new Thickness(1.2),
            BorderBrush = (Brush)Application.Current.Resources["NeonBrush"],
            Background = (Brush)Application.Current.Resources["PanelBrush"]
        };
    }
}
