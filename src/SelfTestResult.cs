namespace ZenvaLix.Desktop;

/// <summary>The JSON report of <see cref="SelfTest.Run"/>.</summary>
public sealed record SelfTestResult
{
    public bool Ok { get; init; }
    public string Version { get; init; } = "";
    public List<string> Checks { get; init; } = [];
    public string? Error { get; init; }
}
