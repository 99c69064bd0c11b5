/*
 * Base device whose virtual members do nothing: StartStream returns handle 0, which callers treat
 * as failure, and the status and service queries return empty strings.
 */
namespace DeviceHostWindows.Devices {
  public class Device {
    public virtual int StartStream(string tuning, string target, out string reason) {
      reason = "";
      return 0;
    }

    public virtual void StopStream(int handle) {

    }

    public virtual void Shutdown() {

    }

    public virtual string GetServiceInformation() {
      return "";
    }

    public virtual string GetStatus() {
      return "";
    }

    public virtual void AddPid(int handle, int pid) {
    }
  }
}
