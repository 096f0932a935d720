using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Navigation;
using BraleRa.Games.Platform;
using BraleRa.Windows.Services;

namespace BraleRa.Windows.Pages;

public sealed record DeviceItem(string Id, string Name, string PairedText);
