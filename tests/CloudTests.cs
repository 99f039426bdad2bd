using System.IO;
using System.Collections.Generic;
using Xunit;

public class CloudTests {
  [Fact]
  public void VerifyCloudAppliesTheCloudsFlags() {
    using(var installation=new Installation()) using(new Cloud(installation,installation.BindingFile,Cloud.Settings(true))) {
      var verified=installation.Helper("--verify-cloud");
      Assert.Equal(0,verified.Item1);
      var health=Installation.Json.Deserialize<Dictionary<string,object>>(verified.Item2);
      Assert.Equal(true,health["controllerExecutionEnabled"]); Assert.Equal(true,health["stagedCommandReleaseEnabled"]); Assert.Equal(3,health["maxCommandsPerGrant"]);
      var status=installation.Status(); Assert.Equal("idle",status["writeState"]); Assert.Equal(true,status["cloudConnected"]); Assert.Equal(false,status["maintenanceMode"]);
      // An empty command-polling.lock in the state folder switches the next verify to maintenance,
      // and the command still exits 0.
      File.WriteAllText(Path.Combine(installation.State,"command-polling.lock"),"");
      Assert.Equal(0,installation.Helper("--verify-cloud").Item1);
      status=installation.Status(); Assert.Equal("maintenance",status["writeState"]); Assert.Equal(true,status["maintenanceMode"]);
    }
  }

  [Fact]
  public void VerifyCloudFailsForATokenTheCloudDoesNotKnow() {
    using(var installation=new Installation()) {
      var other=Installation.Json.Deserialize<Dictionary<string,object>>(File.ReadAllText(installation.BindingFile)); other["token"]="OtherBridgeToken0123456789abcdefghijklmnopq";
      string otherFile=Path.Combine(installation.Folder,"other-binding.json"); File.WriteAllText(otherFile,Installation.Json.Serialize(other));
      using(new Cloud(installation,otherFile,Cloud.Settings(true))) {
        var refused=installation.Helper("--verify-cloud");
        // status.json is absent, so a failed verify leaves no status behind.
        Assert.Equal(1,refused.Item1); Assert.Equal("GATE_HELPER_START_OR_VERIFY_FAILED",refused.Item3.Trim()); Assert.False(File.Exists(installation.StatusFile));
      }
    }
  }
}
