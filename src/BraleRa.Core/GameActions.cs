namespace BraleRa.Core;

/// <summary>One installed PC game: its launch id, title, storefront, and whether its cover art was found.</summary>
public sealed record GameInfo(string Id, string Title, string Store, bool HasArt);

/// <summary>Response to <see cref="GameActions.List"/>.</summary>
public sealed record GamesResponse(bool Ready, IReadOnlyList<GameInfo> Games);

/// <summary>Response to <see cref="GameActions.Art"/>: the game's cover image, base64-encoded in JSON.</summary>
public sealed record ArtResponse(byte[] Data);

/// <summary>The PC's game library, as the agent serves it.</summary>
public interface IGameHost
{
    GamesResponse List();
    byte[]? Art(string id);
    bool Launch(string id);
    PlayingResponse Playing();
}

public static class GameActions
{
    /// <summary>Request action names; the game-id selector trails "art:" and "launch:" after the colon.</summary>
    public const string List = "games";
    public const string Art = "art:";
    public const string Launch = "launch:";
    public const string Playing = "playing";

    /// <summary>Cover images larger than this are refused rather than sent across the LAN.</summary>
    public const int MaxArtBytes = 4 * 1024 * 1024;

    public static bool IsValid(string action) => action is List or Playing
        || Id(action, Art) is not null
        || Id(action, Launch) is not null;

    public static string? Id(string action, string prefix)
        => action.Length > prefix.Length && action.Length <= prefix.Length + 512 && action.StartsWith(prefix, StringComparison.Ordinal)
            ? action[prefix.Length..]
            : null;

    internal static AgentResult Handle(IGameHost host, string action)
    {
        if (action == List) return new AgentResult(200, ProtocolJson.Serialize(host.List()));
        if (action == Playing) return new AgentResult(200, ProtocolJson.Serialize(host.Playing()));
        var artId = Id(action, Art);
        if (artId is not null)
        {
            var data = host.Art(artId);
            return data is null || data.Length > MaxArtBytes
                ? NotFound()
                : new AgentResult(200, ProtocolJson.Serialize(new ArtResponse(data)));
        }
        return host.Launch(Id(action, Launch)!)
            ? new AgentResult(200, ProtocolJson.Serialize(new GamesResponse(true, Array.Empty<GameInfo>())))
            : NotFound();
    }

    private static AgentResult NotFound() => new(404, ProtocolJson.Serialize(new ErrorResponse("not_found")));
}
