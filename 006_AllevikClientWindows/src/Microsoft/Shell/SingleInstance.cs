/*
 * Limits the application to one running instance per user name. InitializeAsFirstInstance creates
 * or opens a named mutex. If it is the first, it starts ListenAsync on a pipe with the same name;
 * otherwise it connects to that pipe, writes its own command line one argument a line, and returns
 * false. ListenAsync serves one connection at a time, collects the lines, and hands them to the
 * application's SignalExternalCommandLineArgs on its dispatcher. Cleanup cancels the listening
 * loop and closes the mutex; it is meant to run at shutdown, and the pipe stays served until then.
 */
namespace Microsoft.Shell
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.IO.Pipes;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Windows;

    /// <summary>
    /// Window message ids, as NativeMethods.MessageHandler takes them.
    /// </summary>
    public enum WM
    {
    }

    public interface ISingleInstanceApp
    {
        /// <summary>
        /// ListenAsync calls this on the dispatcher and ignores its return value.
        /// </summary>
        bool SignalExternalCommandLineArgs(IList<string> args);
    }

    /// <summary>
    /// One instance per user: the first holds a named mutex and listens on a named pipe; a later
    /// one sends its command line there, one argument a line, and is told it is not first.
    /// </summary>
    public static class SingleInstance<TApplication> where TApplication : Application, ISingleInstanceApp
    {
        /// <summary>
        /// Kept in a static field so the mutex object stays referenced until Cleanup closes it.
        /// </summary>
        private static Mutex singleInstanceMutex;
        private static CancellationTokenSource listening;

        public static bool InitializeAsFirstInstance(string uniqueName)
        {
            // The user name is appended directly: "app" for user "user1" gives "appuser1". It
            // names both the mutex and the pipe.
            var applicationIdentifier = uniqueName + Environment.UserName;
            // initiallyOwned is true; firstInstance is false when a mutex with this name already
            // exists.
            singleInstanceMutex = new Mutex(true, applicationIdentifier, out bool firstInstance);
            if (firstInstance)
            {
                listening = new CancellationTokenSource();
                // The listening task is not awaited; it runs until the token is cancelled.
                _ = ListenAsync(applicationIdentifier, listening.Token);
            }
            else
            {
                using (var client = new NamedPipeClientStream(".", applicationIdentifier, PipeDirection.Out))
                {
                    // Connect waits up to 1000 ms and throws TimeoutException if no server accepts
                    // in time.
                    client.Connect(1000);
                    // Disposing the writer flushes the lines and closes the pipe, which ends the
                    // listener's read loop.
                    using (var writer = new StreamWriter(client))
                        foreach (var arg in NativeMethods.CommandLineToArgvW(Environment.CommandLine))
                            writer.WriteLine(arg);
                }
            }
            return firstInstance;
        }

        public static void Cleanup()
        {
            // Cancelling stops WaitForConnectionAsync and the while condition, so the loop ends.
            listening?.Cancel();
            listening = null;
            singleInstanceMutex?.Close();
            singleInstanceMutex = null;
        }

        private static async Task ListenAsync(string pipeName, CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    // One server instance at a time: a new server is created for each connection
                    // after the previous one is disposed.
                    using (var server = new NamedPipeServerStream(pipeName, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous))
                    {
                        await server.WaitForConnectionAsync(token).ConfigureAwait(false);
                        var args = new List<string>();
                        // Lines are read until the client closes its end, so an empty argument
                        // list is still delivered.
                        using (var reader = new StreamReader(server))
                            for (string line; (line = await reader.ReadLineAsync().ConfigureAwait(false)) != null;)
                                args.Add(line);
                        // The application handles the arguments on its own thread.
                        _ = Application.Current?.Dispatcher.InvokeAsync(() => ((TApplication)Application.Current).SignalExternalCommandLineArgs(args));
                    }
                }
                catch (OperationCanceledException)
                {
                }
                catch (IOException)
                {
                }
            }
        }
    }
}
