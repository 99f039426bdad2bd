using System;
using System.IO;
using Xunit;

public class ServiceTests {
  [Fact]
  public void FirstCycleReadsTheControllerAndConfirmsACommand() {
    // One queued command adds code 4821, and controller execution is on.
    using(var installation=new Installation()) using(var cloud=new Cloud(installation,installation.BindingFile,Cloud.Settings(true,new { id="command-1", action="add", code="4821" }))) {
      var status=installation.FirstCycle();
      Assert.Equal(true,status["providerReady"]); Assert.NotNull(status["lastReadSucceededAt"]); Assert.Equal("confirmed",status["writeState"]); Assert.Equal(1,status["writesSent"]); Assert.Null(status["lastOperationError"]);
      // The cloud receives a code snapshot that includes 1111, one of the codes on the controller
      // before the add.
      Assert.Contains("\"1111\"",File.ReadAllText(Path.Combine(cloud.Data,"code-snapshot.json")));
      // 4821 follows the existing three codes, and the file is rewritten in compact form.
      Assert.Equal("[\"1111\",\"2222\",\"3333\",\"4821\"]",File.ReadAllText(installation.ControllerFile).Trim());
      Assert.Contains("\"commandId\":\"command-1\",\"status\":\"confirmed\"",File.ReadAllText(Path.Combine(cloud.Data,"command-results.jsonl")));
    }
  }

  [Theory]
  [InlineData("refused","failed",1,null)]
  [InlineData("flags off","disabled",0,null)]
  [InlineData("lock file","maintenance",0,null)]
  [InlineData("provider error","disabled",0,"CONTROLLER_UNAVAILABLE")]
  public void FirstCycleBranches(string branch,string writeState,int polls,string error) {
    // Each row changes one input. "refused" adds 2222, which is already on the controller. "flags
    // off" turns controller execution off. "lock file" creates the polling lock. "provider error"
    // deletes the controller file.
    using(var installation=new Installation()) using(new Cloud(installation,installation.BindingFile,Cloud.Settings(branch!="flags off",new { id="command-1", action="add", code=branch=="refused"?"2222":"4821" }))) {
      if(branch=="lock file") File.WriteAllText(Path.Combine(installation.State,"command-polling.lock"),"");
      if(branch=="provider error") File.Delete(installation.ControllerFile);
      var status=installation.FirstCycle();
      // Only the refused case polls the cloud once; none of the four sends a write.
      Assert.Equal(writeState,status["writeState"]); Assert.Equal(polls,status["cloudPollingCycles"]); Assert.Equal(0,status["writesSent"]); Assert.Equal(error,status["lastOperationError"]);
      Assert.Equal(branch=="lock file",status["maintenanceMode"]); Assert.Equal(branch!="provider error",status["providerReady"]);
      // The controller file is left as shipped, in its spaced format, unlike the compact form
      // written after a successful add.
      if(branch!="provider error") Assert.Equal("[\"1111\", \"2222\", \"3333\"]",File.ReadAllText(installation.ControllerFile).Trim());
    }
  }
}
