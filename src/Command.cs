using System.Diagnostics;

namespace RegistryForgeUltimate;

/// <summary>
/// Runs an external program without the shell and collects what it prints.
/// </summary>
public static class Command
{
 /// <summary>
 /// Success means exit code 0. Output holds standard output followed by standard error; cancelling
 /// kills the process.
 /// </summary>
 public static async Task<ToolResult> Run(string file,string arguments,CancellationToken ct)
 {
  using var p=Process.Start(new ProcessStartInfo(file,arguments){UseShellExecute=false,RedirectStandardOutput=true,RedirectStandardError=true,CreateNoWindow=true})!;
  using var kill=ct.Register(()=>{try{p.Kill();}catch(InvalidOperationException){}});
  var stdout=p.StandardOutput.ReadToEndAsync();var stderr=p.StandardError.ReadToEndAsync();
  await p.WaitForExitAsync(ct);var output=await stdout+await stderr;
  return p.ExitCode==0?new(true,$"{Path.GetFileName(file)} completed.",output):new(false,$"{Path.GetFileName(file)} failed with exit code {p.ExitCode}.",output);
 }
 public static async Task<string> Ps(string script,CancellationToken ct)=>(await Run("powershell.exe","-NoProfile -Command \""+script+"\"",ct)).Output;
}
