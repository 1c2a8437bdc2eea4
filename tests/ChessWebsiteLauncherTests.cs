/*
 * Runs the launcher's Main inside the test process and checks its exit code and console text. Run
 * captures console output and supplies a single Enter keypress, so the launcher's wait for Enter
 * ends at once. Listen holds port 8080 with a loopback HTTP listener that returns one fixed
 * status, which covers the cases where something is already on the port. After each test, Dispose
 * waits for the port to close and deletes the folders the launcher or a test created.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

// Each test runs ChessWebsiteLauncher.Main in this process, so the launcher's folder is this output
// folder. All of them use port 8080, so they stay in this one class, which xunit never runs in
// parallel with itself.
public class ChessWebsiteLauncherTests : IDisposable
{
    private static readonly string BaseDir = AppContext.BaseDirectory;
    /// <summary>
    /// MissingJarIsReported moves this file aside for one test and puts it back afterwards.
    /// </summary>
    private static readonly string AppJar = Path.Combine(BaseDir, "app", "Chess-1.0-SNAPSHOT.jar");
    private static readonly string LogPath = Path.Combine(BaseDir, "logs", "launcher-server.log");

    static ChessWebsiteLauncherTests()
    {
        // stubs/ comes first on PATH, for java.exe and xdg-open.
        string stubs = Path.GetFullPath(Path.Combine(BaseDir, "..", "..", "..", "..", "stubs"));
        // This changes the process environment once, before any test runs, so every test and every
        // process the launcher starts finds the stubs first.
        Environment.SetEnvironmentVariable("PATH", stubs + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
    }

    public void Dispose()
    {
        // The result is ignored; the call is made only to wait for the port to be released before
        // the next test binds or probes it.
        PortAnswers();
        foreach (string folder in new string[] { "data", "logs", "Source" })
        {
            string path = Path.Combine(BaseDir, folder);
            if (Directory.Exists(path))
            {
                // The delete is recursive, so it also clears the nested project tree that
                // RepositoryBuildWinsOverApp builds under Source.
                Directory.Delete(path, true);
            }
        }
    }

    [Fact]
    public void LaunchStartsTheSiteAndEnterStopsIt()
    {
        string output;
        Assert.Equal(0, Run(out output));
        Assert.Contains("Leave this window open while using the site.", output);
        Assert.DoesNotContain("did not respond in time", output);
        // False means a connection was refused within the wait, so the server is gone after Enter.
        Assert.False(PortAnswers());
    }

    [Fact]
    public void ServerAlreadyAnsweringIsReused()
    {
        string output;
        // Any HTTP answer, even 404, counts as a running server, so the launcher starts nothing.
        using (HttpListener listener = Listen(HttpStatusCode.NotFound))
        {
            Assert.Equal(0, Run(out output));
        }

        Assert.Contains("A server is already responding on port 8080. Opening it now.", output);
        // The log exists but is empty, which confirms no server wrote to it.
        Assert.Equal("", File.ReadAllText(LogPath));
    }

    [Fact]
    public void ServerStoppingEarlyIsReportedWithItsLog()
    {
        string output;
        // A 500 answer still holds the port; the test expects the launcher to start its own server
        // anyway, see it stop with exit code 1, and print the server's log.
        using (HttpListener listener = Listen(HttpStatusCode.InternalServerError))
        {
            Assert.Equal(1, Run(out output));
        }

        Assert.Contains("The server stopped before the site opened. Exit code: 1", output);
        Assert.Contains("Recent server log:", output);
        Assert.Contains("java.net.BindException", output);
    }

    [Fact]
    public void MissingJarIsReported()
    {
        string output;
        File.Move(AppJar, AppJar + ".away");
        try
        {
            Assert.Equal(1, Run(out output));
        }
        finally
        {
            // This runs in finally so later tests still find the jar even when the assertion
            // fails.
            File.Move(AppJar + ".away", AppJar);
        }

        Assert.Contains("Launcher error:", output);
        Assert.Contains("Runnable Chess website jar was not found.", output);
    }

    [Fact]
    public void RepositoryBuildWinsOverApp()
    {
        string projectDir = Path.Combine(BaseDir, "Source", "gamestudio-8910", "Chess");
        Directory.CreateDirectory(Path.Combine(projectDir, "target"));
        File.Copy(AppJar, Path.Combine(projectDir, "target", "Chess-1.0-SNAPSHOT.jar"));

        string output;
        Assert.Equal(0, Run(out output));
        // The data folder appears beside the copied build, not in the output folder, so the jar
        // under Source was the one used.
        Assert.True(Directory.Exists(Path.Combine(projectDir, "data")));
        Assert.False(Directory.Exists(Path.Combine(BaseDir, "data")));
    }

    private static int Run(out string output)
    {
        StringWriter writer = new StringWriter();
        Console.SetOut(writer);
        Console.SetIn(new StringReader(Environment.NewLine));
        // Console is not restored afterwards; each Run replaces both streams again.
        int exitCode = ChessWebsiteLauncher.Main();
        output = writer.ToString();
        return exitCode;
    }

    private static HttpListener Listen(HttpStatusCode status)
    {
        HttpListener listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:8080/");
        listener.Start();
        Thread thread = new Thread(delegate()
        {
            try
            {
                while (true)
                {
                    HttpListenerContext context = listener.GetContext();
                    context.Response.StatusCode = (int)status;
                    context.Response.Close();
                }
            }
            catch (Exception)
            {
                // GetContext throws once the listener is closed.
            }
        });
        // A background thread blocked in GetContext cannot keep the test host alive.
        thread.IsBackground = true;
        thread.Start();
        return listener;
    }

    // The killed server may take a moment to let the port go, so this waits up to 5 s for it.
    private static bool PortAnswers()
    {
        // This returns false on the first refused connection and true only if all 50 attempts
        // connect.
        for (int i = 0; i < 50; i++)
        {
            try
            {
                using (new TcpClient("127.0.0.1", 8080))
                {
                }
            }
            catch (SocketException)
            {
                return false;
            }

            Thread.Sleep(100);
        }

        return true;
    }
}
