// Stand-in for the Windows service control manager and System.ServiceProcess.ServiceBase, built
// on non-Windows only: Mono's ServiceBase throws NotImplementedException from RequestAdditionalTime,
// which OnStop calls first, so stop, shutdown and Stop() could not work there.
// Run starts the service, then reads control lines from stdin: "stop", "shutdown"; end of input is
// "stop". A handler that throws leaves the service running, as the manager does.
using System.Threading;

namespace System.ServiceProcess
{
 public class ServiceBase
 {
  public string ServiceName; public bool CanStop, CanShutdown, AutoLog;
  private readonly object gate = new object();
  private bool stopped;
  protected virtual void OnStart(string[] args) { }
  protected virtual void OnStop() { }
  protected virtual void OnShutdown() { }
  // No deadline is kept here, so there is no time to add.
  public void RequestAdditionalTime(int milliseconds) { }
  public void Stop() { Control(false); }
  private void Control(bool shutdown)
  {
   lock (gate)
   {
    if (stopped) return;
    try { if (shutdown) OnShutdown(); else OnStop(); }
    catch (Exception e) { Console.Error.WriteLine(e.Message); return; }
    stopped = true; Monitor.PulseAll(gate);
   }
  }
  public static void Run(ServiceBase service)
  {
   try { service.OnStart(new string[0]); }
   catch (Exception e) { Console.Error.WriteLine(e.Message); Environment.Exit(1); }
   if (service.AutoLog) Console.WriteLine(service.ServiceName + " started");
   Thread reader = new Thread(delegate() {
    string line;
    do
    {
     line = Console.ReadLine();
     if (line == null || line == "stop") service.Control(false); else if (line == "shutdown") service.Control(true);
    } while (line != null); });
   reader.IsBackground = true; reader.Start();
   lock (service.gate) while (!service.stopped) Monitor.Wait(service.gate);
   if (service.AutoLog) Console.WriteLine(service.ServiceName + " stopped");
  }
 }
}
