namespace RegistryForgeUltimate;

/// <summary>
/// What the main window needs from a product: its texts, its tools, a scan and a tool run.
/// </summary>
public interface IProductAdapter
{
 string Product{get;}
 string Brand{get;}
 string Tagline{get;}
 string InventoryTitle{get;}
 IReadOnlyList<ToolSpec> Tools{get;}
 Task<ScanSnapshot> ScanAsync(ForgeSettings settings,CancellationToken ct=default);
 Task<ToolResult> RunAsync(string toolId,Finding? target,ForgeSettings settings,CancellationToken ct=default);
}
/// <summary>
/// A Dangerous tool runs only after the user confirms it; RequiresAdmin adds that Administrator
/// rights are needed.
/// </summary>
public sealed record ToolSpec(string Id,string Title,string Description,bool Dangerous=false,bool RequiresAdmin=false);
public sealed record ToolResult(bool Success,string Message,string Output);
public sealed record Finding(string Category,string Name,string Status,string Value,string Detail,string Path,string Severity)
{
 /// <summary>
 /// The identity Compare matches on. The category keeps a configured scope apart from a scanned key
 /// with the same path.
 /// </summary>
 public string Key=>Category+"|"+Path;
}
public sealed class ScanSnapshot
{
 public List<Finding> Findings{get;set;}=new();
 public string? Error{get;set;}
}
/// <summary>
/// Root is the configured scope, such as "HKCU\Software\Demo"; blank scans no extra key.
/// </summary>
public sealed record ForgeSettings(string? Root=null);
