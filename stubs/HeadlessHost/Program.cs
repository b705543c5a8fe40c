// Stand-in for the desktop shell (App), which needs WPF and does not run here: it starts the
// TransferServer as App.OnStartup does, prints what the tray would show, and stops on Ctrl+C or SIGTERM.
using System.Runtime.InteropServices;
using DropToPhone;

var server = new TransferServer();
await server.StartAsync();
Console.WriteLine($"Drop to Phone is running: http://127.0.0.1:{TransferServer.Port}/iphone");
// Where the tray shows a balloon.
server.FilesReceived += (_, e) => Console.WriteLine($"Received from iPhone: {e.DisplayName} in {e.Folder}");

var stop = new TaskCompletionSource();
void Stop(PosixSignalContext context)
{
    context.Cancel = true;
    stop.TrySetResult();
}
using var interrupt = PosixSignalRegistration.Create(PosixSignal.SIGINT, Stop);
using var terminate = PosixSignalRegistration.Create(PosixSignal.SIGTERM, Stop);
await stop.Task;
server.Dispose();
