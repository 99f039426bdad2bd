// Test helpers: an install folder of a test's own, laid by the installer stand-in from out/, the programs run in it
// as a user runs them, and the cloud stand-in started for it.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Diagnostics;
using System.Collections.Generic;
using System.Web.Script.Serialization;
using Xunit;

sealed class Installation : IDisposable {
  /// <summary>
  /// Two levels above the test binaries' folder; out/ and stubs/ are found under it.
  /// </summary>
  public static readonly string Root=Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"..",".."));
  public static readonly JavaScriptSerializer Json=new JavaScriptSerializer();
  /// <summary>
  /// The GUID keeps each test's folder separate. State and BindingFile are set from Folder in the
  /// constructor.
  /// </summary>
  public readonly string Folder=Path.Combine(Path.GetTempPath(),"gate-helper-"+Guid.NewGuid().ToString("N")), State, BindingFile;
  public string ControllerFile { get { return Path.Combine(Folder,"provider","controller-codes.json"); } }
  public string StatusFile { get { return Path.Combine(State,"status.json"); } }
  public Installation(Action<Dictionary<string,object>> change=null) {
    State=Path.Combine(Folder,"state"); BindingFile=Path.Combine(Folder,"binding.json"); Directory.CreateDirectory(Folder);
    // Written before the installer runs. The installer copies service-host.json only when it is
    // missing, so it keeps this one, and the state folder becomes the test's own State.
    File.WriteAllText(Path.Combine(Folder,"service-host.json"),Json.Serialize(new { serviceName="GateHelperTest", stateDirectory=State, pipeName="GateHelperTest" }));
    var binding=ExampleBinding(); var port=new TcpListener(IPAddress.Loopback,0); port.Start(); binding["cloudUrl"]="https://localhost:"+((IPEndPoint)port.LocalEndpoint).Port+"/"; port.Stop();
    // change runs after cloudUrl is set, so a test can override that too. It also runs before the
    // file is written, so the installer protects the changed binding.
    if(change!=null) change(binding); File.WriteAllText(BindingFile,Json.Serialize(binding));
    Assert.Equal(0,Run("mono",Quote(Root,"out","GateHelper.Installer.exe")+" "+Quote(BindingFile)+" "+Quote(Folder)).Item1);
  }
  public static Dictionary<string,object> ExampleBinding() { return Json.Deserialize<Dictionary<string,object>>(File.ReadAllText(Path.Combine(Root,"stubs","installer","example-binding.json"))); }
  public static string Quote(params string[] path) { return "\""+Path.Combine(path)+"\""; }
  /// <summary>
  /// Returns the exit code, stdout and stderr as Item1 to Item3. Both pipes are read asynchronously
  /// before waiting, so a child that fills one pipe cannot stall. After 60 s the child is killed
  /// and a TimeoutException names the command.
  /// </summary>
  public static Tuple<int,string,string> Run(string file,string arguments) {
    using(var process=Process.Start(new ProcessStartInfo(file,arguments) { UseShellExecute=false, RedirectStandardOutput=true, RedirectStandardError=true })) {
      var output=process.StandardOutput.ReadToEndAsync(); var error=process.StandardError.ReadToEndAsync();
      if(!process.WaitForExit(60000)) { process.Kill(); throw new TimeoutException(file+" "+arguments); }
      return Tuple.Create(process.ExitCode,output.Result,error.Result);
    }
  }
  public Tuple<int,string,string> Helper(string argument) { return Run("mono",Quote(Folder,"GateHelper.exe")+" "+argument); }
  public Dictionary<string,object> Status() { return Json.Deserialize<Dictionary<string,object>>(File.ReadAllText(StatusFile)); }
  /// <summary>Starts the service as the host does, waits for its first cycle's status.json, then stops it.</summary>
  public Dictionary<string,object> FirstCycle() {
    // --no-daemon keeps mono-service in the foreground, so this process can watch it and kill it
    // by PID. Its lock file and working directory are in Folder.
    var start=new ProcessStartInfo("mono-service","--no-daemon -l:"+Quote(Folder,"service.lock")+" -d:"+Quote(Folder)+" "+Quote(Folder,"GateHelper.exe")) { UseShellExecute=false };
    start.EnvironmentVariables["NODE_EXTRA_CA_CERTS"]=Path.Combine(Root,"stubs","cloud","tls","cert.pem");
    using(var service=Process.Start(start)) {
      // Polls every 200 ms for status.json and throws if the service exits or 60 s pass first. The
      // finally block sends kill and requires an exit within 20 s, so the service is stopped
      // either way.
      try { for(var waited=Stopwatch.StartNew();!File.Exists(StatusFile);Thread.Sleep(200)) if(service.HasExited||waited.ElapsedMilliseconds>60000) throw new TimeoutException("no status.json"); }
      finally { Run("kill",service.Id.ToString()); Assert.True(service.WaitForExit(20000)); }
    }
    // Read only after the service has stopped.
    return Status();
  }
  public void Dispose() { Directory.Delete(Folder,true); }
}

sealed class Cloud : IDisposable {
  readonly Process process; public readonly string Data;
  public Cloud(Installation installation,string bindingFile,object settings) {
    string folder=Path.Combine(installation.Folder,"cloud"); Data=Path.Combine(folder,"data"); Directory.CreateDirectory(folder);
    File.WriteAllText(Path.Combine(folder,"settings.json"),Installation.Json.Serialize(settings));
    // Only stdout is redirected.
    process=Process.Start(new ProcessStartInfo("node",Installation.Quote(Installation.Root,"stubs","cloud","cloud.js")+" "+Installation.Quote(bindingFile)+" "+Installation.Quote(folder,"settings.json")) { UseShellExecute=false, RedirectStandardOutput=true });
    // Its first line says that it listens.
    Assert.NotNull(process.StandardOutput.ReadLine());
  }
  /// <summary>
  /// commands holds the params objects and is serialized as the list of queued commands. Staged
  /// release is always on, with at most 3 commands per grant.
  /// </summary>
  public static object Settings(bool controllerExecution,params object[] commands) { return new { dataDirectory="data", controllerExecutionEnabled=controllerExecution, stagedCommandReleaseEnabled=true, maxCommandsPerGrant=3, commands }; }
  /// <summary>
  /// Kills the node process outright, with no graceful stop.
  /// </summary>
  public void Dispose() { process.Kill(); process.Dispose(); }
}
