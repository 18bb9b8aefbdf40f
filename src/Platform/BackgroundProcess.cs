/*
 * Runs a process without a window or shell and waits for its exit code.
 */
namespace Zalnovel.Platform {
  public class BackgroundProcess : System.Diagnostics.Process {
    public BackgroundProcess() {
      StartInfo.CreateNoWindow = true;
      StartInfo.UseShellExecute = false;
    }

    public int ExecuteAndWait() {
      // When Start returns false, the result is -1.
      if (!Start()) {
        return -1;
      }
      WaitForExit();
      return this.ExitCode;
    }
  }
}
