namespace BraleRa.Games.Models;

/// <summary>The stores this library can discover and launch from.</summary>
public enum StoreKind
{
    Steam,
    Xbox,
    Epic,
    /// <summary>GOG Galaxy 2.0.</summary>
    Gog,
    /// <summary>EA app (née Origin).</summary>
    Ea,
    /// <summary>Ubisoft Connect (née Uplay).</summary>
    Ubisoft,
    Custom
}
