/*
 * Installs, upgrades and uninstalls a per-user desktop application from a zip archive embedded in
 * this executable, choosing the action from the command-line arguments. With no arguments it
 * installs into a folder under local application data, or upgrades that folder. The test flags
 * install into an isolated folder in the temp directory. Uninstall copies this executable to the
 * temp folder and starts that copy as a worker, which waits for this process to exit and then
 * removes the files, the registry entry and the Start menu shortcut. A named mutex is used to
 * detect whether the application is running.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

/// <summary>
/// Version is shown in prompts and written as DisplayVersion. FileVersion is compared with the
/// installed executable's file version.
/// </summary>
static class ReleaseInfo {
 internal const string Version = "0.1.8"; internal const string FileVersion = "0.1.8.0";
}
static class Setup {
 const string Title="轻图 CAD DXF 版"; const string AppName="LiteCAD-DXF.exe"; const string SetupName="Uninstall.exe";
 const string RegPath=@"Software\Microsoft\Windows\CurrentVersion\Uninstall\SolreNex.LiteCAD-DXF"; const string Guard=@"Local\SolreNex.LiteCAD-DXF";
 static readonly string Parent=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"SolreNex");
 static readonly string Target=Path.Combine(Parent,"LiteCAD-DXF");
 static readonly string Shortcut=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs),"轻图 CAD DXF 版.lnk");
 /// <summary>
 /// Whitelist of archive entry paths, with forward slashes. RemoveKnownFiles reuses it to choose
 /// which asset files to delete, so any other file placed under web/assets survives.
 /// </summary>
 static readonly Regex Allowed=new Regex(@"^(?:LiteCAD-DXF\.exe|THIRD-PARTY-NOTICES\.txt|web/(?:index\.html|favicon\.ico)|web/assets/(?:[A-Za-z0-9_.-]+\.(?:js|css)|litecad-icon-[A-Za-z0-9_-]+\.svg|litecad-window-[A-Za-z0-9_-]+\.png))$",RegexOptions.CultureInvariant);
 /// <summary>
 /// The running executable, copied as Uninstall.exe into each install and as the temporary
 /// uninstall worker.
 /// </summary>
 static string Self { get { return Assembly.GetExecutingAssembly().Location; } }
 [STAThread] static int Main(string[] args) {
  // Quiet uninstall, and its worker, skip the confirmation prompt and the error message box.
  bool silent=(args.Length==1 && args[0]=="--uninstall-quiet")||(args.Length==3 && args[0]=="--remove-worker" && args[2]=="quiet");
  bool test=args.Length==2 && (args[0]=="--test-install"||args[0]=="--test-upgrade");
  try {
   if(test) {
    string testPath=Path.GetFullPath(args[1]); string name=Path.GetFileName(testPath); bool expectExisting=args[0]=="--test-upgrade";
    // The test folder must sit directly inside the temp directory and carry the fixed prefix. It
    // must already exist for an upgrade test and be absent for an install test. The upgrade test
    // passes no callback, so it writes no shortcut or registry entry.
    if(!string.Equals(Path.GetDirectoryName(testPath),Path.GetFullPath(Path.GetTempPath()).TrimEnd(Path.DirectorySeparatorChar),StringComparison.OrdinalIgnoreCase)||!name.StartsWith("LiteCAD-Setup-Test-",StringComparison.Ordinal)||Directory.Exists(testPath)!=expectExisting) throw new IOException("Invalid isolated test install path.");
    if(expectExisting) ReplaceFiles(testPath,null); else InstallFiles(testPath); return 0;
   }
   // The worker runs from the temp copy so that Uninstall.exe inside the target folder can be
   // deleted. It waits up to 7 seconds for the launching process, and an ArgumentException means
   // that process has already exited.
   int parent; if(args.Length==3 && args[0]=="--remove-worker" && int.TryParse(args[1],out parent)) { try { using(Process p=Process.GetProcessById(parent)) p.WaitForExit(7000); } catch(ArgumentException) {} EnsureClosed(); RemoveKnownFiles(Target); Registry.CurrentUser.DeleteSubKeyTree(RegPath,false); if(File.Exists(Shortcut)) File.Delete(Shortcut); if(args[2]!="quiet") Info("已卸载轻图 CAD。原图、下载文件和本机图案库偏好未删除。"); return 0; }
   // Passes this process id to the worker so the worker can wait for it to exit.
   if(args.Length==1 && (args[0]=="--uninstall"||silent)) { EnsureClosed(); if(!silent && !Ask("卸载轻图 CAD DXF 版？原图和下载文件不会删除。")) return 0; string temp=Path.Combine(Path.GetTempPath(),"LiteCAD-remove-"+Guid.NewGuid().ToString("N")+".exe"); File.Copy(Self,temp); var info=new ProcessStartInfo(temp,"--remove-worker "+Process.GetCurrentProcess().Id+(silent?" quiet":" normal")); info.UseShellExecute=false; info.CreateNoWindow=true; Process.Start(info); return 0; }
   // Any other combination of arguments exits with code 2 and shows no dialog.
   if(args.Length!=0) return 2;
   bool upgrading=Directory.Exists(Target); string prompt=upgrading ? "将轻图 CAD DXF 版覆盖安装到 v"+ReleaseInfo.Version+"？\n\n请先保存图纸并关闭轻图 CAD。无需卸载旧版，已保存的图纸、图案库和本机设置不会重置。" : "为当前 Windows 用户安装轻图 CAD DXF 版 v"+ReleaseInfo.Version+"？\n\n本地打开、测量和保存 DXF，无需联网。运行需要 Microsoft Edge。DWG 请先另存 DXF。";
   if(!Ask(prompt)) return 0;
   // When the mutex name is already held, created is false and installation stops before any file
   // is touched. The registry and shortcut step runs only after the new folder is in place.
   bool created; using(var gate=new Mutex(true,Guard,out created)) { if(!created) throw new IOException("请先保存图纸并关闭轻图 CAD，再运行安装包。"); Directory.CreateDirectory(Parent); ReplaceFiles(Target,RegisterInstallation); }
   Info((upgrading ? "更新完成。" : "安装完成。")+"请在开始菜单打开「轻图 CAD DXF 版」。");
   return 0;
  } catch(Exception ex) { if(!test && !silent) Info("无法完成操作："+ex.Message); return 1; }
 }
 static void RegisterInstallation() {
  MakeShortcut(); using(RegistryKey key=Registry.CurrentUser.CreateSubKey(RegPath)) {
   string quoted=Quote(Path.Combine(Target,SetupName)); key.SetValue("DisplayName",Title); key.SetValue("DisplayVersion",ReleaseInfo.Version); key.SetValue("Publisher","SolreNex"); key.SetValue("InstallLocation",Target); key.SetValue("DisplayIcon",Path.Combine(Target,AppName)); key.SetValue("UninstallString",quoted+" --uninstall"); key.SetValue("QuietUninstallString",quoted+" --uninstall-quiet"); key.SetValue("NoModify",1,RegistryValueKind.DWord); key.SetValue("NoRepair",1,RegistryValueKind.DWord);
  }
 }
 /// <summary>
 /// An existing target is refused if it is a reparse point, lacks either executable, or holds a
 /// higher file version; an equal version reinstalls. The new files are extracted to
 /// target-install-&lt;guid&gt;, the old folder is moved to target-previous-&lt;guid&gt;, and the
 /// staging folder becomes the target. If the move or registration fails, both folders are moved
 /// back.
 /// </summary>
 static void ReplaceFiles(string target,Action afterInstall) { string staging=target+"-install-"+Guid.NewGuid().ToString("N"), old=target+"-previous-"+Guid.NewGuid().ToString("N"); bool hadTarget=Directory.Exists(target); if(hadTarget) { string app=Path.Combine(target,AppName); if((File.GetAttributes(target)&FileAttributes.ReparsePoint)!=0||!File.Exists(app)||!File.Exists(Path.Combine(target,SetupName))) throw new IOException("已存在同名目录，安装未覆盖其中的内容。"); Version installed, package; if(!Version.TryParse(FileVersionInfo.GetVersionInfo(app).FileVersion,out installed)||!Version.TryParse(ReleaseInfo.FileVersion,out package)||installed>package) throw new IOException("已安装更高版本或无法识别，未覆盖。"); } try { InstallFiles(staging); if(hadTarget) Directory.Move(target,old); try { Directory.Move(staging,target); if(afterInstall!=null) afterInstall(); } catch { if(Directory.Exists(target)) Directory.Move(target,staging); if(Directory.Exists(old)) Directory.Move(old,target); throw; } RemoveKnownFiles(old); } finally { RemoveKnownFiles(staging); } }
 /// <summary>
 /// Allows 3 to 40 entries. Each entry must match Allowed and be at most 8,000,000 bytes.
 /// FileMode.CreateNew makes a duplicate entry name throw instead of overwriting.
 /// </summary>
 static void InstallFiles(string destination) { Directory.CreateDirectory(destination); using(Stream stream=Assembly.GetExecutingAssembly().GetManifestResourceStream("LiteCadPayload.zip"))
   using(var archive=new ZipArchive(stream,ZipArchiveMode.Read)) { if(archive.Entries.Count<3||archive.Entries.Count>40) throw new IOException("安装包不完整。"); foreach(ZipArchiveEntry entry in archive.Entries) {
     // For destination C:\A\X, the entry web/index.html resolves to C:\A\X\web\index.html, which
     // passes the prefix check; a path resolving outside that folder is rejected.
     if(!Allowed.IsMatch(entry.FullName)||entry.Length>8000000L) throw new IOException("安装包包含意外文件。"); string target=Path.GetFullPath(Path.Combine(destination,entry.FullName)); if(!target.StartsWith(destination+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase)) throw new IOException("Invalid package path.");
     Directory.CreateDirectory(Path.GetDirectoryName(target)); using(Stream input=entry.Open()) using(Stream output=new FileStream(target,FileMode.CreateNew)) input.CopyTo(output);
   }
  } if(!File.Exists(Path.Combine(destination,AppName))||!File.Exists(Path.Combine(destination,"web","index.html"))||!File.Exists(Path.Combine(destination,"THIRD-PARTY-NOTICES.txt"))) throw new IOException("安装包缺少程序文件。"); File.Copy(Self,Path.Combine(destination,SetupName)); }
 /// <summary>
 /// Returns silently when root is missing, so the finally block in ReplaceFiles can call it on a
 /// staging folder that was already moved. Reparse points at root, web or assets abort the removal.
 /// Folders are deleted only once they are empty, so unknown files keep them in place.
 /// </summary>
 static void RemoveKnownFiles(string root) {
  if(!Directory.Exists(root)) return; string web=Path.Combine(root,"web"),assets=Path.Combine(web,"assets"); if((File.GetAttributes(root)&FileAttributes.ReparsePoint)!=0) throw new IOException("程序目录不是普通目录。"); if(Directory.Exists(web)&&(File.GetAttributes(web)&FileAttributes.ReparsePoint)!=0) throw new IOException("资源目录不是普通目录。"); if(Directory.Exists(assets)) { if((File.GetAttributes(assets)&FileAttributes.ReparsePoint)!=0) throw new IOException("资源目录不是普通目录。"); foreach(string f in Directory.GetFiles(assets)) if(Allowed.IsMatch("web/assets/"+Path.GetFileName(f))) File.Delete(f); DeleteIfEmpty(assets); }
  foreach(string f in new[]{Path.Combine(web,"index.html"),Path.Combine(web,"favicon.ico"),Path.Combine(root,AppName),Path.Combine(root,SetupName),Path.Combine(root,"THIRD-PARTY-NOTICES.txt")}) if(File.Exists(f)) File.Delete(f); DeleteIfEmpty(web); DeleteIfEmpty(root);
 }
 static void DeleteIfEmpty(string path) { if(Directory.Exists(path)&&Directory.GetFileSystemEntries(path).Length==0) Directory.Delete(path); }
 /// <summary>
 /// Creates the shortcut through the WScript.Shell COM object with late binding. It always points
 /// at Target, which is why the test installs skip it. The ",0" selects the executable's first
 /// icon.
 /// </summary>
 static void MakeShortcut() { Type shell=Type.GetTypeFromProgID("WScript.Shell",true); dynamic manager=Activator.CreateInstance(shell); dynamic link=manager.CreateShortcut(Shortcut); link.TargetPath=Path.Combine(Target,AppName); link.WorkingDirectory=Target; link.IconLocation=Path.Combine(Target,AppName)+",0"; link.Description="轻图 CAD DXF 版（本地 DXF）"; link.Save(); }
 /// <summary>
 /// Only opens the mutex and never creates it, so success means another process holds the name. The
 /// handle is disposed before throwing.
 /// </summary>
 static void EnsureClosed() { Mutex existing; if(Mutex.TryOpenExisting(Guard,out existing)) { existing.Dispose(); throw new IOException("请先关闭轻图 CAD 窗口。"); } }
 static string Quote(string value) { return "\""+value+"\""; }
 static bool Ask(string message) { return MessageBox.Show(message,Title,MessageBoxButtons.OKCancel,MessageBoxIcon.Question)==DialogResult.OK; }
 static void Info(string message) { MessageBox.Show(message,Title,MessageBoxButtons.OK,MessageBoxIcon.Information); }
}
