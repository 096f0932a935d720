using BraleRa.Games.Models;

namespace BraleRa.Games.Sources;

/// <summary>One store's view of the installed games.</summary>
public interface ILibrarySource
{
    /// <summary>
    /// Identifies which store this source's games come from.
    /// </summary>
    StoreKind Store { get; }

    /// <summary>The games this store reports as installed.</summary>
    System.Threading.Tasks.Task<System.Collections.Generic.IReadOnlyList<Game>> ScanAsync(System.Threading.CancellationToken cancellationToken);
}
