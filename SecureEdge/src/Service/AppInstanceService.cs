/*
 * Keeps one running instance of the app across processes with a named mutex, and forwards later
 * launches to that instance. The process that creates the mutex becomes the owner. It starts a
 * background thread that waits on a named event and raises AppRelaunch on the UI dispatcher. It
 * also listens on a named pipe for one line of text at a time, which it raises as UriLaunch. A
 * later process only signals the event, and can call SendUriValueToSingletonInstance to write a
 * URI to that pipe. PerformSingletonInstanceCheck must run first; on application exit the mutex is
 * released and the pipe disposed.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Windows;
using Serilog;

namespace SecureEdge.Service
{
    internal class AppInstanceService : IAppInstanceService
    {
        private const string MutexName = "EEA4F54B-678C-4DB9-8477-AEE056800579";
        private const string RelaunchEventName = "675E57A6-13C6-4D95-8D18-D141317A990B";
        private const string UriLaunchArgPipeName = "BFF046C0-530E-46DD-8B9B-ADDACACFD958";
        /// <summary>
        /// Filled by the Mutex constructor's out parameter, so it is true only in the process that
        /// created the mutex; it is cleared before release so exit releases at most once.
        /// </summary>
        private bool isSingletonInstanceMutexOwner = false;
        private Mutex singletonInstanceMutex;
        private EventWaitHandle relaunchEventWaitHandle;
        private NamedPipeServerStream uriLaunchArgNamedPipeServerStream;

        [DllImport("user32.dll")]
        private static extern bool AllowSetForegroundWindow(int dwProcessId);

        public event EventHandler AppRelaunch;
        public event EventHandler<UriLaunchArgs> UriLaunch;

        public AppInstanceService()
        {
            // Requires Application.Current to exist when the service is constructed.
            Application.Current.Exit += HandleApplicationExit;
        }

        private void HandleApplicationExit(object sender, ExitEventArgs args)
        {
            // ReleaseMutex throws if the caller does not own the mutex, so a non-owning process
            // skips it.
            if (singletonInstanceMutex != null && isSingletonInstanceMutexOwner)
            {
                isSingletonInstanceMutexOwner = false;
                singletonInstanceMutex.ReleaseMutex();
            }

            if (uriLaunchArgNamedPipeServerStream != null) uriLaunchArgNamedPipeServerStream.Dispose();
        }

        public bool PerformSingletonInstanceCheck()
        {
            // With initiallyOwned true, a new name gives this process ownership at once; if
            // another process already holds it, the out flag is false and nothing is acquired.
            singletonInstanceMutex = new Mutex(true, MutexName, out isSingletonInstanceMutexOwner);
            relaunchEventWaitHandle =
                new EventWaitHandle(false, EventResetMode.AutoReset, RelaunchEventName);

            if (isSingletonInstanceMutexOwner)
            {
                var relaunchEventListenerThread = new Thread(() =>
                {
                    // WaitOne without a timeout returns true, so the loop lasts for the process
                    // lifetime; being auto-reset, each wake consumes the signal, so one Set raises
                    // AppRelaunch once.
                    while (relaunchEventWaitHandle.WaitOne())
                    {
                        // Marshals to the UI thread so AppRelaunch handlers can touch WPF objects.
                        Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            Log.Information("Received app relaunch event");
                            AppRelaunch?.Invoke(this, null);
                        }));
                    }
                }) { IsBackground = true };
                relaunchEventListenerThread.Start();

                // Authenticated users may only write, which lets other launches send a URI; the
                // current user gets full control.
                var ps = new PipeSecurity();
                var sid = new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null);
                ps.AddAccessRule(new PipeAccessRule(sid, PipeAccessRights.Write, AccessControlType.Allow));
                ps.AddAccessRule(new PipeAccessRule(WindowsIdentity.GetCurrent().User, PipeAccessRights.FullControl,
                    AccessControlType.Allow));
                // One server instance and inbound only; asynchronous mode lets
                // WaitForConnectionAsync wait without blocking a thread.
                uriLaunchArgNamedPipeServerStream = NamedPipeServerStreamConstructors.New(UriLaunchArgPipeName,
                    PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 0, 0, ps);

                // Not awaited: the call returns at its first await and keeps serving clients in
                // the background.
                WaitForNamedPipeServerMessage();
            }
            else
            {
                // Wakes the owner's listener thread, which raises AppRelaunch there.
                relaunchEventWaitHandle.Set();
            }

            return isSingletonInstanceMutexOwner;
        }

        /// <summary>
        /// Serves one client at a time: wait for a connection, read one line, raise UriLaunch,
        /// disconnect, then call itself to wait again. Handler errors are logged and the loop goes
        /// on; connection or read errors are logged and end it.
        /// </summary>
        private async void WaitForNamedPipeServerMessage()
        {
            try
            {
                await uriLaunchArgNamedPipeServerStream.WaitForConnectionAsync();

                // The text is null if the client closes without sending a line; it is passed on as
                // is.
                var text = await new StreamReader(uriLaunchArgNamedPipeServerStream).ReadLineAsync();
                try
                {
                    Log.Debug("Read line from URI launch named pipe");
                    var uriLaunchArgs = new UriLaunchArgs(text);
                    UriLaunch?.Invoke(this, uriLaunchArgs);
                }
                catch (Exception e)
                {
                    Log.Error(e, "Caught exception handling the URI launch argument");
                }

                try
                {
                    // Disconnecting frees the single pipe instance so the next client can connect.
                    uriLaunchArgNamedPipeServerStream.Disconnect();
                }
                catch (InvalidOperationException e)
                {
                    Log.Error(e, "Caught exception disconnecting the URI launch named pipe.");
                }

                WaitForNamedPipeServerMessage();
            }
            catch (Exception e)
            {
                Log.Error(e, "Caught exception waiting for uri launch args.");
            }
        }

        public void SendUriValueToSingletonInstance(string uriValue)
        {
            using (var pipeClient = new NamedPipeClientStream(".", UriLaunchArgPipeName,
                       PipeDirection.Out))
            {
                try
                {
                    // Waits up to two seconds for the owner's pipe; a timeout throws and is logged
                    // by the catch below.
                    pipeClient.Connect(2000);
                    // -1 lets any process take the foreground, so the owning instance can bring
                    // its window forward.
                    AllowSetForegroundWindow(-1);
                    using (var sw = new StreamWriter(pipeClient))
                    {
                        sw.WriteLine(uriValue);
                        // Flushes so the line is on the pipe before the writer and client are
                        // disposed.
                        sw.Flush();
                        Log.Information("Finished writing uri launch arg");
                    }
                }
                catch (Exception e)
                {
                    Log.Error(e, "Caught exception sending uri");
                }
            }
        }
    }
}
