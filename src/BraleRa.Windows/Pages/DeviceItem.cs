/*
 * Immutable record of a device's Id, Name and PairedText strings.
 */
namespace BraleRa.Windows.Pages;

public sealed record DeviceItem(string Id, string Name, string PairedText);
