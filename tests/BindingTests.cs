/*
 * Checks the helper's binding rules two ways. It runs the installed GateHelper.exe with
 * --verify-binding and reads its JSON health report or its error line. It also calls
 * HelperService.Validate and LoadHostSettings directly on altered copies of the example binding
 * and on small service-host.json texts. A second class drives WaitForProviderCompletion and
 * StopProviderTree with fake waiters, a fake cleanup tool and a scripted time budget, recording
 * the calls to show their order and where each gives up.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Collections.Generic;
using Xunit;

public class BindingTests {
  [Fact]
  public void VerifyBindingPrintsHealthOrFails() {
    // The unchanged example binding must verify: exit code 0, with stdout parsed as a JSON health
    // object.
    using(var installation=new Installation()) {
      var verified=installation.Helper("--verify-binding");
      Assert.Equal(0,verified.Item1);
      var health=Installation.Json.Deserialize<Dictionary<string,object>>(verified.Item2);
      // JavaScriptSerializer returns whole numbers as int, so the int literals 101 and 7 compare
      // equal. controllerExecutionEnabled is false here, while --verify-cloud in CloudTests
      // reports the cloud's value instead.
      Assert.Equal(true,health["ok"]); Assert.Equal("6f1c2a9e-3b4d-4c5e-8f70-91a2b3c4d5e6",health["installationId"]); Assert.Equal(101,health["facilityId"]); Assert.Equal(7,health["gateSystemId"]); Assert.Equal(false,health["controllerExecutionEnabled"]);
    }
    // The callback edits the binding before the installer protects it, so the installed helper
    // reads protocolVersion 2.
    using(var installation=new Installation(binding => binding["protocolVersion"]=2)) {
      var refused=installation.Helper("--verify-binding");
      // A refused binding gives exit code 1, an empty stdout and only the generic code on stderr.
      // The specific code that Validate throws, BINDING_INVALID in the rows below, does not appear
      // on the command line.
      Assert.Equal(1,refused.Item1); Assert.Equal("GATE_HELPER_START_OR_VERIFY_FAILED",refused.Item3.Trim()); Assert.Equal("",refused.Item2);
    }
  }

  /// <summary>
  /// Each row changes one field of the example binding and names the message Validate must throw.
  /// The cloudUrl rows show that only an https origin is accepted: no user info, no path beyond
  /// "/", no query or fragment, and not a bare host.
  /// </summary>
  [Theory]
  [InlineData("protocolVersion",2,"BINDING_INVALID")]
  [InlineData("facilityId",0,"BINDING_INVALID")]
  [InlineData("gateSystemId",0,"BINDING_INVALID")]
  [InlineData("installationId","not-a-guid","BINDING_INVALID")]
  [InlineData("organizationId"," ","BINDING_INVALID")]
  [InlineData("token","ExampleBridgeToken0123456789abcdefghijklmn","BINDING_INVALID")]
  [InlineData("installationFingerprint","0123456789abcdef","BINDING_INVALID")]
  [InlineData("executionEnabled",false,"BINDING_INVALID")]
  [InlineData("controllerExecutionEnabled",true,"BINDING_INVALID")]
  [InlineData("installerProfile","main","PROFILE_INVALID")]
  [InlineData("cloudUrl","http://localhost:8443/","CLOUD_ORIGIN_INVALID")]
  [InlineData("cloudUrl","https://user@localhost:8443/","CLOUD_ORIGIN_INVALID")]
  [InlineData("cloudUrl","https://localhost:8443/api","CLOUD_ORIGIN_INVALID")]
  [InlineData("cloudUrl","https://localhost:8443/?a=1","CLOUD_ORIGIN_INVALID")]
  [InlineData("cloudUrl","https://localhost:8443/#a","CLOUD_ORIGIN_INVALID")]
  [InlineData("cloudUrl","localhost","CLOUD_ORIGIN_INVALID")]
  public void ValidateRejectsEachRule(string field,object value,string code) {
    // A fresh dictionary for each row, so the one changed field is its only difference from the
    // example.
    var binding=Installation.ExampleBinding(); binding[field]=value;
    // The unchanged example must pass first, which shows that the thrown code comes from the
    // changed field and not from the base data.
    var valid=Installation.Json.ConvertToType<Binding>(Installation.ExampleBinding()); HelperService.Validate(valid);
    // Urbana and Universal pass while the row for main is refused. The same object is changed in
    // place, so both profiles are checked on an otherwise valid binding.
    foreach(var profile in new[]{"Urbana","Universal"}) { valid.installerProfile=profile; HelperService.Validate(valid); }
    // The exception's Message is the bare code, so it is compared as plain text.
    Assert.Equal(code,Assert.Throws<InvalidOperationException>(() => HelperService.Validate(Installation.Json.ConvertToType<Binding>(binding))).Message);
  }

  /// <summary>
  /// A null code means the text must load. The other rows show that a relative stateDirectory, a
  /// blank serviceName and a missing pipeName are each refused.
  /// </summary>
  [Theory]
  [InlineData("{\"serviceName\":\"S\",\"stateDirectory\":\"/var/lib/s\",\"pipeName\":\"P\"}",null)]
  [InlineData("{\"serviceName\":\"S\",\"stateDirectory\":\"state\",\"pipeName\":\"P\"}","SERVICE_HOST_INVALID")]
  [InlineData("{\"serviceName\":\" \",\"stateDirectory\":\"/var/lib/s\",\"pipeName\":\"P\"}","SERVICE_HOST_INVALID")]
  [InlineData("{\"serviceName\":\"S\",\"stateDirectory\":\"/var/lib/s\"}","SERVICE_HOST_INVALID")]
  public void LoadHostSettingsNeedsNamesAndRootedState(string json,string code) {
    // Each row gets its own temp folder named by a hyphen-free GUID. The finally block deletes it
    // even when an assertion fails.
    string folder=Path.Combine(Path.GetTempPath(),Guid.NewGuid().ToString("N")); Directory.CreateDirectory(folder);
    try {
      File.WriteAllText(Path.Combine(folder,"service-host.json"),json);
      // On success all three values come back as written, the rooted /var/lib/s included.
      if(code==null) { var settings=HelperService.LoadHostSettings(folder); Assert.Equal("S",settings.serviceName); Assert.Equal("/var/lib/s",settings.stateDirectory); Assert.Equal("P",settings.pipeName); }
      else Assert.Equal(code,Assert.Throws<InvalidOperationException>(() => HelperService.LoadHostSettings(folder)).Message);
    } finally { Directory.Delete(folder,true); }
  }
}

public class ProviderWaitTests {
  // The budget that remaining() reads: one value a call, the last repeated.
  static Func<int> Budget(params int[] values) { int call=0; return () => values[Math.Min(call++,values.Length-1)]; }

  [Fact]
  public void WaitForProviderCompletionSharesOneBudgetInOrder() {
    // Builds a fake waiter that records its name with the timeout it was handed and returns the
    // given result.
    var calls=new List<string>(); Func<string,bool,Func<int,bool>> wait=(name,result) => milliseconds => { calls.Add(name+milliseconds); return result; };
    Assert.True(HelperService.WaitForProviderCompletion(wait("exit",true),wait("output",true),wait("error",true),Budget(900,800,700,600,500,400)));
    // Each wait gets the budget read just before it, and a second read follows each wait. Traced:
    // exit gets 900, the check reads 800; output gets 700, the check reads 600; error gets 500,
    // the check reads 400. All reads are above 0, so the result is true.
    Assert.Equal(new[]{"exit900","output700","error500"},calls);
    // Budget(900) repeats 900. Output returns false, so error is never waited on and the result is
    // false.
    calls.Clear(); Assert.False(HelperService.WaitForProviderCompletion(wait("exit",true),wait("output",false),wait("error",true),Budget(900)));
    Assert.Equal(new[]{"exit900","output900"},calls);
    // No time left before a wait, or none left just as it ends, is a failure.
    calls.Clear(); Assert.False(HelperService.WaitForProviderCompletion(wait("exit",true),wait("output",true),wait("error",true),Budget(900,0)));
    // With a budget of 0 before the first wait, no waiter runs at all. That is why calls still
    // holds only exit900 from the case above, where the read of 0 after the exit wait stopped it.
    Assert.False(HelperService.WaitForProviderCompletion(wait("exit",true),wait("output",true),wait("error",true),Budget(0)));
    Assert.Equal(new[]{"exit900"},calls);
    // An exception thrown by a waiter comes back as false instead of escaping.
    Assert.False(HelperService.WaitForProviderCompletion(milliseconds => { throw new AggregateException(); },wait("output",true),wait("error",true),Budget(900)));
  }

  [Fact]
  public void StopProviderTreeActsOnlyOnARunningProviderInTime() {
    // The fake cleanup keeps the ProcessStartInfo it was asked to run and reports exit code 0.
    // exitedAfterCleanup says the provider has exited only once cleanup has run.
    ProcessStartInfo started=null; Func<ProcessStartInfo,Func<int>,int?> cleanup=(start,remaining) => { started=start; return 0; };
    var exitedAfterCleanup=new Func<bool>(() => started!=null);
    Assert.True(HelperService.StopProviderTree(42,exitedAfterCleanup,cleanup,Budget(900)));
    // taskkill /T /F ends the given PID together with its child processes, forcibly.
    Assert.Equal("taskkill.exe",Path.GetFileName(started.FileName)); Assert.Equal("/PID 42 /T /F",started.Arguments);
    // PID 0 counts as no provider: the result is false and no tool starts.
    started=null; Assert.False(HelperService.StopProviderTree(0,exitedAfterCleanup,cleanup,Budget(900))); Assert.Null(started);
    Assert.False(HelperService.StopProviderTree(42,exitedAfterCleanup,cleanup,Budget(0))); Assert.Null(started);
    // A provider already seen exited gives false without cleanup, so true means this call is what
    // stopped it.
    Assert.False(HelperService.StopProviderTree(42,() => true,cleanup,Budget(900))); Assert.Null(started);
    // Cleanup is unverified when the tool fails, the provider is still seen running, or the budget runs out at the end.
    Assert.False(HelperService.StopProviderTree(42,() => false,(start,remaining) => 1,Budget(900)));
    // Budget(900,900,0): the first two reads pass, but the final read is 0, so even a provider
    // that has exited is reported as unverified.
    started=null; Assert.False(HelperService.StopProviderTree(42,exitedAfterCleanup,cleanup,Budget(900,900,0)));
    started=null; Assert.False(HelperService.StopProviderTree(42,() => false,cleanup,Budget(900)));
  }
}
