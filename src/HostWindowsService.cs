/*
 * Runs a Java host as a Windows service. Start launches the host jar with "serve" and the data
 * directory. Stop repeatedly launches a second "stop" process until the serving child exits or a
 * deadline passes. The child field is shared with the exit handler: an unexpected exit code of 0
 * stops the service, and any other code ends the service process with code 1.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.ServiceProcess;

public sealed class HostWindowsService : ServiceBase
{
 private Process child;
 private readonly string data;
 private readonly string root;
 public HostWindowsService(string dataDirectory, string programDirectory)
 { data = Path.GetFullPath(dataDirectory); root = Path.GetFullPath(programDirectory);
  ServiceName = "WorkshopPlanHost"; CanStop = true; CanShutdown = true; AutoLog = true; }
 private static string Quote(string value)
 {
  // Trailing backslashes are doubled so they do not escape the closing quote, e.g. C:\data\
  // becomes "C:\data\\".
  int trailingSlashes = value.Length - value.TrimEnd('\\').Length;
  return "\"" + value.Replace("\"", "\\\"") + new string('\\', trailingSlashes) + "\"";
 }
 private void RequireOnlineProgram()
 {
  string marker = Path.Combine(data, "control", "online-only-required");
  // Without a marker no check is made, while a directory marker fails below because File.Exists is
  // false for directories.
  if (!File.Exists(marker) && !Directory.Exists(marker)) return;
  string desc = Path.Combine(root, "host-package.json");
  // The descriptor must be a regular file of at most 16384 bytes whose text has "onlineWorkshop":
  // 1 followed by a comma or closing brace.
  if (!File.Exists(marker) || (File.GetAttributes(marker) & FileAttributes.ReparsePoint) != 0
   || !File.Exists(desc) || (File.GetAttributes(desc) & FileAttributes.ReparsePoint) != 0
   || new FileInfo(desc).Length > 16384
   || !System.Text.RegularExpressions.Regex.IsMatch(File.ReadAllText(desc), "\"onlineWorkshop\"\\s*:\\s*1\\s*[,}]"))
   throw new InvalidOperationException("This workshop requires an online-only host. Legacy program files are retained but cannot be started. Install a verified online-only package.");
 }
 private Process Launch(string command)
 {
  if (command == "serve") RequireOnlineProgram();
  ProcessStartInfo info = new ProcessStartInfo(Path.Combine(root, "runtime", "bin", "java.exe"));
  info.Arguments = "-Xms64m -Xmx4g -XX:+ExitOnOutOfMemoryError " + Quote("-XX:ErrorFile=" + Path.Combine(data, "control", "hs_err_pid%p.log"))
   + " -jar " + Quote(Path.Combine(root, "host.jar")) + " " + command + " " + Quote(data);
  info.UseShellExecute = false; info.CreateNoWindow = true; info.WorkingDirectory = root;
  return Process.Start(info);
 }
 protected override void OnStart(string[] args)
 {
  child = Launch("serve");
  child.Exited += delegate(object s, EventArgs e) {
   // Exits of a process that is no longer current, such as one OnStop cleared, are ignored.
   Process finished = (Process) s; if (!Object.ReferenceEquals(child, finished)) return;
   if (finished.ExitCode == 0) Stop(); else Environment.Exit(1); };
  child.EnableRaisingEvents = true;
  // A child that has already exited fails the start.
  if (child.HasExited) throw new InvalidOperationException("Workshop host could not start. Run status/setup in a terminal.");
 }
 protected override void OnStop()
 {
  // Clearing child first keeps the Exited handler from reacting to the requested exit.
  Process running = child; child = null;
  if (running == null) return;
  try
  {
   // The requested 65 seconds exceeds the 55-second loop deadline.
   RequestAdditionalTime(65000);
   DateTime deadline = DateTime.UtcNow.AddSeconds(55);
   while (!running.HasExited)
   {
    using (Process stopper = Launch("stop"))
    {
     if (!stopper.WaitForExit(25000)) throw new InvalidOperationException("Host stop is still pending.");
     if (stopper.ExitCode != 0) throw new InvalidOperationException("Host stop request failed.");
    }
    if (running.WaitForExit(500)) break;
    if (DateTime.UtcNow >= deadline) throw new InvalidOperationException("Host is still finishing its work; it was not forcibly terminated.");
   }
   running.Dispose();
  }
  catch { child = running; if (running.HasExited) Environment.Exit(1); throw; }
 }
 protected override void OnShutdown() { OnStop(); }
 public static void Main(string[] args)
 {
  // The two arguments are the data directory and the program directory.
  if (args.Length != 2)
  {
   Console.Error.WriteLine("This is the background service executable; do not run it directly. Run hostrun.cmd from the extracted package instead.");
   Environment.ExitCode = 2;
   return;
  }
  ServiceBase.Run(new HostWindowsService(args[0], args[1]));
 }
}
