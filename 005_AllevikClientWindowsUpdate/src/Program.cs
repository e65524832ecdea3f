/*
 * Applies an update while a wait dialog is shown, then starts the application. A background task
 * waits up to 30 seconds for a named process to exit. It then runs the installer passed as the
 * first argument, waits for it and deletes it, or pauses ten seconds when there is no argument.
 * The UI thread polls the task while pumping messages, then rethrows any failure. Any exception is
 * written to a log file under the local application data folder.
 */
namespace Allevik.Client.Windows.Update {
  using System;
  using System.Diagnostics;
  using System.IO;
  using System.Threading;
  using System.Threading.Tasks;
  using System.Windows.Forms;

  internal static class Program {
    [STAThread]
    static void Main(string[] args) {
      try {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);

        var dlg = new PleaseWaitDialog();
        dlg.Show();

        var task = Task.Run(async () => {
          var stop = DateTime.UtcNow + TimeSpan.FromSeconds(30);

          // Polls every 100 ms, and the 30-second cutoff lets the update go ahead even if the
          // process never exits.
          while (Process.GetProcessesByName("GS4").Length > 0 && DateTime.UtcNow < stop) {
            Thread.Sleep(TimeSpan.FromSeconds(0.1));
          }

          dlg.SetStatus("Applying update...");

          if (args.Length > 0) {
            var p = new Process();
            p.StartInfo.FileName = args[0];
            p.StartInfo.Arguments = "/S";
            p.Start();
            p.WaitForExit();
            File.Delete(args[0]);
          }
          else {
            await Task.Delay(TimeSpan.FromSeconds(10));
          }
        });

        // Application.Run is never called, so DoEvents pumps the dialog's messages every 100 ms
        // while the task runs.
        while (!task.IsCompleted) {
          Thread.Sleep(TimeSpan.FromSeconds(0.1));
          Application.DoEvents();
        }

        // GetResult rethrows the task's own exception rather than an AggregateException, so the
        // catch below logs the real failure type.
        task.GetAwaiter().GetResult();

        // Blocks for about one second in 100 steps of 10 ms, without pumping messages.
        for (int i = 0; i < 100; i++) {
          Thread.Sleep(TimeSpan.FromSeconds(0.01));
        }

        dlg.SetStatus("Launching Grindstone...");

        var app = new Process();
        app.StartInfo.FileName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Grindstone 4", "GS4.exe");
        app.Start();
      }
      catch (Exception ex) {
        try {
          var localAppData = new DirectoryInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Grindstone 4"));
          if (localAppData.Exists != true) {
            localAppData.Create();
          }

          var exceptionsFolder = new DirectoryInfo(Path.Combine(localAppData.FullName, "Updater Exceptions"));
          if (exceptionsFolder.Exists != true) {
            exceptionsFolder.Create();
          }

          // The file name is the UTC time down to microseconds plus the exception type name, so
          // separate failures get separate files.
          using (var writer = new StreamWriter(Path.Combine(exceptionsFolder.FullName, string.Format("{0:yyyyMMddHHmmssffffff} - {1}.log", DateTime.UtcNow, ex.GetType().Name)))) {
            writer.Write(ex.GetDetails());
          }
        }
        catch { }
      }
    }
  }
}
