/*
 * Drives ProductAdapter the way MainForm does and checks scans and tool runs against the live
 * registry and data directory. Most tests seed values under HKCU\Software\RegistryForgeTests
 * through Seed, so the finding they hand a tool points at a key the test owns. Others write keys
 * in the Run, Uninstall, Services, App Paths and Shell Extensions locations and find them by name.
 * State outlives each test, so tests that expect no baseline or backup delete it first.
 */
using System.Text.Json;
using Microsoft.Win32;
using Xunit;

// The tests share one registry and one data directory, the run's own (see tests/run).
[assembly: CollectionBehavior(DisableTestParallelization=true)]

namespace RegistryForgeUltimate.Tests;

/// <summary>
/// Each job through ProductAdapter as the main window calls it. The tools that start Windows
/// programs need the stand-ins of stubs/ on PATH.
/// </summary>
public class AdapterTests
{
 /// <summary>
 /// Ends in a backslash so a test's key name can be appended directly.
 /// </summary>
 private const string Tests=@"Software\RegistryForgeTests\";
 private readonly ProductAdapter adapter=new();
 /// <summary>
 /// Writes the values into a fresh test key and returns the findings of a scan with that key as
 /// the configured Root.
 /// </summary>
 private async Task<List<Finding>> Seed(string key,params (string Name,string Value)[] values)
 {
  // With false, a missing key is not an error, so every run starts from an empty key.
  Registry.CurrentUser.DeleteSubKeyTree(Tests+key,false);
  using(var k=Registry.CurrentUser.CreateSubKey(Tests+key))foreach(var (name,value) in values)k.SetValue(name,value);
  // The HKCU prefix makes the Root a full key name; keeping only Configured scope findings drops
  // everything else the scan reports, leaving the seeded values.
  return (await adapter.ScanAsync(new(@"HKCU\"+Tests+key))).Findings.Where(f=>f.Category=="Configured scope").ToList();
 }
 private static RegistryKey Open(string key)=>Registry.CurrentUser.OpenSubKey(Tests+key)!;
 /// <summary>
 /// The log the last test reads to see which programs the tools started.
 /// </summary>
 private static string Log=>Path.Combine(Environment.GetEnvironmentVariable("HOME")!,"windows-standins.log");

 /// <summary>
 /// A quoted path to an existing file followed by an argument counts as Present, while an unquoted
 /// path that doesn't exist is an Orphan candidate. The scan ends with the baseline and backup
 /// entries, and an already-cancelled token gives a snapshot with Error set instead of an
 /// exception.
 /// </summary>
 [Fact]
 public async Task Scan_marks_run_values_present_or_orphan_ends_with_recovery_and_reports_a_cancelled_scan()
 {
  var exe=Path.Combine(Path.GetTempPath(),"rf-present.exe");File.WriteAllText(exe,"x");
  using(var run=Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run")){run.SetValue("RfPresent","\""+exe+"\" /min");run.SetValue("RfOrphan","/nonexistent/rf/app.exe");}
  var snapshot=await adapter.ScanAsync(new());
  Assert.Null(snapshot.Error);
  var present=snapshot.Findings.Single(f=>f.Name=="RfPresent");var orphan=snapshot.Findings.Single(f=>f.Name=="RfOrphan");
  Assert.Equal(("Startup","Present","Info"),(present.Category,present.Status,present.Severity));
  Assert.Equal(("Orphan candidate","Review"),(orphan.Status,orphan.Severity));
  Assert.Equal(new[]{"RegistryForge baseline","Key backups"},snapshot.Findings.Skip(snapshot.Findings.Count-2).Select(f=>f.Name));
  Assert.NotNull((await adapter.ScanAsync(new(),new CancellationToken(true))).Error);
 }

 /// <summary>
 /// An Uninstall entry without DisplayName gives no finding. A service image outside a drivers
 /// folder is reviewed, while one under System32\drivers is only Registered. An approved shell
 /// extension's finding takes its data as Name and the value name as Value.
 /// </summary>
 [Fact]
 public async Task Scan_reviews_missing_install_folders_services_and_app_paths_but_not_driver_paths()
 {
  const string Windows=@"Software\Microsoft\Windows\CurrentVersion\";
  using(var k=Registry.LocalMachine.CreateSubKey(Windows+@"Uninstall\rf-gone")){k.SetValue("DisplayName","Rf Gone");k.SetValue("InstallLocation","/nonexistent/rf");}
  using(var k=Registry.LocalMachine.CreateSubKey(Windows+@"Uninstall\rf-unnamed"))k.SetValue("Publisher","Rf");
  using(var k=Registry.LocalMachine.CreateSubKey(@"SYSTEM\CurrentControlSet\Services\rf-service"))k.SetValue("ImagePath","/nonexistent/rf/service.exe");
  using(var k=Registry.LocalMachine.CreateSubKey(@"SYSTEM\CurrentControlSet\Services\rf-driver"))k.SetValue("ImagePath",@"/nonexistent/System32\drivers\rf.sys");
  using(var k=Registry.LocalMachine.CreateSubKey(Windows+@"App Paths\rf.exe"))k.SetValue("","/nonexistent/rf.exe");
  using(var k=Registry.LocalMachine.CreateSubKey(Windows+@"Shell Extensions\Approved"))k.SetValue("{rf}","Rf Extension");
  var findings=(await adapter.ScanAsync(new())).Findings;
  (string,string) Of(string name){var f=findings.First(x=>x.Name==name);return (f.Status,f.Severity);}
  Assert.Equal(("Missing location","Review"),Of("Rf Gone"));Assert.DoesNotContain(findings,f=>f.Path.Contains("rf-unnamed"));
  Assert.Equal(("Path review","Review"),Of("rf-service"));Assert.Equal(("Registered","Info"),Of("rf-driver"));
  Assert.Equal(("Orphan candidate","Review"),Of("rf.exe"));Assert.Equal("{rf}",findings.First(f=>f.Name=="Rf Extension").Value);
 }

 [Fact]
 public async Task Configured_root_lists_its_values_an_unknown_root_warns_and_the_root_is_kept()
 {
  Assert.Equal(new[]{"Alpha","Beta"},(await Seed("Scope",("Alpha","1"),("Beta","2"))).Select(f=>f.Name).OrderBy(n=>n));
  // HKXX is not a hive, so this Root yields one Invalid finding with Warning severity.
  var invalid=(await adapter.ScanAsync(new(@"HKXX\Software\Demo"))).Findings.Single(f=>f.Category=="Configured scope");
  Assert.Equal(("Invalid","Warning"),(invalid.Status,invalid.Severity));
  // Round-trips the Root through settings.json, replacing what the app would load at its next
  // start from this data directory.
  SettingsStore.Save(new(@"HKCU\Software\Demo"));Assert.Equal(@"HKCU\Software\Demo",SettingsStore.Load().Root);
 }

 [Fact]
 public async Task Compare_needs_a_baseline_then_reports_added_removed_and_changed_values()
 {
  // Deleting any earlier baseline makes the first compare report that none exists.
  var baseline=Path.Combine(SettingsStore.DataDirectory,"registry-baseline.json");if(File.Exists(baseline))File.Delete(baseline);
  var settings=new ForgeSettings(@"HKCU\"+Tests+"Compare");
  Assert.Equal("No baseline exists. Create a registry snapshot first.",(await adapter.RunAsync("compare",null,settings)).Message);
  await Seed("Compare",("Kept","1"),("Removed","2"),("Changed","3"));
  var snapshot=await adapter.RunAsync("snapshot",null,settings);
  Assert.True(File.Exists(snapshot.Output));Assert.Matches(@"^Saved baseline with \d+ findings\.$",snapshot.Message);
  // A scan stopped by the token is neither saved over the baseline nor compared with it.
  foreach(var id in new[]{"snapshot","compare"})Assert.StartsWith("The registry scan did not complete",(await adapter.RunAsync(id,null,settings,new CancellationToken(true))).Message);
  // Compared with the baseline, Removed is gone, Changed goes from 3 to 4, Added is new and Kept
  // is unchanged.
  using(var k=Registry.CurrentUser.OpenSubKey(Tests+"Compare",true)!){k.DeleteValue("Removed");k.SetValue("Changed","4");k.SetValue("Added","5");}
  var compare=await adapter.RunAsync("compare",null,settings);
  Assert.Contains("Added: 1\r\nRemoved: 1\r\n",compare.Output);
  // Each line is a sign and the finding's Key, then two colons and the value name, such as +
  // Configured scope|HKCU\Software\RegistryForgeTests\Compare::Added.
  foreach(var (sign,name) in new[]{("+","Added"),("-","Removed"),("~","Changed")})Assert.Contains($"{sign} Configured scope|HKCU\\{Tests}Compare::{name}",compare.Output);
  // A Root that repeats a scanned key gives the same paths under another category.
  using(var run=Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))run.SetValue("RfCompared","x");
  // Only Success is checked: the baseline was taken with another Root, and the compare still
  // completes.
  Assert.True((await adapter.RunAsync("compare",null,new(@"HKCU\Software\Microsoft\Windows\CurrentVersion\Run"))).Success);
 }

 [Fact]
 public async Task Permissions_gives_a_failed_result_where_the_registry_has_no_security_descriptor()
 {
  // The finding carries the key's path, so the settings need no Root.
  var result=await adapter.RunAsync("permissions",(await Seed("Acl",("Value","1")))[0],new());
  Assert.False(result.Success);Assert.StartsWith("Windows could not read this key's security descriptor",result.Message);
 }

 [Fact]
 public async Task Export_writes_the_whole_selected_finding_as_json()
 {
  var finding=(await Seed("Export",("Value","data")))[0];
  var result=await adapter.RunAsync("export-finding",finding,new());
  Assert.StartsWith(Path.Combine(SettingsStore.DataDirectory,"Evidence"),result.Output);
  // Record equality compares all seven fields, so each one must survive the JSON round trip.
  Assert.Equal(finding,JsonSerializer.Deserialize<Finding>(File.ReadAllText(result.Output)));
 }

 [Fact]
 public async Task Tools_that_need_a_finding_refuse_none_or_an_invalid_one_and_an_unknown_tool_is_named()
 {
  // A Root with no known hive also gives an Invalid finding.
  var invalid=(await adapter.ScanAsync(new("nowhere"))).Findings.Single(f=>f.Status=="Invalid");
  foreach(var id in new[]{"inspect-key","permissions","export-finding","backup-key","delete-value"})Assert.StartsWith("Select a registry",(await adapter.RunAsync(id,null,new())).Message);
  // An Invalid finding is refused with the same message as no finding.
  Assert.Equal("Select a registry finding first.",(await adapter.RunAsync("inspect-key",invalid,new())).Message);
  Assert.Equal("Unknown tool.",(await adapter.RunAsync("defragment",null,new())).Message);
 }

 [Fact]
 public async Task Inspect_key_lists_the_selected_keys_values()
 {
  var result=await adapter.RunAsync("inspect-key",(await Seed("Inspect",("Shown","visible data")))[0],new());
  // The expected text has the value name, type and data separated by four spaces; Output is shown
  // as the failure message if the run fails.
  Assert.True(result.Success,result.Output);Assert.Contains("Shown    REG_SZ    visible data",result.Output);
 }

 [Fact]
 public async Task Backup_key_writes_a_reg_file_holding_the_key()
 {
  var result=await adapter.RunAsync("backup-key",(await Seed("Backup",("Kept","backed up")))[0],new());
  // A string value appears in the file as its quoted name, an equals sign and its quoted data.
  Assert.True(result.Success,result.Output);Assert.Contains("\"Kept\"=\"backed up\"",File.ReadAllText(result.Output));
 }

 [Fact]
 public async Task Delete_value_backs_up_removes_only_that_value_and_restore_latest_brings_it_back()
 {
  // Removing earlier backups makes restore-latest first report that none exists.
  var backups=Path.Combine(SettingsStore.DataDirectory,"Backups");if(Directory.Exists(backups))Directory.Delete(backups,true);
  Assert.Equal("No RegistryForge backup exists.",(await adapter.RunAsync("restore-latest",null,new())).Message);
  var deleted=await adapter.RunAsync("delete-value",(await Seed("Delete",("Doomed","1"),("Other","2"))).Single(f=>f.Name=="Doomed"),new());
  // The backup, returned as Output, holds the value as it was before deletion.
  Assert.True(deleted.Success,deleted.Message);Assert.Contains("\"Doomed\"=\"1\"",File.ReadAllText(deleted.Output));
  using(var key=Open("Delete"))Assert.Equal(new[]{"Other"},key.GetValueNames());
  Assert.True((await adapter.RunAsync("restore-latest",null,new())).Success);
  using(var key=Open("Delete"))Assert.Equal("1",key.GetValue("Doomed"));
 }

 [Fact]
 public async Task File_evidence_reports_size_hash_and_signature_or_that_no_file_exists()
 {
  // The three ASCII bytes abc give Size 3 and the standard SHA-256 of abc; the quoted path with an
  // argument must still resolve to this file.
  var file=Path.Combine(Path.GetTempPath(),"rf-evidence.dll");File.WriteAllText(file,"abc");
  var findings=await Seed("Evidence",("File","\""+file+"\" /arg"),("Gone","/nonexistent/rf/app.exe"));
  var result=await adapter.RunAsync("file-evidence",findings.Single(f=>f.Name=="File"),new());
  Assert.Contains("Size: 3 bytes\r\nSHA-256: BA7816BF8F01CFEA414140DE5DAE2223B00361A396177A9CB410FF61F20015AD\r\n",result.Output);Assert.EndsWith("Authenticode: NotSigned",result.Output);
  Assert.Equal("The selected value does not resolve to an existing executable, DLL, driver or script.",(await adapter.RunAsync("file-evidence",findings.Single(f=>f.Name=="Gone"),new())).Message);
 }

 [Fact]
 public async Task Restore_point_and_the_open_tools_start_their_programs()
 {
  // The restore point is expected as a logged PowerShell Checkpoint-Computer call and the other
  // tools as started programs; the check polls the log up to 50 times, 100 ms apart.
  foreach(var id in new[]{"create-restore-point","open-regedit","open-restore"})Assert.True((await adapter.RunAsync(id,null,new())).Success,id);
  // The Open tools do not wait for the program they start.
  foreach(var line in new[]{"powershell.exe Checkpoint-Computer -Description 'RegistryForge Ultimate'","regedit.exe started","rstrui.exe started"})
  {for(int i=0;i<50&&!(File.Exists(Log)&&File.ReadAllText(Log).Contains(line));i++)await Task.Delay(100);Assert.Contains(line,File.ReadAllText(Log));}
 }
}
