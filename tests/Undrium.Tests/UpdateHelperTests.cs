/*
 * Runs the content update against a Python server started as a separate process, serving a
 * temporary folder built by each test. The constructor picks a free loopback port and points the
 * game at it through the UNDRIUM_UPDATE_SERVER variable. Serve fills the folder with a Content.xml
 * of the chosen version, a copy of the Caverns maps as an Extra set and a replacement Caverns
 * title picture, then starts the server and waits for its port. RunUpdate records each change of
 * UpdateHelper.State until Finished. Dispose stops the server and restores the local content files
 * and map sets.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Undrium.Components;
using Xunit;

namespace Undrium.Tests;

/// <summary>
/// Runs the content update against stubs/update_server.py serving a folder made here.
/// </summary>
[Collection("Game")]
public class UpdateHelperTests : IDisposable
{
    private readonly GameFixture _game;
    /// <summary>
    /// These field initialisers capture the original Content.xml and Caverns title before any test
    /// writes over them, so Dispose can put them back.
    /// </summary>
    private readonly string _serverFolder = Directory.CreateTempSubdirectory().FullName;
    private readonly string _contentXml = File.ReadAllText("Content/Content.xml");
    private readonly byte[] _titleImage = File.ReadAllBytes("Content/Maps/Caverns/Title.png");
    private readonly int _port;
    private Process _server;

    public UpdateHelperTests(GameFixture game)
    {
        _game = game;
        // Binding to port 0 lets the OS choose a free port. The listener is stopped right away so
        // the server can bind the same port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        _port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        Environment.SetEnvironmentVariable("UNDRIUM_UPDATE_SERVER", $"http://127.0.0.1:{_port}");
    }

    private void Serve(int version)
    {
        // The served Content.xml holds only a Version element. That is enough for the tests that
        // compare it with the local content version.
        File.WriteAllText(Path.Combine(_serverFolder, "Content.xml"), $"<Content><Version>{version}</Version></Content>");
        string extra = Directory.CreateDirectory(Path.Combine(_serverFolder, "Maps", "Extra")).FullName;
        foreach (string file in Directory.GetFiles("Content/Maps/Caverns"))
        {
            File.Copy(file, Path.Combine(extra, Path.GetFileName(file)));
        }

        // A picture the game already has open: Caverns' map set title
        Directory.CreateDirectory(Path.Combine(_serverFolder, "Maps", "Caverns"));
        // Serves Transition.png as Caverns' Title.png. The newer-version test expects its bytes to
        // replace the local file.
        File.Copy("Content/Graphics/Default/Transition.png", Path.Combine(_serverFolder, "Maps", "Caverns", "Title.png"));

        string stubs = AppContext.BaseDirectory;
        // Walks up from the test binary's folder until it finds a parent that contains
        // stubs/update_server.py.
        while (!File.Exists(Path.Combine(stubs, "stubs", "update_server.py")))
        {
            stubs = Path.GetDirectoryName(stubs);
        }

        _server = Process.Start("python3", new[] { Path.Combine(stubs, "stubs", "update_server.py"), _serverFolder, _port.ToString() });
        // Polls up to 50 times at 100 ms intervals, about 5 seconds, for the server to accept
        // connections.
        for (int attempt = 0; attempt < 50 && !PortOpen(); attempt++)
        {
            Thread.Sleep(100);
        }
    }

    private bool PortOpen()
    {
        try
        {
            // A successful connect means the server is listening, and the client is disposed at
            // once.
            using var client = new TcpClient("127.0.0.1", _port);
            return true;
        }
        catch (SocketException)
        {
            return false;
        }
    }

    private List<UpdateHelper.UpdateState> RunUpdate()
    {
        var states = new List<UpdateHelper.UpdateState>();
        UpdateHelper.Initialise();
        _game.Frames(1500, () =>
        {
            // A state is added only when it differs from the last one recorded. Many frames in the
            // same state therefore become one entry.
            if (states.Count == 0 || states[^1] != UpdateHelper.State)
            {
                states.Add(UpdateHelper.State);
            }

            // The wait ends at Finished or after 1500 frames, whichever comes first.
            return UpdateHelper.State == UpdateHelper.UpdateState.Finished;
        });

        return states;
    }

    [Fact]
    public void ANewerVersionIsDownloadedAndItsMapSetAppears()
    {
        // Serving the local version plus one makes the server copy count as newer.
        Serve(Utility.GetContentVersion() + 1);

        List<UpdateHelper.UpdateState> states = RunUpdate();

        Assert.Contains(UpdateHelper.UpdateState.InstallationComplete, states);
        Assert.Equal(UpdateHelper.UpdateState.Finished, states[^1]);
        Assert.NotNull(MapHelper.MapSets.Get("Extra"));
        Assert.False(MapHelper.MapSets.Get("Extra").Error);
        // After installation the local Caverns title holds the Transition.png bytes.
        Assert.Equal(File.ReadAllBytes("Content/Graphics/Default/Transition.png"), File.ReadAllBytes("Content/Maps/Caverns/Title.png"));
    }

    [Fact]
    public void TheSameVersionMeansNoUpdates()
    {
        Serve(Utility.GetContentVersion());

        Assert.Contains(UpdateHelper.UpdateState.NoUpdates, RunUpdate());
        Assert.Null(MapHelper.MapSets.Get("Extra"));
    }

    [Fact]
    public void NoServerMeansItCannotBeContacted()
    {
        // Serve is not called, so nothing listens on the port and the update cannot reach a
        // server.
        List<UpdateHelper.UpdateState> states = RunUpdate();

        Assert.Contains(UpdateHelper.UpdateState.ServerError, states);
        Assert.DoesNotContain(UpdateHelper.UpdateState.DownloadingUpdates, states);
    }

    public void Dispose()
    {
        // _server is null when Serve was never called, as in the no-server test.
        _server?.Kill();
        _server?.WaitForExit();
        Directory.Delete(_serverFolder, true);
        File.WriteAllText("Content/Content.xml", _contentXml);
        File.WriteAllBytes("Content/Maps/Caverns/Title.png", _titleImage);
        if (Directory.Exists("Content/Maps/Extra"))
        {
            Directory.Delete("Content/Maps/Extra", true);
        }

        // Map sets are reloaded through the game from the restored content, so the Extra set no
        // longer appears.
        _game.Run(() => MapHelper.Initialise());
    }
}
