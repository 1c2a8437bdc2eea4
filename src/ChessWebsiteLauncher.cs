/*
 * Starts a Java web server from a jar found near the launcher, waits for it to answer over HTTP,
 * opens it in the default browser, and kills it when the user presses Enter. Main finds the jar
 * and the Java runtime and clears the log file. It then probes the URL first, so a server that is
 * already running is reused instead of started twice. The server's stdout and stderr are appended
 * to the log by asynchronous handlers, which share one lock with the code that prints the log
 * tail. Polling ends on the first reachable response, on early exit of the process, or after sixty
 * tries.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;

public static class ChessWebsiteLauncher
{
    private const string Url = "http://127.0.0.1:8080/chess";
    private const string LocalJdk23 = @"C:\Users\devuser\.jdks\openjdk-23.0.2\bin\java.exe";
    /// <summary>
    /// Serializes log appends from the two output handlers, which can run on different threads,
    /// against the read in PrintLogTail.
    /// </summary>
    private static readonly object LogLock = new object();

    public static int Main()
    {
        Console.OutputEncoding = Encoding.UTF8;
        // Declared outside the try so the catch block can kill a server that started before a
        // later step threw.
        Process server = null;

        try
        {
            string baseDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            string projectDir;
            string jarPath = ResolveJar(baseDir, out projectDir);
            string javaPath = ResolveJava(baseDir);
            string logsDir = Path.Combine(baseDir, "logs");
            string logPath = Path.Combine(logsDir, "launcher-server.log");

            Directory.CreateDirectory(logsDir);
            Directory.CreateDirectory(Path.Combine(projectDir, "data"));
            // Truncates any log left from an earlier run, so the tail printed on failure shows
            // only this run.
            File.WriteAllText(logPath, "");

            Console.WriteLine("Starting Chess Website...");
            Console.WriteLine("URL: " + Url);
            Console.WriteLine("Server log: " + logPath);
            Console.WriteLine();

            if (IsReachable(Url))
            {
                Console.WriteLine("A server is already responding on port 8080. Opening it now.");
                OpenUrl(Url);
                Pause();
                return 0;
            }

            server = StartServer(javaPath, projectDir, jarPath, logPath);
            bool isReady = false;

            // Roughly a minute in total: each pass sleeps one second, and each failed probe can
            // add up to 1.5 seconds more.
            for (int i = 0; i < 60; i++)
            {
                if (server.HasExited)
                {
                    // This waits for the output handlers to write the last lines to the log.
                    server.WaitForExit();
                    Console.WriteLine("The server stopped before the site opened. Exit code: " + server.ExitCode);
                    PrintLogTail(logPath);
                    Pause();
                    // An early exit with code 0 is still a failed launch, so it is mapped to 1,
                    // while a nonzero code is passed through.
                    return server.ExitCode == 0 ? 1 : server.ExitCode;
                }

                if (IsReachable(Url))
                {
                    OpenUrl(Url);
                    isReady = true;
                    break;
                }

                Thread.Sleep(1000);
            }

            // Reached only when all sixty probes failed while the process kept running; the server
            // is left running so the user can still stop it with Enter.
            if (!isReady)
            {
                Console.WriteLine("The server is running, but the site did not respond in time.");
                Console.WriteLine("Try opening " + Url + " manually.");
                PrintLogTail(logPath);
            }

            Console.WriteLine();
            Console.WriteLine("Leave this window open while using the site.");
            Console.WriteLine("Press Enter here to stop the server.");
            Console.ReadLine();
            StopServer(server);
            return 0;
        }
        catch (Exception ex)
        {
            StopServer(server);
            Console.WriteLine("Launcher error:");
            Console.WriteLine(ex.Message);
            Pause();
            return 1;
        }
    }

    /// <summary>
    /// Tries three locations in order: the source checkout's build output, a target folder beside
    /// the launcher, then an app folder, and the first jar that exists wins. projectDir becomes the
    /// server's working directory, which is where Main creates the data folder.
    /// </summary>
    private static string ResolveJar(string baseDir, out string projectDir)
    {
        string repoProjectDir = Path.Combine(baseDir, "Source", "gamestudio-8910", "Chess");
        string repoJar = Path.Combine(repoProjectDir, "target", "Chess-1.0-SNAPSHOT.jar");
        if (File.Exists(repoJar))
        {
            projectDir = repoProjectDir;
            return repoJar;
        }

        string targetJar = Path.Combine(baseDir, "target", "Chess-1.0-SNAPSHOT.jar");
        if (File.Exists(targetJar))
        {
            projectDir = baseDir;
            return targetJar;
        }

        string appJar = Path.Combine(baseDir, "app", "Chess-1.0-SNAPSHOT.jar");
        if (File.Exists(appJar))
        {
            projectDir = baseDir;
            return appJar;
        }

        throw new FileNotFoundException("Runnable Chess website jar was not found. Build the project or keep app\\Chess-1.0-SNAPSHOT.jar beside this launcher.");
    }

    /// <summary>
    /// Prefers a runtime or jre folder beside the launcher, then a fixed per-user JDK path, and
    /// finally bare java.exe, which Process.Start resolves through the PATH.
    /// </summary>
    private static string ResolveJava(string baseDir)
    {
        string bundledJava = Path.Combine(baseDir, "runtime", "bin", "java.exe");
        if (File.Exists(bundledJava))
        {
            return bundledJava;
        }

        string bundledJre = Path.Combine(baseDir, "jre", "bin", "java.exe");
        if (File.Exists(bundledJre))
        {
            return bundledJre;
        }

        if (File.Exists(LocalJdk23))
        {
            return LocalJdk23;
        }

        return "java.exe";
    }

    private static Process StartServer(string java, string projectDir, string jar, string logPath)
    {
        ProcessStartInfo info = new ProcessStartInfo();
        info.FileName = java;
        info.Arguments = "-jar " + Quote(jar) + " --spring.profiles.active=demo";
        info.WorkingDirectory = projectDir;
        // Redirecting output requires UseShellExecute to be false, and CreateNoWindow keeps the
        // server's console hidden.
        info.UseShellExecute = false;
        info.CreateNoWindow = true;
        info.RedirectStandardOutput = true;
        info.RedirectStandardError = true;

        Process process = new Process();
        process.StartInfo = info;
        process.OutputDataReceived += delegate(object sender, DataReceivedEventArgs args)
        {
            AppendLog(logPath, args.Data);
        };
        process.ErrorDataReceived += delegate(object sender, DataReceivedEventArgs args)
        {
            AppendLog(logPath, args.Data);
        };

        process.Start();
        // Asynchronous reading can only begin after Start; without these two calls the handlers
        // never fire and the pipes are never drained.
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        return process;
    }

    /// <summary>
    /// Any status from 200 through 499 counts as up, since even a 404 proves a server is listening;
    /// 5xx responses, timeouts and connection failures count as down.
    /// </summary>
    private static bool IsReachable(string url)
    {
        try
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "GET";
            request.Timeout = 1500;
            request.AllowAutoRedirect = true;

            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            {
                int statusCode = (int)response.StatusCode;
                return statusCode >= 200 && statusCode < 500;
            }
        }
        catch (WebException ex)
        {
            // HttpWebRequest throws for 4xx and 5xx statuses, so the status is read from the error
            // response; a null Response means no HTTP answer arrived at all.
            HttpWebResponse errorResponse = ex.Response as HttpWebResponse;
            if (errorResponse == null)
            {
                return false;
            }

            using (errorResponse)
            {
                int statusCode = (int)errorResponse.StatusCode;
                return statusCode >= 200 && statusCode < 500;
            }
        }
        catch
        {
            return false;
        }
    }

    private static void OpenUrl(string url)
    {
        // With UseShellExecute set to true, the OS hands the URL to the default browser.
        Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
    }

    private static void StopServer(Process server)
    {
        try
        {
            // Kill errors, such as the process exiting between the check and the call, are
            // swallowed so that shutdown and the error path never throw.
            if (server != null && !server.HasExited)
            {
                server.Kill();
            }
        }
        catch
        {
        }
    }

    private static void AppendLog(string logPath, string line)
    {
        // Null Data marks the end of that stream, so nothing is written.
        if (line == null)
        {
            return;
        }

        lock (LogLock)
        {
            File.AppendAllText(logPath, line + Environment.NewLine);
        }
    }

    private static void PrintLogTail(string logPath)
    {
        if (!File.Exists(logPath))
        {
            return;
        }

        string[] lines;
        lock (LogLock)
        {
            lines = File.ReadAllLines(logPath);
        }

        // Shows at most the last 30 lines: a 100-line log prints indexes 70 through 99, and a
        // 10-line log prints in full.
        int start = Math.Max(0, lines.Length - 30);
        Console.WriteLine();
        Console.WriteLine("Recent server log:");
        for (int i = start; i < lines.Length; i++)
        {
            Console.WriteLine(lines[i]);
        }
    }

    private static string Quote(string value)
    {
        // Wraps the path in double quotes so that spaces survive argument splitting, escaping any
        // embedded quote with a backslash.
        return "\"" + value.Replace("\"", "\\\"") + "\"";
    }

    /// <summary>
    /// Keeps the console window open so the user can read the messages before the program returns.
    /// </summary>
    private static void Pause()
    {
        Console.WriteLine();
        Console.WriteLine("Press Enter to close this window.");
        Console.ReadLine();
    }
}
