// Stand-in for the gate helper's installer, which is outside this project. It lays an install folder (both
// programs from its own folder, service-host.json unless the folder has one, stubs/provider as provider/) and
// protects a binding JSON into binding.dpapi in the state folder that service-host.json names, as
// HelperService.Load reads it. It does not validate the binding: the helper does.
using System;
using System.IO;
using System.Text;
using System.Security.Cryptography;

public static class Installer {
  static readonly byte[] Entropy = Encoding.UTF8.GetBytes("BelvaVan.GateHelper.Binding.v3");
  static void CopyFolder(string from,string to) {
    Directory.CreateDirectory(to);
    foreach(var file in Directory.GetFiles(from)) File.Copy(file,Path.Combine(to,Path.GetFileName(file)),true);
    foreach(var folder in Directory.GetDirectories(from)) CopyFolder(folder,Path.Combine(to,Path.GetFileName(folder)));
  }
  public static int Main(string[] args) {
    if(args.Length<1||args.Length>2) { Console.Error.WriteLine("usage: mono GateHelper.Installer.exe BINDING_JSON [INSTALL_FOLDER]"); return 2; }
    string own=Path.GetFullPath(AppDomain.CurrentDomain.BaseDirectory), install=Path.GetFullPath(args.Length==2?args[1]:own);
    Directory.CreateDirectory(install);
    foreach(var name in new[]{"GateHelper.exe","GateHelper.exe.config","GateHelper.Desktop.exe","GateHelper.Desktop.exe.config","service-host.json"}) {
      string target=Path.Combine(install,name); if(!File.Exists(target)||(name!="service-host.json"&&install.TrimEnd('/')!=own.TrimEnd('/'))) File.Copy(Path.Combine(own,name),target,true);
    }
    CopyFolder(Path.Combine(own,"..","stubs","provider"),Path.Combine(install,"provider"));
    var settings=HelperService.LoadHostSettings(install); Directory.CreateDirectory(settings.stateDirectory);
    string file=Path.Combine(settings.stateDirectory,"binding.dpapi");
    File.WriteAllBytes(file,ProtectedData.Protect(File.ReadAllBytes(args[0]),Entropy,DataProtectionScope.LocalMachine));
    Console.WriteLine("installed "+install+", binding in "+file);
    return 0;
  }
}
