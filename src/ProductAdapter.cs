/*
 * Reads selected registry areas into a list of findings and runs tools against one selected
 * finding. ScanAsync walks Run keys, uninstall entries, services, App Paths and approved shell
 * extensions. It adds an optional configured key and two recovery-status entries. Each finding's
 * path is encoded as "HIVE\path[ [32]]::valueName" by Encode. TryTarget later parses that path
 * back to reopen the key. Baselines, evidence exports and .reg backups are files under
 * SettingsStore.DataDirectory. DeleteValue deletes a value only after BackupTarget has written a
 * backup of its key.
 */
using System.IO;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace RegistryForgeUltimate;

public sealed class ProductAdapter : IProductAdapter
{
 /// <summary>
 /// Shared by baseline saving and evidence export so both files are written indented.
 /// </summary>
 private static readonly JsonSerializerOptions Json=new(){WriteIndented=true};
 public string Product=>"RegistryForge Ultimate";
 public string Brand=>"REGISTRYFORGE";
 public string Tagline=>"Registry inventory, persistence evidence, snapshots, comparisons and guarded recovery with no mystery cleaning";
 public string InventoryTitle=>"REGISTRY COMMAND CENTER";
 /// <summary>
 /// A new array is built on every read. The ids here must match the cases in the switch in
 /// RunAsync.
 /// </summary>
 public IReadOnlyList<ToolSpec> Tools=>new ToolSpec[]{new("snapshot","Create registry snapshot","Stores a JSON baseline of the currently scanned registry evidence for later comparison."),new("compare","Compare with baseline","Compares live evidence with the saved RegistryForge baseline and reports added, removed and changed values."),new("inspect-key","Inspect selected key","Runs the supported read-only REG QUERY command against the selected key and returns its current values."),new("permissions","Inspect key permissions","Reads the selected registry key ACL through the Windows Registry provider without changing it."),new("file-evidence","Hash referenced file","Resolves a file referenced by the selected value and reports SHA-256, size, version and Authenticode status."),new("export-finding","Export selected evidence","Writes the complete selected finding to a dated JSON evidence file."),new("backup-key","Back up selected key","Exports the selected registry key to a dated .reg recovery file before any manual maintenance."),new("delete-value","Delete selected value","Backs up the containing key, then deletes only the selected registry value.",true),new("restore-latest","Restore latest backup","Imports the newest RegistryForge .reg backup. Windows may require Administrator rights for machine keys.",true),new("create-restore-point","Create Windows restore point","Requests a Windows System Restore checkpoint named RegistryForge Ultimate before wider manual work.",true,true),new("open-restore","Open System Restore","Opens the official Windows System Restore interface without starting a restore."),new("open-regedit","Open Registry Editor","Opens the official Windows Registry Editor for manual inspection.")};
 /// <summary>
 /// Runs synchronously on the caller's thread and returns an already completed task.
 /// </summary>
 public Task<ScanSnapshot> ScanAsync(ForgeSettings settings,CancellationToken ct=default)
 {
  var s=new ScanSnapshot();
  // All scans share one try block. The first exception, including the OperationCanceledException
  // thrown by a cancelled token, stops the remaining scans. The findings gathered so far are kept,
  // and the message goes into Error instead of being thrown.
  try{
   ScanKey(s,RegistryHive.CurrentUser,RegistryView.Registry64,@"Software\Microsoft\Windows\CurrentVersion\Run","Startup","Current-user Run",ct);
   ScanKey(s,RegistryHive.LocalMachine,RegistryView.Registry64,@"Software\Microsoft\Windows\CurrentVersion\Run","Startup","Machine Run (64-bit)",ct);
   ScanKey(s,RegistryHive.LocalMachine,RegistryView.Registry32,@"Software\Microsoft\Windows\CurrentVersion\Run","Startup","Machine Run (32-bit)",ct);
   ScanUninstall(s,RegistryHive.CurrentUser,RegistryView.Registry64,ct);ScanUninstall(s,RegistryHive.LocalMachine,RegistryView.Registry64,ct);ScanUninstall(s,RegistryHive.LocalMachine,RegistryView.Registry32,ct);
   ScanServices(s,ct);ScanAppPaths(s,RegistryView.Registry64,ct);ScanAppPaths(s,RegistryView.Registry32,ct);ScanShellExtensions(s,ct);
   // Runs only when a Root setting is given. The baseline-status entries are added after it, so
   // they always come last.
   if(!string.IsNullOrWhiteSpace(settings.Root))ScanConfigured(s,settings.Root,ct);
   AddBaselineStatus(s);
  }catch(Exception e){s.Error=e.Message;}
  return Task.FromResult(s);
 }
 /// <summary>
 /// Any exception from a tool becomes a failed ToolResult carrying its message, so callers never
 /// see a throw. "snapshot" and "compare" each run a fresh full scan first and fail when it stops
 /// with an Error.
 /// </summary>
 public async Task<ToolResult> RunAsync(string toolId,Finding? target,ForgeSettings settings,CancellationToken ct=default)
 {
  try{return toolId switch{"snapshot"=>SaveBaseline(Completed(await ScanAsync(settings,ct))),"compare"=>Compare(Completed(await ScanAsync(settings,ct))),"inspect-key"=>await InspectKey(target,ct),"permissions"=>await Permissions(target,ct),"file-evidence"=>await FileEvidence(target,ct),"export-finding"=>ExportFinding(target),"backup-key"=>await BackupTarget(target,ct),"delete-value"=>await DeleteValue(target,ct),"restore-latest"=>await RestoreLatest(ct),"create-restore-point"=>await CreateRestorePoint(ct),"open-restore"=>OpenProcess("rstrui.exe","System Restore opened."),"open-regedit"=>OpenRegedit(),_=>new(false,"Unknown tool.","")};}catch(Exception e){return new(false,e.Message,"");}
 }
 /// <summary>
 /// A scan that stopped early holds only part of the findings, so it must not become a baseline or
 /// be compared as if the rest had been removed.
 /// </summary>
 private static ScanSnapshot Completed(ScanSnapshot snapshot)=>snapshot.Error is null?snapshot:throw new InvalidOperationException("The registry scan did not complete: "+snapshot.Error);
 /// <summary>
 /// Adds one finding per value of a single key. Nothing is added when the key does not exist in the
 /// requested view.
 /// </summary>
 private static void ScanKey(ScanSnapshot output,RegistryHive hive,RegistryView view,string path,string category,string label,CancellationToken ct)
 {
  using var root=RegistryKey.OpenBaseKey(hive,view);using var key=root.OpenSubKey(path);if(key is null)return;
  foreach(var name in key.GetValueNames())
  {
   // DoNotExpandEnvironmentNames keeps %VAR% text as stored, so the finding shows the raw value.
   // Expansion happens only inside ExtractExecutable.
   ct.ThrowIfCancellationRequested();var raw=Render(key.GetValue(name,null,RegistryValueOptions.DoNotExpandEnvironmentNames));
   // A value is flagged only when a rooted executable path can be extracted and is missing. Values
   // with no parsable path, such as "rundll32.exe x.dll", give null and count as Present.
   var exe=ExtractExecutable(raw);bool orphan=exe is not null&&!File.Exists(exe);
   // An empty value name is the key's default value. It is shown as "(Default)", but Encode keeps
   // the real empty name so later tools address the right value.
   output.Findings.Add(new(category,string.IsNullOrEmpty(name)?"(Default)":name,orphan?"Orphan candidate":"Present",raw,orphan?"Referenced executable was not found. Review before removal.":label+" registry persistence entry.",Encode(hive,view,path,name),orphan?"Review":"Info"));
  }
 }
 private static void ScanUninstall(ScanSnapshot output,RegistryHive hive,RegistryView view,CancellationToken ct)
 {
  using var root=RegistryKey.OpenBaseKey(hive,view);using var uninstall=root.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall");if(uninstall is null)return;
  // Reads at most 500 subkeys per view. Entries without a DisplayName are skipped without
  // producing a finding.
  foreach(var id in uninstall.GetSubKeyNames().Take(500))
  {
   ct.ThrowIfCancellationRequested();using var k=uninstall.OpenSubKey(id);var name=k?.GetValue("DisplayName")?.ToString();if(string.IsNullOrWhiteSpace(name))continue;
   var version=k?.GetValue("DisplayVersion")?.ToString()??"Unknown";var publisher=k?.GetValue("Publisher")?.ToString()??"Unknown publisher";var location=k?.GetValue("InstallLocation")?.ToString()??"";
   // A missing InstallLocation counts as not orphaned. A given location is unquoted and
   // env-expanded before the folder check, so "\"%ProgramFiles%\App\"" is tested as the expanded
   // folder.
   bool orphan=!string.IsNullOrWhiteSpace(location)&&!Directory.Exists(Environment.ExpandEnvironmentVariables(location.Trim('"')));
   output.Findings.Add(new(@"Installed software",name,orphan?"Missing location":"Registered",version,publisher+". "+(orphan?"Registered installation folder is missing; verify before changing.":"Windows uninstall registration."),Encode(hive,view,@"Software\Microsoft\Windows\CurrentVersion\Uninstall\"+id,"DisplayName"),orphan?"Review":"Normal"));
  }
 }
 /// <summary>
 /// Services are read only from the 64-bit view of CurrentControlSet, capped at 800 subkeys.
 /// Services with an empty ImagePath are skipped.
 /// </summary>
 private static void ScanServices(ScanSnapshot output,CancellationToken ct)
 {
  using var root=RegistryKey.OpenBaseKey(RegistryHive.LocalMachine,RegistryView.Registry64);using var services=root.OpenSubKey(@"SYSTEM\CurrentControlSet\Services");if(services is null)return;
  foreach(var n in services.GetSubKeyNames().Take(800))
  {
   ct.ThrowIfCancellationRequested();using var k=services.OpenSubKey(n);var raw=k?.GetValue("ImagePath",null,RegistryValueOptions.DoNotExpandEnvironmentNames)?.ToString();if(string.IsNullOrWhiteSpace(raw))continue;
   // Any ImagePath containing System32\drivers is never flagged, even when its file is missing.
   // Relative paths such as "system32\svc.exe" give null from ExtractExecutable and are also not
   // flagged.
   var start=k?.GetValue("Start")?.ToString()??"?";var exe=ExtractExecutable(raw);bool review=exe is not null&&!File.Exists(exe)&&!raw.Contains(@"System32\drivers",StringComparison.OrdinalIgnoreCase);
   output.Findings.Add(new("Services registry",n,review?"Path review":"Registered","Start="+start+" • "+raw,review?"Service ImagePath could not be resolved to an existing file. Environment variables and driver paths may require manual review.":"Service configuration evidence from CurrentControlSet.",Encode(RegistryHive.LocalMachine,RegistryView.Registry64,@"SYSTEM\CurrentControlSet\Services\"+n,"ImagePath"),review?"Review":"Info"));
  }
 }
 /// <summary>
 /// The App Paths default value is checked as a whole file path after unquoting and env expansion.
 /// Arguments are not split off here.
 /// </summary>
 private static void ScanAppPaths(ScanSnapshot output,RegistryView view,CancellationToken ct)
 {
  using var root=RegistryKey.OpenBaseKey(RegistryHive.LocalMachine,view);using var paths=root.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\App Paths");if(paths is null)return;
  foreach(var n in paths.GetSubKeyNames().Take(500))
  {
   ct.ThrowIfCancellationRequested();using var k=paths.OpenSubKey(n);var value=k?.GetValue(null)?.ToString()??"";var exe=Environment.ExpandEnvironmentVariables(value.Trim('"'));bool orphan=!string.IsNullOrWhiteSpace(exe)&&!File.Exists(exe);
   output.Findings.Add(new("Application paths",n,orphan?"Orphan candidate":"Registered",value,orphan?"Registered application path was not found. Review before removal.":"Windows App Paths registration.",Encode(RegistryHive.LocalMachine,view,@"Software\Microsoft\Windows\CurrentVersion\App Paths\"+n,""),orphan?"Review":"Normal"));
  }
 }
 /// <summary>
 /// Approved shell extensions are stored as values, not subkeys. The value name (a class id) goes
 /// into the finding's Value, and the value's data becomes its Name, falling back to the id.
 /// </summary>
 private static void ScanShellExtensions(ScanSnapshot output,CancellationToken ct)
 {
  using var root=RegistryKey.OpenBaseKey(RegistryHive.LocalMachine,RegistryView.Registry64);using var approved=root.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Shell Extensions\Approved");if(approved is null)return;
  foreach(var n in approved.GetValueNames().Take(500))
  {ct.ThrowIfCancellationRequested();output.Findings.Add(new("Shell extensions",approved.GetValue(n)?.ToString()??n,"Approved",n,"Approved shell-extension registration. Approval is not a malware reputation claim.",Encode(RegistryHive.LocalMachine,RegistryView.Registry64,@"Software\Microsoft\Windows\CurrentVersion\Shell Extensions\Approved",n),"Info"));}
 }
 /// <summary>
 /// On an invalid scope, a Warning finding is added whose path is the raw scope text. TryTarget
 /// rejects that path because it has no "::".
 /// </summary>
 private static void ScanConfigured(ScanSnapshot output,string scope,CancellationToken ct)
 {
  if(!TryParseScope(scope,out var h,out var v,out var p)){output.Findings.Add(new("Configured scope",scope,"Invalid","Use HKCU\\path, HKLM\\path, HKCR\\path, HKU\\path or HKCC\\path.","Configured Root / scope was not a recognized registry path.",scope,"Warning"));return;}
  ScanKey(output,h,v,p,"Configured scope",scope,ct);
 }
 /// <summary>
 /// Overwrites the single baseline file each time, so only the latest snapshot is kept.
 /// </summary>
 private static ToolResult SaveBaseline(ScanSnapshot snapshot){Directory.CreateDirectory(SettingsStore.DataDirectory);File.WriteAllText(Baseline,JsonSerializer.Serialize(snapshot,Json));return new(true,$"Saved baseline with {snapshot.Findings.Count} findings.",Baseline);}
 /// <summary>
 /// Compares findings by Key and Value only.
 /// </summary>
 private static ToolResult Compare(ScanSnapshot current)
 {
  if(!File.Exists(Baseline))return new(false,"No baseline exists. Create a registry snapshot first.","");
  var baseline=JsonSerializer.Deserialize<ScanSnapshot>(File.ReadAllText(Baseline))??new ScanSnapshot();
  // Both maps use case-insensitive keys, so keys differing only in letter case count as the same
  // entry. Example: baseline {A:1, B:2} and live {B:3, C:4} give added C, removed A, changed B.
  var old=baseline.Findings.ToDictionary(x=>x.Key,x=>x.Value,StringComparer.OrdinalIgnoreCase);var now=current.Findings.ToDictionary(x=>x.Key,x=>x.Value,StringComparer.OrdinalIgnoreCase);
  var added=now.Keys.Except(old.Keys,StringComparer.OrdinalIgnoreCase).Order().ToList();var removed=old.Keys.Except(now.Keys,StringComparer.OrdinalIgnoreCase).Order().ToList();var changed=old.Keys.Intersect(now.Keys,StringComparer.OrdinalIgnoreCase).Where(k=>old[k]!=now[k]).Order().ToList();
  // The counts cover every difference, but the listing shows at most 100 lines per group, prefixed
  // +, - and ~.
  string output=$"Added: {added.Count}\r\nRemoved: {removed.Count}\r\nChanged: {changed.Count}\r\n\r\n"+string.Join("\r\n",added.Take(100).Select(x=>"+ "+x).Concat(removed.Take(100).Select(x=>"- "+x)).Concat(changed.Take(100).Select(x=>"~ "+x)));
  return new(true,$"Comparison complete: {added.Count} added, {removed.Count} removed, {changed.Count} changed.",output);
 }
 /// <summary>
 /// Exports the whole key containing the selected value. The file name is the key's last segment
 /// run through Safe, plus a local timestamp to the second.
 /// </summary>
 private static async Task<ToolResult> BackupTarget(Finding? target,CancellationToken ct)
 {
  if(!TryTarget(target,out var hive,out var view,out var path,out _))return new(false,"Select a registry finding first.","");
  Directory.CreateDirectory(Backups);var file=Path.Combine(Backups,$"{Safe(Path.GetFileName(path))}-{DateTime.Now:yyyyMMdd-HHmmss}.reg");
  // /y overwrites an existing file, so two backups of the same key within one second share one
  // file. On failure, Command.Run's own result is passed back unchanged.
  var result=await Command.Run("reg.exe",$"export \"{HiveName(hive)}\\{path}\" \"{file}\" /y /reg:{(view==RegistryView.Registry32?32:64)}",ct);return result.Success?new(true,"Registry key backed up.",file):result;
 }
 private static async Task<ToolResult> InspectKey(Finding? target,CancellationToken ct)
 {if(!TryTarget(target,out var hive,out var view,out var path,out _))return new(false,"Select a registry finding first.","");return await Command.Run("reg.exe",$"query \"{HiveName(hive)}\\{path}\" /reg:{(view==RegistryView.Registry32?32:64)}",ct);}
 /// <summary>
 /// Opens the key read-only in the finding's view. The SDDL covers owner, group, DACL and SACL; any
 /// read failure is returned as a message instead of being thrown.
 /// </summary>
 private static Task<ToolResult> Permissions(Finding? target,CancellationToken ct)
 {
  if(!TryTarget(target,out var hive,out var view,out var path,out _))return Task.FromResult(new ToolResult(false,"Select a registry finding first.",""));
  try{using var root=RegistryKey.OpenBaseKey(hive,view);using var key=root.OpenSubKey(path);if(key is null)return Task.FromResult(new ToolResult(false,"The selected key no longer exists.",""));
  var sddl=key.GetAccessControl().GetSecurityDescriptorSddlForm(AccessControlSections.All);return Task.FromResult(new ToolResult(true,"Registry permissions read as an exact SDDL descriptor.",sddl));}catch(Exception ex){return Task.FromResult(new ToolResult(false,"Windows could not read this key's security descriptor: "+ex.Message,""));}
 }
 private static async Task<ToolResult> FileEvidence(Finding? target,CancellationToken ct)
 {
  // Parses the finding's Value, not its registry path, so the file path must start that value. A
  // service finding's "Start=… • path" text does not match the pattern.
  var file=ExtractExecutable(target?.Value??"");if(file is null||!File.Exists(file))return new(false,"The selected value does not resolve to an existing executable, DLL, driver or script.","");
  using var s=File.OpenRead(file);var hash=Convert.ToHexString(await SHA256.HashDataAsync(s,ct));var info=System.Diagnostics.FileVersionInfo.GetVersionInfo(file);
  // Single quotes are doubled because the path is placed inside a PowerShell single-quoted
  // literal. Only the returned Status text is kept.
  var sig=await Command.Ps("(Get-AuthenticodeSignature -LiteralPath '"+file.Replace("'","''")+"').Status",ct);
  return new(true,"Referenced file evidence collected.",$"Path: {file}\r\nSize: {new FileInfo(file).Length} bytes\r\nSHA-256: {hash}\r\nVersion: {info.FileVersion??"Unknown"}\r\nCompany: {info.CompanyName??"Unknown"}\r\nAuthenticode: {sig.Trim()}");
 }
 /// <summary>
 /// Serializes the whole Finding object, so every field of the selection is kept in the evidence
 /// file.
 /// </summary>
 private static ToolResult ExportFinding(Finding? target)
 {
  if(target is null)return new(false,"Select a registry finding first.","");
  string dir=Path.Combine(SettingsStore.DataDirectory,"Evidence");Directory.CreateDirectory(dir);
  string file=Path.Combine(dir,$"{Safe(target.Category)}-{Safe(target.Name)}-{DateTime.Now:yyyyMMdd-HHmmss}.json");
  File.WriteAllText(file,JsonSerializer.Serialize(target,Json));return new(true,"Selected registry evidence exported.",file);
 }
 /// <summary>
 /// Failure output from PowerShell is kept in the result alongside the fixed explanation.
 /// </summary>
 private static async Task<ToolResult> CreateRestorePoint(CancellationToken ct)
 {
  var result=await Command.Run("powershell.exe","-NoProfile -ExecutionPolicy Bypass -Command \"Checkpoint-Computer -Description 'RegistryForge Ultimate' -RestorePointType MODIFY_SETTINGS -ErrorAction Stop\"",ct);
  return result.Success?new(true,"Windows restore point requested successfully.",result.Output):new(false,"Windows could not create a restore point. System Protection may be disabled or Windows may enforce its checkpoint interval.",result.Output);
 }
 /// <summary>
 /// Order matters: parse the target, back up the key, open it writable, confirm the value, then
 /// delete. A failed backup stops the operation before the key is opened.
 /// </summary>
 private static async Task<ToolResult> DeleteValue(Finding? target,CancellationToken ct)
 {
  if(!TryTarget(target,out var hive,out var view,out var path,out var name))return new(false,"Select a registry value finding first.","");
  var backup=await BackupTarget(target,ct);if(!backup.Success)return new(false,"Deletion stopped because the registry backup failed. "+backup.Message,backup.Output);
  // Opening with writable=true can fail for machine keys without elevation. RunAsync turns that
  // exception into a failed result.
  using var root=RegistryKey.OpenBaseKey(hive,view);using var key=root.OpenSubKey(path,true);if(key is null)return new(false,"The selected key no longer exists.","");
  // The backup file path is returned as output so the deletion can be undone with a .reg import.
  if(!key.GetValueNames().Contains(name))return new(false,"The selected value no longer exists.","");key.DeleteValue(name,true);return new(true,"Selected value deleted after successful backup.",backup.Output);
 }
 /// <summary>
 /// Picks the .reg file with the newest write time among all backups, whatever key it holds, and
 /// imports it whole.
 /// </summary>
 private static async Task<ToolResult> RestoreLatest(CancellationToken ct)
 {
  string? file=Directory.Exists(Backups)?Directory.EnumerateFiles(Backups,"*.reg").OrderByDescending(File.GetLastWriteTimeUtc).FirstOrDefault():null;if(file is null)return new(false,"No RegistryForge backup exists.","");
  var result=await Command.Run("reg.exe","import \""+file+"\"",ct);return result.Success?new(true,"Latest registry backup imported.",file+Environment.NewLine+result.Output):result;
 }
 private static ToolResult OpenRegedit(){System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("regedit.exe"){UseShellExecute=true});return new(true,"Registry Editor opened.","");}
 private static ToolResult OpenProcess(string file,string message){try{System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(file){UseShellExecute=true});return new(true,message,"");}catch(Exception e){return new(false,e.Message,"");}}
 private static string Baseline=>Path.Combine(SettingsStore.DataDirectory,"registry-baseline.json");
 private static string Backups=>Path.Combine(SettingsStore.DataDirectory,"Backups");
 private static void AddBaselineStatus(ScanSnapshot snapshot)
 {
  // The baseline time uses the local short "g" format. Without a baseline, its path is still
  // recorded so the user can see where it will be written.
  bool exists=File.Exists(Baseline);snapshot.Findings.Add(new("Recovery","RegistryForge baseline",exists?"Available":"Not created",exists?File.GetLastWriteTime(Baseline).ToString("g"):"Create one from Tools","Local comparison baseline; it is not a full Windows registry backup.",Baseline,exists?"Normal":"Info"));
  int count=Directory.Exists(Backups)?Directory.EnumerateFiles(Backups,"*.reg").Count():0;snapshot.Findings.Add(new("Recovery","Key backups",count>0?"Available":"None",count.ToString(),"RegistryForge .reg backups created before guarded value deletion or by request.",Backups,count>0?"Normal":"Info"));
 }
 /// <summary>
 /// Splits the encoded path at the first "::" into scope and value name. It fails for a null
 /// finding, a missing separator or an unparsable scope.
 /// </summary>
 private static bool TryTarget(Finding? finding,out RegistryHive hive,out RegistryView view,out string path,out string name)
 {
  hive=default;view=RegistryView.Registry64;path=name="";if(finding is null)return false;var parts=finding.Path.Split("::",2);if(parts.Length!=2||!TryParseScope(parts[0],out hive,out view,out path))return false;name=parts[1];return true;
 }
 private static bool TryParseScope(string input,out RegistryHive hive,out RegistryView view,out string path)
 {
  // Slashes are turned into backslashes, and a trailing " [32]" selects the 32-bit view and is cut
  // off. For example, "HKLM/Software/X [32]" becomes hive LocalMachine, path "Software\X", view
  // Registry32.
  hive=default;view=RegistryView.Registry64;path="";string normalized=input.Trim().Replace('/', '\\');if(normalized.EndsWith(" [32]",StringComparison.OrdinalIgnoreCase)){view=RegistryView.Registry32;normalized=normalized[..^5];}
  int slash=normalized.IndexOf('\\');string root=slash<0?normalized:normalized[..slash];path=slash<0?"":normalized[(slash+1)..];
  // default matches none of the five hives, so it marks an unknown root. A hive name with no
  // subpath is also rejected.
  hive=root.ToUpperInvariant()switch{"HKCU" or "HKEY_CURRENT_USER"=>RegistryHive.CurrentUser,"HKLM" or "HKEY_LOCAL_MACHINE"=>RegistryHive.LocalMachine,"HKCR" or "HKEY_CLASSES_ROOT"=>RegistryHive.ClassesRoot,"HKU" or "HKEY_USERS"=>RegistryHive.Users,"HKCC" or "HKEY_CURRENT_CONFIG"=>RegistryHive.CurrentConfig,_=>default};return hive!=default&&!string.IsNullOrWhiteSpace(path);
 }
 /// <summary>
 /// Places " [32]" after the key path and before "::". TryParseScope strips it as a suffix only
 /// after TryTarget has split off the value name.
 /// </summary>
 private static string Encode(RegistryHive hive,RegistryView view,string path,string name)=>$"{HiveName(hive)}\\{path}{(view==RegistryView.Registry32?" [32]":"")}::{name}";
 private static string HiveName(RegistryHive hive)=>hive switch{RegistryHive.CurrentUser=>"HKCU",RegistryHive.LocalMachine=>"HKLM",RegistryHive.ClassesRoot=>"HKCR",RegistryHive.Users=>"HKU",RegistryHive.CurrentConfig=>"HKCC",_=>hive.ToString()};
 /// <summary>
 /// Multi-string data is joined with "; ". Binary data is shown as hex for its first 64 bytes, with
 /// an ellipsis when longer. Null becomes an empty string.
 /// </summary>
 private static string Render(object? value)=>value switch{string[] a=>string.Join("; ",a),byte[] b=>Convert.ToHexString(b.AsSpan(0,Math.Min(b.Length,64)))+(b.Length>64?"…":""),_=>value?.ToString()??""};
 /// <summary>
 /// Matches only a leading quoted path or a leading token without spaces that ends in exe, com,
 /// bat, cmd, dll or sys. An unquoted "C:\Program Files\a.exe" therefore gives null. A matched but
 /// unrooted name also gives null.
 /// </summary>
 private static string? ExtractExecutable(string command){var m=Regex.Match(Environment.ExpandEnvironmentVariables(command.Trim()),"^\\s*\\\"([^\\\"]+\\.(?:exe|com|bat|cmd|dll|sys))\\\"|^\\s*([^\\s]+\\.(?:exe|com|bat|cmd|dll|sys))",RegexOptions.IgnoreCase);if(!m.Success)return null;var candidate=m.Groups[1].Success?m.Groups[1].Value:m.Groups[2].Value;return Path.IsPathRooted(candidate)?Path.GetFullPath(candidate):null;}
 /// <summary>
 /// Every character outside A–Z, a–z, 0–9, "_", "." and "-" becomes "_", so "App Paths" gives
 /// "App_Paths". A blank input becomes "registry-key".
 /// </summary>
 private static string Safe(string value)=>Regex.Replace(string.IsNullOrWhiteSpace(value)?"registry-key":value,"[^A-Za-z0-9_.-]","_");
}
