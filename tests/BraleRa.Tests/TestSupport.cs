namespace BraleRa.Tests;

/// <summary>A clock the test moves by hand.</summary>
sealed class ManualTime(DateTimeOffset now) : TimeProvider
{
    public DateTimeOffset Now { get; set; } = now;
    public override DateTimeOffset GetUtcNow() => Now;
}

/// <summary>A folder of the test's own, removed afterwards.</summary>
sealed class TempFolder : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("bralera-").FullName;
    /// <summary>
    /// Full name needed, since the Path property hides the Path class here.
    /// </summary>
    public string File(string name) => System.IO.Path.Combine(Path, name);
    /// <summary>
    /// Recursive, so files the test leaves inside go too.
    /// </summary>
    public void Dispose() => Directory.Delete(Path, true);
}
