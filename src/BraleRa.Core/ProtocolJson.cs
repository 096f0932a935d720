using System.Text.Json;
using System.Text.Json.Serialization.Metadata;

namespace BraleRa.Core;

/// <summary>JSON for the wire and for stored files, through the source-generated <see cref="ProtocolJsonContext"/>.</summary>
public static class ProtocolJson
{
    public static string Serialize<T>(T value) => JsonSerializer.Serialize(value, Info<T>());

    /// <summary>The value in <paramref name="text"/>, or null when the text is not one.</summary>
    public static T? Deserialize<T>(string? text) where T : class
    {
        if (string.IsNullOrEmpty(text)) return null;
        try { return JsonSerializer.Deserialize(text, Info<T>()); }
        catch (JsonException) { return null; }
    }

    private static JsonTypeInfo<T> Info<T>() =>
        (JsonTypeInfo<T>)(ProtocolJsonContext.Default.GetTypeInfo(typeof(T))
            ?? throw new NotSupportedException(typeof(T) + " is not in ProtocolJsonContext."));
}

/// <summary>A stored file, written whole so that a crash leaves the old or the new one.</summary>
public static class JsonFile
{
    public static T? Read<T>(string path) where T : class
    {
        try { return ProtocolJson.Deserialize<T>(File.ReadAllText(path)); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
    }

    public static void Write<T>(string path, T value)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        var temporary = path + ".tmp";
        File.WriteAllText(temporary, ProtocolJson.Serialize(value));
        File.Move(temporary, path, overwrite: true);
    }
}
