/*
 * Runs a gate helper either as a Windows service or from a desktop tray, after loading a
 * machine-protected binding and starting two background threads. The cloud thread posts a
 * heartbeat every 15 seconds and refreshes the execution flags from the reply. It also runs
 * provider scripts under node.exe for readiness checks, snapshot uploads and, when allowed, one
 * command job per cycle, and it writes status.json after each cycle. The pipe thread answers one
 * health request per connection over a named pipe that only SYSTEM and Administrators can open.
 * OnStart must set the binding before either thread runs, because both threads read it; OnStop
 * sets the shared stop event and waits a bounded time for each thread.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Diagnostics;
using System.Threading;
using System.Globalization;
using System.ServiceProcess;
using System.Security.Cryptography;
using System.Security.Principal;
using System.IO.Pipes;
using System.Drawing;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using System.Collections.Generic;

/// <summary>
/// Deserialized from the protected binding file; Validate fixes the accepted shape of every field.
/// The heartbeat later overwrites the three command-release fields at run time.
/// </summary>
public sealed class Binding { public string installationId, token, organizationId, installerProfile, cloudUrl, installationFingerprint; public long facilityId, gateSystemId; public int protocolVersion; public bool executionEnabled, controllerExecutionEnabled, stagedCommandReleaseEnabled; public int maxCommandsPerGrant; }
/// <summary>
/// Read from service-host.json by LoadHostSettings, which requires an absolute stateDirectory and
/// non-blank names.
/// </summary>
public sealed class HostSettings { public string serviceName, stateDirectory, pipeName; }

public sealed class HelperService : ServiceBase {
  /// <summary>
  /// DPAPI only unprotects when given the same entropy that was used to protect the data, so
  /// changing these bytes makes every existing binding.dpapi unreadable.
  /// </summary>
  static readonly byte[] Entropy = Encoding.UTF8.GetBytes("BelvaVan.GateHelper.Binding.v3");
  /// <summary>
  /// The budget for a command job is 600000 ms, or ten minutes. Of that, CommandCleanupReserveMs is
  /// held back from the provider wait so a process-tree kill still fits inside the cap; OnStop also
  /// uses the reserve as the pipe thread's join limit.
  /// </summary>
  public const int CommandJobTimeoutMs = 600000;
  public const int CommandCleanupReserveMs = 5000;
  readonly HostSettings settings;
  readonly bool desktopMode;
  readonly ManualResetEvent stop = new ManualResetEvent(false);
  /// <summary>
  /// The binding is shared by both threads: the cloud loop rewrites its flags while the pipe thread
  /// reads them in Health. stopping is volatile so both loops see the change.
  /// </summary>
  Binding binding; Thread cloud, pipe; volatile bool stopping;
  static JavaScriptSerializer Json { get { return new JavaScriptSerializer(); } }
  public HelperService(HostSettings value, bool interactiveDesktop = false) { settings=value; desktopMode=interactiveDesktop; ServiceName=value.serviceName; CanStop=true; AutoLog=true; }
  static string ReadString(Stream input) { using(var reader=new StreamReader(input,Encoding.UTF8)) return reader.ReadToEnd(); }
  /// <summary>
  /// Rejects any binding that lacks protocol 3, positive ids, a GUID installation id, a
  /// 43-character token or a 64-character fingerprint. A stored binding must also have
  /// executionEnabled true and controllerExecutionEnabled false; only a heartbeat can switch
  /// controller execution on.
  /// </summary>
  public static void Validate(Binding b) {
    Guid installation;
    if (b==null||b.protocolVersion!=3||b.facilityId<1||b.gateSystemId<1||!Guid.TryParse(b.installationId,out installation)||String.IsNullOrWhiteSpace(b.organizationId)||b.token==null||b.token.Length!=43||b.installationFingerprint==null||b.installationFingerprint.Length!=64||!b.executionEnabled||b.controllerExecutionEnabled) throw new InvalidOperationException("BINDING_INVALID");
    if(b.installerProfile!="Main"&&b.installerProfile!="Urbana"&&b.installerProfile!="Universal") throw new InvalidOperationException("PROFILE_INVALID");
    Uri cloud; if(!Uri.TryCreate(b.cloudUrl,UriKind.Absolute,out cloud)||cloud.Scheme!="https"||cloud.UserInfo!=""||cloud.AbsolutePath!="/"||cloud.Query!=""||cloud.Fragment!="") throw new InvalidOperationException("CLOUD_ORIGIN_INVALID");
  }
  /// <summary>
  /// Reads binding.dpapi from the state directory and unprotects it with machine scope, then
  /// deserializes and validates it. The plaintext buffer is zeroed even when validation throws, and
  /// any exception reaches the caller, so OnStart and both verify modes fail.
  /// </summary>
  Binding Load() {
    byte[] encrypted=File.ReadAllBytes(Path.Combine(settings.stateDirectory,"binding.dpapi"));
    byte[] json=ProtectedData.Unprotect(encrypted,Entropy,DataProtectionScope.LocalMachine);
    try { var value=Json.Deserialize<Binding>(Encoding.UTF8.GetString(json)); Validate(value); return value; }
    finally { Array.Clear(json,0,json.Length); }
  }
  /// <summary>
  /// This body is sent with every Post, so the cloud can match the installation on each call.
  /// </summary>
  object Identity() { return new { protocolVersion=3, installationFingerprint=binding.installationFingerprint, facilityId=binding.facilityId, gateSystemId=binding.gateSystemId, helperVersion="gate-helper-3.0.0", windowsService=true }; }
  /// <summary>
  /// Posts the identity to an action under the cloud origin, with redirects off, 15-second
  /// timeouts, the bearer token and the installation id header. The reply must be HTTP 200 and JSON
  /// with protocolVersion 3, executionEnabled true and a controllerExecutionEnabled key, or the
  /// call throws; callers then read the flags from the returned dictionary.
  /// </summary>
  Dictionary<string,object> Post(string action) {
    var request=(HttpWebRequest)WebRequest.Create(binding.cloudUrl.TrimEnd('/')+"/portal-api/internal/doorking-bridge/"+action);
    request.Method="POST"; request.AllowAutoRedirect=false; request.Timeout=15000; request.ReadWriteTimeout=15000; request.ContentType="application/json";
    request.Headers[HttpRequestHeader.Authorization]="Bearer "+binding.token; request.Headers["X-BelvaVan-Bridge-ID"]=binding.installationId;
    byte[] payload=Encoding.UTF8.GetBytes(Json.Serialize(Identity())); request.ContentLength=payload.Length; using(var stream=request.GetRequestStream()) stream.Write(payload,0,payload.Length);
    using(var response=(HttpWebResponse)request.GetResponse()) {
      if(response.StatusCode!=HttpStatusCode.OK) throw new InvalidOperationException("CLOUD_RESPONSE_INVALID");
      var result=Json.Deserialize<Dictionary<string,object>>(ReadString(response.GetResponseStream()));
      if(!result.ContainsKey("protocolVersion")||Convert.ToInt32(result["protocolVersion"])!=3||!result.ContainsKey("executionEnabled")||!Object.Equals(result["executionEnabled"],true)||!result.ContainsKey("controllerExecutionEnabled")) throw new InvalidOperationException("CLOUD_PROTOCOL_MISMATCH");
      return result;
    }
  }
  string ProviderRoot() { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"provider"); }
  /// <summary>
  /// Turns free text into a short error code. It scans non-empty lines in order, keeps the text
  /// after the last colon, and returns the first 3 to 80 character token made only of A–Z, 0–9 and
  /// underscore. For example, "Error: PROVIDER_TIMEOUT" gives PROVIDER_TIMEOUT, while "timed out"
  /// gives the fallback.
  /// </summary>
  static string SafeCode(string value,string fallback) {
    foreach(var raw in (value??"").Split(new[]{'\r','\n'},StringSplitOptions.RemoveEmptyEntries)) {
      var token=raw.Trim(); var marker=token.LastIndexOf(':'); if(marker>=0) token=token.Substring(marker+1).Trim();
      if(token.Length<3||token.Length>80) continue;
      bool valid=true; foreach(var ch in token) if(ch!='_'&&(ch<'A'||ch>'Z')&&(ch<'0'||ch>'9')){valid=false;break;}
      if(valid) return token;
    }
    return fallback;
  }
  /// <summary>
  /// Waits in order for process exit, then the end of stdout, then the end of stderr. Each wait
  /// gets whatever budget remains at that moment, so with 1200 ms left and an exit after 1000 ms,
  /// stdout gets about 200 ms. It returns false if the budget is used up before or after any wait,
  /// if a wait times out, or if anything throws.
  /// </summary>
  internal static bool WaitForProviderCompletion(Func<int,bool> exited,Func<int,bool> outputFinished,Func<int,bool> errorFinished,Func<int> remaining) {
    try {
      foreach(var waitForCompletion in new Func<int,bool>[]{exited,outputFinished,errorFinished}) {
        int milliseconds=remaining();
        if(milliseconds<=0||!waitForCompletion(milliseconds)||remaining()<=0) return false;
      }
      return true;
    } catch { return false; }
  }
  /// <summary>
  /// Returns false without acting when the id is not positive, no time remains, or the process has
  /// already exited. Otherwise it runs taskkill with /T /F on the provider's tree, and returns true
  /// only when the tool exits 0 in time and the provider then reports exited with budget still
  /// left.
  /// </summary>
  internal static bool StopProviderTree(int providerId,Func<bool> providerExited,Func<ProcessStartInfo,Func<int>,int?> runCleanup,Func<int> remaining) {
    try {
      if(providerId<=0||remaining()<=0||providerExited()) return false;
      var taskkill=Path.Combine(Environment.SystemDirectory,"taskkill.exe");
      var start=new ProcessStartInfo { FileName=taskkill, Arguments="/PID " + providerId.ToString(CultureInfo.InvariantCulture) + " /T /F", UseShellExecute=false, CreateNoWindow=true, WindowStyle=ProcessWindowStyle.Hidden };
      return runCleanup(start,remaining)==0&&remaining()>0&&providerExited()&&remaining()>0;
    } catch { return false; }
  }
  /// <summary>
  /// Returns null when there is no budget, the process does not start, the wait times out or the
  /// budget runs out. The finally block kills the tool if it is still running, so it never outlives
  /// the call.
  /// </summary>
  static int? RunCleanupTool(ProcessStartInfo start,Func<int> remaining) {
    if(remaining()<=0) return null;
    using(var tool=Process.Start(start)) { if(tool==null) return null;
      try { int limit=remaining(); return limit<=0||!tool.WaitForExit(limit)||remaining()<=0?(int?)null:tool.ExitCode; }
      finally { try { if(!tool.HasExited) tool.Kill(); } catch {} }
    }
  }
  /// <summary>
  /// Runs a provider script with node.exe from the provider folder, passing the token, config path,
  /// fingerprint and the caller's variables through the environment. A job counts as a command job
  /// when the command URL variable is set.
  /// </summary>
  string RunProvider(string script,IDictionary<string,string> variables,int timeoutMs) {
    var elapsed=Stopwatch.StartNew();
    bool commandJob=variables.ContainsKey("BELVAVAN_DOORKING_COMMAND_URL");
    // With the 600000 ms cap, the provider waits at most 595000 ms, leaving 5000 ms for the tree
    // kill within the same budget.
    if(commandJob) timeoutMs=Math.Min(timeoutMs,CommandJobTimeoutMs);
    // Clamps elapsed time to the int range and floors the result at zero, so the budget never goes
    // negative.
    Func<int> remaining=()=>Math.Max(0,timeoutMs-(int)Math.Min(Int32.MaxValue,elapsed.ElapsedMilliseconds));
    Func<int> providerRemaining=()=>Math.Max(0,remaining()-(commandJob?CommandCleanupReserveMs:0));
    var start=new ProcessStartInfo { FileName=Path.Combine(ProviderRoot(),"node.exe"), Arguments="\""+Path.Combine(ProviderRoot(),"server","integrations","providers","doorking",script)+"\"", WorkingDirectory=ProviderRoot(), UseShellExecute=false, CreateNoWindow=true, WindowStyle=ProcessWindowStyle.Hidden, RedirectStandardOutput=true, RedirectStandardError=true };
    start.EnvironmentVariables["BELVAVAN_DOORKING_BRIDGE_TOKEN"]=binding.token; start.EnvironmentVariables["BELVAVAN_DOORKING_CONFIG_FILE"]=Path.Combine(ProviderRoot(),"doorking-installation.json"); start.EnvironmentVariables["BELVAVAN_DOORKING_INSTALLATION_FINGERPRINT"]=binding.installationFingerprint; foreach(var pair in variables) start.EnvironmentVariables[pair.Key]=pair.Value;
    if(commandJob&&desktopMode) start.EnvironmentVariables["BELVAVAN_DOORKING_INTERACTIVE_DESKTOP"]="true";
    // Gives the script its absolute deadline in Unix epoch milliseconds, which is now plus the
    // full remaining budget, reserve included.
    if(commandJob) start.EnvironmentVariables["BELVAVAN_DOORKING_JOB_DEADLINE_MS"]=(DateTime.UtcNow.AddMilliseconds(remaining()) - new DateTime(1970,1,1,0,0,0,DateTimeKind.Utc)).TotalMilliseconds.ToString("0",CultureInfo.InvariantCulture);
    // Fails before starting a process when no provider time is left.
    if(providerRemaining()<=0) throw new InvalidOperationException("PROVIDER_TIMEOUT");
    using(var process=Process.Start(start)) {
      if(process==null) throw new InvalidOperationException("PROVIDER_START_FAILED");
      // Both streams begin draining at once, so a child that fills one pipe buffer cannot block
      // while the host waits on the other.
      int providerId=process.Id; var output=process.StandardOutput.ReadToEndAsync(); var error=process.StandardError.ReadToEndAsync();
      if(!WaitForProviderCompletion(process.WaitForExit,output.Wait,error.Wait,providerRemaining)) {
        // A command job has its whole tree killed, and the error says whether cleanup was
        // confirmed; any other job only has the direct process killed.
        if(commandJob) {
          bool cleanupVerified=StopProviderTree(providerId,()=>process.WaitForExit(0),RunCleanupTool,remaining);
          throw new InvalidOperationException(cleanupVerified?"PROVIDER_TIMEOUT":"PROVIDER_TIMEOUT_CLEANUP_UNVERIFIED");
        }
        try { process.Kill(); } catch {}
        throw new InvalidOperationException("PROVIDER_TIMEOUT");
      }
      // A non-zero exit surfaces a code pulled from stderr instead of the raw text.
      if(process.ExitCode!=0) throw new InvalidOperationException(SafeCode(error.Result,"PROVIDER_FAILED"));
      return output.Result.Trim();
    }
  }
  /// <summary>
  /// The snapshot upload gets 30 s, the readiness check gets 15 s, and the command job gets the
  /// full 600 s budget.
  /// </summary>
  string ReadSnapshot() { return RunProvider("snapshot-uploader.js", new Dictionary<string,string>{{"BELVAVAN_DOORKING_SNAPSHOT_URL", binding.cloudUrl.TrimEnd('/')+"/provider-events/doorking/local/code-snapshot"}}, 30000); }
  string ProviderReady() { return RunProvider("cloud-command-worker.js", new Dictionary<string,string>{{"BELVAVAN_DOORKING_READINESS_ONLY","true"}}, 15000); }
  string WriteNext() { return RunProvider("cloud-command-worker.js", new Dictionary<string,string>{{"BELVAVAN_DOORKING_COMMAND_URL", binding.cloudUrl.TrimEnd('/')+"/provider-events/doorking/local/commands"}}, CommandJobTimeoutMs); }
  /// <summary>
  /// The presence of this lock file means maintenance. It is checked at the start of each cycle and
  /// again just before a command job.
  /// </summary>
  bool MaintenanceMode() { return File.Exists(Path.Combine(settings.stateDirectory,"command-polling.lock")); }
  void Status(bool connected,string error,string readAt,string writeState,long sent,long polls,bool providerReady,bool maintenanceMode) {
    var json=Json.Serialize(new { serviceName=settings.serviceName, protocolVersion=3, installationId=binding.installationId, facilityId=binding.facilityId, gateSystemId=binding.gateSystemId, installerProfile=binding.installerProfile, cloudConnected=connected, lastRunAt=DateTime.UtcNow.ToString("o"), lastReadSucceededAt=readAt, providerReady=providerReady, maintenanceMode=maintenanceMode, writeState=writeState, controllerExecutionEnabled=binding.controllerExecutionEnabled, cloudPollingCycles=polls, writesSent=sent, lastOperationError=error });
    // Writes a temporary file and then swaps it in, so status.json is replaced whole rather than
    // rewritten in place.
    string final=Path.Combine(settings.stateDirectory,"status.json"); string temp=final+".tmp"; File.WriteAllText(temp,json,new UTF8Encoding(false));
    if(File.Exists(final)) File.Replace(temp,final,null); else File.Move(temp,final);
  }
  /// <summary>
  /// Waits 15 s between cycles on the stop event, which returns at once when the service stops.
  /// cycle only advances after a successful heartbeat, so readiness attempts and snapshot uploads
  /// run on successful cycles 0, 4, 8 and so on.
  /// </summary>
  void CloudLoop() {
    string lastRead=null; string writeState="disabled"; string operationError=null; string snapshotError=null; long sent=0; long polls=0; int cycle=0; bool providerReady=false;
    while(!stopping) {
      bool connected=false;
      bool maintenanceRequested=MaintenanceMode();
      try {
        var heartbeat=Post("heartbeat"); connected=true;
        // These flags are replaced on every heartbeat, and a missing key reads as false or 0.
        binding.controllerExecutionEnabled=heartbeat.ContainsKey("controllerExecutionEnabled")&&Object.Equals(heartbeat["controllerExecutionEnabled"],true);
        binding.stagedCommandReleaseEnabled=heartbeat.ContainsKey("stagedCommandReleaseEnabled")&&Object.Equals(heartbeat["stagedCommandReleaseEnabled"],true);
        binding.maxCommandsPerGrant=heartbeat.ContainsKey("maxCommandsPerGrant")?Convert.ToInt32(heartbeat["maxCommandsPerGrant"]):0;
        // Readiness is retried until its first success, and providerReady is never reset after
        // that.
        if(!providerReady&&cycle%4==0) { try { ProviderReady(); providerReady=true; operationError=null; } catch(Exception ex) { operationError=SafeCode(ex.Message,"PROVIDER_DIRECTORY_ACCESS_DENIED"); } }
        // A snapshot failure is rethrown so this cycle skips the command job, and the catch writes
        // status with the snapshot error.
        if(cycle++%4==0) { try { ReadSnapshot(); lastRead=DateTime.UtcNow.ToString("o"); snapshotError=null; } catch(Exception ex) { snapshotError=SafeCode(ex.Message,"SNAPSHOT_UPLOAD_FAILED"); throw; } }
        if(maintenanceRequested) writeState="maintenance";
        else if(binding.controllerExecutionEnabled&&providerReady) {
          if(stopping||MaintenanceMode()) { maintenanceRequested=true; writeState="maintenance"; }
          else {
          // writeState stays "unknown" if WriteNext throws, and the catch reports that state.
          polls++; writeState="unknown"; var result=WriteNext();
          // The outcome comes from substring matches on the script output, checked in the order
          // confirmed, failed, unknown; anything else counts as idle. Only a confirmed result adds
          // to sent.
          if(result.Contains("\"status\":\"confirmed\"")) { sent++; writeState="confirmed"; }
          else if(result.Contains("\"status\":\"failed\"")) writeState="failed";
          else if(result.Contains("\"status\":\"unknown\"")) writeState="unknown";
          else writeState="idle";
          }
        }
        else writeState=binding.controllerExecutionEnabled?"blocked_provider_readiness":"disabled";
        Status(true,operationError??snapshotError,lastRead,writeState,sent,polls,providerReady,maintenanceRequested);
      } catch(Exception ex) {
        // The error shown prefers the readiness error, then the snapshot error, then a code from
        // the exception. A failed status write is swallowed so the loop keeps running.
        try { Status(connected,operationError??snapshotError??SafeCode(ex.Message,"CLOUD_OR_PROVIDER_OPERATION_FAILED"),lastRead,writeState,sent,polls,providerReady,maintenanceRequested); } catch { }
      }
      stop.WaitOne(15000);
    }
  }
  string Health() { return Json.Serialize(new { ok=true, serviceName=settings.serviceName, protocolVersion=3, facilityId=binding.facilityId, gateSystemId=binding.gateSystemId, installerProfile=binding.installerProfile, installationId=binding.installationId, permissions=new[]{"read_residents","write_one","health"}, controllerExecutionEnabled=binding.controllerExecutionEnabled, stagedCommandReleaseEnabled=binding.stagedCommandReleaseEnabled, maxCommandsPerGrant=binding.maxCommandsPerGrant }); }
  /// <summary>
  /// Turns off inherited rules and grants full control only to LocalSystem and the Administrators
  /// group.
  /// </summary>
  PipeSecurity Security() {
    var security=new PipeSecurity(); security.SetAccessRuleProtection(true,false);
    foreach(var sid in new[]{WellKnownSidType.LocalSystemSid,WellKnownSidType.BuiltinAdministratorsSid}) security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(sid,null),PipeAccessRights.FullControl,System.Security.AccessControl.AccessControlType.Allow));
    return security;
  }
  /// <summary>
  /// Serves one client at a time: each connection gets one line read and one reply, then the pipe
  /// is disposed and created again. Any exception, including JSON that will not parse, causes a
  /// one-second pause unless the service is stopping.
  /// </summary>
  void PipeLoop() {
    while(!stopping) {
      try {
        using(var pipeStream=new NamedPipeServerStream(settings.pipeName,PipeDirection.InOut,1,PipeTransmissionMode.Message,PipeOptions.Asynchronous,4096,4096,Security())) {
          // WaitAny returns a non-zero index when the stop event fired first, which ends the loop.
          var connected=pipeStream.BeginWaitForConnection(null,null); if(WaitHandle.WaitAny(new WaitHandle[]{connected.AsyncWaitHandle,stop})!=0) break; pipeStream.EndWaitForConnection(connected);
          using(var reader=new StreamReader(pipeStream,Encoding.UTF8,false,1024,true)) using(var writer=new StreamWriter(pipeStream,new UTF8Encoding(false),1024,true){AutoFlush=true}) {
            // A client that sends no line within 3 s is dropped. A line of 4096 characters or more
            // is treated as no request.
            var line=reader.ReadLineAsync(); if(!line.Wait(3000)) continue; string json=line.Result; Dictionary<string,object> request=json!=null&&json.Length<4096?Json.Deserialize<Dictionary<string,object>>(json):null;
            // Only the health action gets a real answer; every other request gets the same fixed
            // refusal.
            writer.WriteLine(request!=null&&request.ContainsKey("action")&&Object.Equals(request["action"],"health")?Health():"{\"ok\":false,\"error\":\"CONTROLLER_EXECUTION_DISABLED\"}");
          }
        }
      } catch { if(!stopping) stop.WaitOne(1000); }
    }
  }
  /// <summary>
  /// If Load throws, the service fails to start. The stop event is reset so a restart works, and
  /// the threads run in the background so they never keep the process alive.
  /// </summary>
  protected override void OnStart(string[] args) { binding=Load(); stopping=false; stop.Reset(); cloud=new Thread(CloudLoop){IsBackground=true}; pipe=new Thread(PipeLoop){IsBackground=true}; cloud.Start(); pipe.Start(); }
  /// <summary>
  /// The 16000 ms join just covers one 15 s wait, but a running command job can outlast it.
  /// </summary>
  protected override void OnStop() { stopping=true; stop.Set(); if(pipe!=null) pipe.Join(CommandCleanupReserveMs); if(cloud!=null) cloud.Join(16000); }
  /// <summary>
  /// Refuses to start unless the Windows service is stopped. A ServiceController error for a
  /// service that is not installed is swallowed, so startup goes ahead in that case.
  /// </summary>
  public void StartInteractive() {
    if(!Environment.UserInteractive) throw new InvalidOperationException("INTERACTIVE_DESKTOP_REQUIRED");
    using(var service=new ServiceController(settings.serviceName)) {
      try { service.Refresh(); if(service.Status!=ServiceControllerStatus.Stopped) throw new InvalidOperationException("WINDOWS_SERVICE_MUST_BE_STOPPED"); }
      catch(InvalidOperationException error) { if(error.Message=="WINDOWS_SERVICE_MUST_BE_STOPPED") throw; }
    }
    OnStart(new string[0]);
  }
  public void StopInteractive() { OnStop(); }
  public static HostSettings LoadHostSettings(string baseDirectory) {
    string file=Path.Combine(baseDirectory,"service-host.json"); var value=new JavaScriptSerializer().Deserialize<HostSettings>(File.ReadAllText(file));
    if(value==null||!Path.IsPathRooted(value.stateDirectory)||String.IsNullOrWhiteSpace(value.serviceName)||String.IsNullOrWhiteSpace(value.pipeName)) throw new InvalidOperationException("SERVICE_HOST_INVALID");
    return value;
  }
  /// <summary>
  /// Forces TLS 1.2. --verify-binding loads the binding and prints health without using the
  /// network. --verify-cloud also sends a heartbeat, applies its flags, writes a status with zero
  /// counters and prints health. Any failure prints one code and returns 1.
  /// </summary>
  public static int Main(string[] args) {
    ServicePointManager.SecurityProtocol=SecurityProtocolType.Tls12; try {
      var settings=LoadHostSettings(AppDomain.CurrentDomain.BaseDirectory); var service=new HelperService(settings);
      if(args.Length==1&&args[0]=="--verify-binding") { service.binding=service.Load(); Console.WriteLine(service.Health()); return 0; }
      if(args.Length==1&&args[0]=="--verify-cloud") {
        // Applies the heartbeat flags the same way CloudLoop does, so the health output shows what
        // the cloud currently allows.
        service.binding=service.Load(); var heartbeat=service.Post("heartbeat"); service.binding.controllerExecutionEnabled=heartbeat.ContainsKey("controllerExecutionEnabled")&&Object.Equals(heartbeat["controllerExecutionEnabled"],true); service.binding.stagedCommandReleaseEnabled=heartbeat.ContainsKey("stagedCommandReleaseEnabled")&&Object.Equals(heartbeat["stagedCommandReleaseEnabled"],true); service.binding.maxCommandsPerGrant=heartbeat.ContainsKey("maxCommandsPerGrant")?Convert.ToInt32(heartbeat["maxCommandsPerGrant"]):0;
        bool maintenanceMode=service.MaintenanceMode();
        service.Status(true,null,null,maintenanceMode?"maintenance":"idle",0,0,false,maintenanceMode);
        Console.WriteLine(service.Health());
        return 0;
      }
      ServiceBase.Run(service); return 0;
    } catch { Console.Error.WriteLine("GATE_HELPER_START_OR_VERIFY_FAILED"); return 1; }
  }
}

/// <summary>
/// Runs the helper inside a signed-in session as a single instance with a tray icon. It requires an
/// interactive administrator, starts the service in desktop mode so command jobs are flagged for
/// the interactive desktop, and pumps messages until Exit is chosen, after which it stops the
/// service.
/// </summary>
public static class DesktopProgram {
  const string MutexName="Global\\BelvaVan.GateHelper.Desktop.v3";

  [STAThread]
  public static int Main() {
    ServicePointManager.SecurityProtocol=SecurityProtocolType.Tls12;
    bool created;
    // The Global prefix makes the mutex visible across sessions, and created is false when another
    // process already holds it.
    using(var singleInstance=new Mutex(true,MutexName,out created)) {
      if(!created) {
        MessageBox.Show("BelvaVan Gate Helper is already running in this Windows session.","BelvaVan Gate Helper",MessageBoxButtons.OK,MessageBoxIcon.Information);
        return 0;
      }
      var user=new WindowsPrincipal(WindowsIdentity.GetCurrent());
      if(!Environment.UserInteractive||!user.IsInRole(WindowsBuiltInRole.Administrator)) {
        MessageBox.Show("Run BelvaVan Gate Helper as administrator from the signed-in Windows desktop.","BelvaVan Gate Helper",MessageBoxButtons.OK,MessageBoxIcon.Error);
        return 1;
      }
      HelperService service=null;
      NotifyIcon tray=null;
      try {
        var settings=HelperService.LoadHostSettings(AppDomain.CurrentDomain.BaseDirectory);
        service=new HelperService(settings,true);
        service.StartInteractive();
        var menu=new ContextMenuStrip();
        var status=new ToolStripMenuItem("Gate Helper is running") { Enabled=false };
        var exit=new ToolStripMenuItem("Exit Gate Helper");
        menu.Items.Add(status);
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(exit);
        tray=new NotifyIcon { Icon=SystemIcons.Shield, Text="BelvaVan Gate Helper", Visible=true, ContextMenuStrip=menu };
        tray.DoubleClick+=delegate {
            MessageBox.Show("BelvaVan Gate Helper is running in this signed-in Windows session. DoorKing operations will appear on this desktop.","BelvaVan Gate Helper",MessageBoxButtons.OK,MessageBoxIcon.Information);
        };
        // ExitThread ends Application.Run, which lets the finally block hide the tray icon and
        // stop the service.
        exit.Click+=delegate { Application.ExitThread(); };
        Application.Run();
        return 0;
      } catch(Exception) {
        MessageBox.Show("BelvaVan Gate Helper could not start. Confirm the Windows service is stopped and the protected installation is intact.","BelvaVan Gate Helper",MessageBoxButtons.OK,MessageBoxIcon.Error);
        return 1;
      } finally {
        if(tray!=null) {
          tray.Visible=false;
          tray.Dispose();
        }
        if(service!=null) {
          try { service.StopInteractive(); } catch { }
        }
      }
    }
  }
}
