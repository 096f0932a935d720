namespace BraleRa.Games.Models;

/// <summary>The stores this library can discover and launch from.</summary>
public enum StoreKind
{
    /// <summary>
    /// MakeId lower-cases these member names into game ids. Renaming a member changes the id of
    /// every game from that store.
    /// </summary>
    Steam,
    Xbox,
    Epic,
    /// <summary>GOG Galaxy 2.0.</summary>
    Gog,
    /// <summary>EA app (née Origin).</summary>
    Ea,
    /// <summary>Ubisoft Connect (née Uplay).</summary>
    Ubisoft,
    /// <summary>
    /// DisplayName also shows any value it does not list as Custom.
    /// </summary>
    Custom
}

public static class StoreKindExtensions
{
    /// <summary>The store's name as people know it.</summary>
    public static string DisplayName(this StoreKind store) => store switch
    {
        StoreKind.Steam => "Steam",
        StoreKind.Xbox => "Xbox",
        StoreKind.Epic => "Epic Games",
        StoreKind.Gog => "GOG Galaxy",
        StoreKind.Ea => "EA app",
        StoreKind.Ubisoft => "Ubisoft Connect",
        _ => "Custom",
    };
}
