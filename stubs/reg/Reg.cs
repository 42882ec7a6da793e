/*
 * Stand-in for Windows' reg.exe, for the three commands RegistryForge Ultimate sends: query, export
 * and import. It works on the registry that Microsoft.Win32.Registry opens, the one the program
 * scans (under Mono, Mono's file-backed registry), in the view that /reg:32 or /reg:64 asks for.
 * Exit code 0 on success, 1 with an ERROR line.
 */
using System.Text;
using Microsoft.Win32;

namespace RegistryForgeUltimate.Stubs;

public static class Reg
{
 private static RegistryView view=RegistryView.Default;
 public static int Main(string[] args)
 {
  try{
   foreach(var a in args)if(a.Equals("/reg:32",StringComparison.OrdinalIgnoreCase))view=RegistryView.Registry32;else if(a.Equals("/reg:64",StringComparison.OrdinalIgnoreCase))view=RegistryView.Registry64;
   switch(args.FirstOrDefault()?.ToLowerInvariant())
   {
    case "query" when args.Length>1:return Query(args[1]);
    case "export" when args.Length>2:return Export(args[1],args[2],args.Skip(3).Any(a=>a.Equals("/y",StringComparison.OrdinalIgnoreCase)));
    case "import" when args.Length>1:return Import(args[1]);
    default:Console.Error.WriteLine("ERROR: Invalid syntax.");return 1;
   }
  }catch(Exception e){Console.Error.WriteLine("ERROR: "+e.Message);return 1;}
 }
 /// <summary>
 /// Prints the key's full name, a line per value and the full names of its subkeys.
 /// </summary>
 private static int Query(string name)
 {
  using var key=Open(name,false);if(key is null)return Missing();
  Console.WriteLine();Console.WriteLine(key.Name);
  foreach(var v in key.GetValueNames())Console.WriteLine($"    {(v.Length==0?"(Default)":v)}    {TypeName(key.GetValueKind(v))}    {Text(key,v)}");
  Console.WriteLine();foreach(var s in key.GetSubKeyNames())Console.WriteLine(key.Name+"\\"+s);
  return 0;
 }
 /// <summary>
 /// Writes the key and its subkeys, recursively, as a UTF-16LE .reg file with a BOM.
 /// </summary>
 private static int Export(string name,string file,bool overwrite)
 {
  using var key=Open(name,false);if(key is null)return Missing();
  if(File.Exists(file)&&!overwrite){Console.Error.WriteLine("ERROR: The file already exists. Add /y to overwrite it.");return 1;}
  var text=new StringBuilder("Windows Registry Editor Version 5.00\r\n");Write(text,key);File.WriteAllText(file,text.ToString(),Encoding.Unicode);
  Console.WriteLine("The operation completed successfully.");return 0;
 }
 private static void Write(StringBuilder text,RegistryKey key)
 {
  text.Append($"\r\n[{key.Name}]\r\n");
  foreach(var v in key.GetValueNames())text.Append(v.Length==0?"@":Quote(v)).Append('=').Append(Data(key,v)).Append("\r\n");
  foreach(var s in key.GetSubKeyNames()){using var sub=key.OpenSubKey(s);if(sub is not null)Write(text,sub);}
 }
 /// <summary>
 /// Reads a .reg file as Export writes it, creating each key and writing each value with its kind.
 /// </summary>
 private static int Import(string file)
 {
  RegistryKey? key=null;
  foreach(var line in File.ReadAllLines(file).Select(l=>l.Trim()))
  {
   if(line.StartsWith("[")&&line.EndsWith("]")){key?.Dispose();key=Open(line.Substring(1,line.Length-2),true);continue;}
   if(key is null||!(line.StartsWith("\"")||line.StartsWith("@=")))continue;
   int i=0;string name=line[0]=='@'?"":Unquote(line,ref i);string data=line.Substring(line[0]=='@'?2:i+1);int colon=data.IndexOf(':');
   if(data.StartsWith("\"")){i=0;key.SetValue(name,Unquote(data,ref i),RegistryValueKind.String);continue;}
   if(data.StartsWith("dword:")){key.SetValue(name,unchecked((int)Convert.ToUInt32(data.Substring(6),16)),RegistryValueKind.DWord);continue;}
   var bytes=data.Substring(colon+1).Split(new[]{','},StringSplitOptions.RemoveEmptyEntries).Select(b=>Convert.ToByte(b.Trim(),16)).ToArray();var chars=Encoding.Unicode.GetString(bytes).TrimEnd('\0');
   switch(data.Substring(0,colon))
   {
    case "hex":key.SetValue(name,bytes,RegistryValueKind.Binary);break;
    case "hex(b)":key.SetValue(name,BitConverter.ToInt64(bytes,0),RegistryValueKind.QWord);break;
    case "hex(2)":key.SetValue(name,chars,RegistryValueKind.ExpandString);break;
    case "hex(7)":key.SetValue(name,chars.Length==0?new string[0]:chars.Split('\0'),RegistryValueKind.MultiString);break;
   }
  }
  key?.Dispose();Console.WriteLine("The operation completed successfully.");return 0;
 }
 private static RegistryKey? Open(string path,bool create)
 {
  int slash=path.IndexOf('\\');string sub=slash<0?"":path.Substring(slash+1);
  var hive=(slash<0?path:path.Substring(0,slash)).ToUpperInvariant()switch{"HKCU" or "HKEY_CURRENT_USER"=>RegistryHive.CurrentUser,"HKLM" or "HKEY_LOCAL_MACHINE"=>RegistryHive.LocalMachine,"HKCR" or "HKEY_CLASSES_ROOT"=>RegistryHive.ClassesRoot,"HKU" or "HKEY_USERS"=>RegistryHive.Users,"HKCC" or "HKEY_CURRENT_CONFIG"=>RegistryHive.CurrentConfig,_=>throw new ArgumentException("Invalid key name.")};
  using var root=RegistryKey.OpenBaseKey(hive,view);return create?root.CreateSubKey(sub):root.OpenSubKey(sub);
 }
 private static int Missing(){Console.Error.WriteLine("ERROR: The system was unable to find the specified registry key or value.");return 1;}
 private static string TypeName(RegistryValueKind kind)=>kind switch{RegistryValueKind.ExpandString=>"REG_EXPAND_SZ",RegistryValueKind.Binary=>"REG_BINARY",RegistryValueKind.DWord=>"REG_DWORD",RegistryValueKind.MultiString=>"REG_MULTI_SZ",RegistryValueKind.QWord=>"REG_QWORD",_=>"REG_SZ"};
 private static string Text(RegistryKey key,string name)=>key.GetValue(name,null,RegistryValueOptions.DoNotExpandEnvironmentNames)switch{int d=>"0x"+d.ToString("x"),long q=>"0x"+q.ToString("x"),byte[] b=>string.Concat(b.Select(x=>x.ToString("X2"))),string[] m=>string.Join("\\0",m),var v=>v?.ToString()??""};
 private static string Data(RegistryKey key,string name)
 {
  var value=key.GetValue(name,null,RegistryValueOptions.DoNotExpandEnvironmentNames);
  return key.GetValueKind(name)switch{RegistryValueKind.DWord=>$"dword:{(int)value!:x8}",RegistryValueKind.QWord=>"hex(b):"+Hex(BitConverter.GetBytes((long)value!)),RegistryValueKind.Binary=>"hex:"+Hex((byte[])value!),RegistryValueKind.ExpandString=>"hex(2):"+Hex(Encoding.Unicode.GetBytes(value+"\0")),RegistryValueKind.MultiString=>"hex(7):"+Hex(Encoding.Unicode.GetBytes(string.Concat(((string[])value!).Select(s=>s+"\0"))+"\0")),_=>Quote(value?.ToString()??"")};
 }
 private static string Quote(string s)=>"\""+s.Replace("\\","\\\\").Replace("\"","\\\"")+"\"";
 /// <summary>
 /// Reads the quoted string that starts at i, undoing \\ and \" escapes, and leaves i after its
 /// closing quote.
 /// </summary>
 private static string Unquote(string s,ref int i){var text=new StringBuilder();for(i++;i<s.Length&&s[i]!='"';i++){if(s[i]=='\\')i++;text.Append(s[i]);}i++;return text.ToString();}
 private static string Hex(byte[] bytes)=>string.Join(",",bytes.Select(b=>b.ToString("x2")));
}
