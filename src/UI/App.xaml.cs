using System.IO.Pipes;
using System.Threading;
using System.Windows;
using Valravan.Welvoria.UI.Views;

namespace Valravan.Welvoria.UI;

/// <summary>
/// Programmets start: öppnar <see cref="MainWindow"/> och tar en .valravan2-sökväg från kommandoraden
/// som dokument att öppna. Körs programmet redan lämnas sökvägen över till det och denna instans avslutas.
/// </summary>
public partial class App : System.Windows.Application
{
    private const string InstanceName = "Valravan-Welvoria-Instance-v1";
    private static string? _pendingDocumentPath;
    private Mutex? _instanceMutex;

    /// <summary>Öppnar en fil som lämnats över medan programmet körs (sätts av huvudfönstret).</summary>
    public static Action<string>? OpenDocumentHandler { get; set; }

    /// <summary>Sökvägen från kommandoraden, en gång; därefter <c>null</c>.</summary>
    public static string? ConsumePendingDocumentPath()
    {
        var path = _pendingDocumentPath;
        _pendingDocumentPath = null;
        return path;
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        _pendingDocumentPath = e.Args.FirstOrDefault(a => a.EndsWith(".valravan2", StringComparison.OrdinalIgnoreCase));

        _instanceMutex = new Mutex(true, @"Local\" + InstanceName, out var isFirstInstance);
        if (!isFirstInstance)
        {
            if (_pendingDocumentPath != null)
                SendPathToRunningInstance(Path.GetFullPath(_pendingDocumentPath));
            Shutdown();
            return;
        }

        ListenForOpenRequests();
        MainWindow = new MainWindow();
        MainWindow.Show();
    }

    private static void SendPathToRunningInstance(string path)
    {
        try
        {
            using var client = new NamedPipeClientStream(".", InstanceName, PipeDirection.Out);
            client.Connect(2000);
            using var writer = new StreamWriter(client);
            writer.Write(path);
        }
        catch (Exception)
        {
            // Den körande instansen svarar inte: ingenting att göra.
        }
    }

    private void ListenForOpenRequests()
    {
        var thread = new Thread(() =>
        {
            while (true)
            {
                try
                {
                    using var server = new NamedPipeServerStream(InstanceName, PipeDirection.In);
                    server.WaitForConnection();
                    using var reader = new StreamReader(server);
                    var path = reader.ReadToEnd();
                    if (!string.IsNullOrWhiteSpace(path))
                        Dispatcher.BeginInvoke(() => OpenDocumentHandler?.Invoke(path));
                }
                catch (IOException)
                {
                }
            }
        }) { IsBackground = true };
        thread.Start();
    }
}
