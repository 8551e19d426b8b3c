using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Ini;

namespace MelneNo.Tests
{
    static class StandIn
    {
        public static readonly string Root = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(typeof(StandIn).Assembly.Location), "..", "..", "..", ".."));

        public static Process Start(string script, string arguments)
        {
            return Process.Start(new ProcessStartInfo("python3", "\"" + Path.Combine(Root, "stubs", script) + "\" " + arguments) { UseShellExecute = false });
        }

        public static void Stop(Process process)
        {
            Process.Start("kill", process.Id.ToString()).WaitForExit();
            process.WaitForExit(5000);
        }

        public static string TempFolder(string name)
        {
            string folder = Path.Combine(Path.GetTempPath(), name);
            if (Directory.Exists(folder)) Directory.Delete(folder, true);
            Directory.CreateDirectory(folder);
            return folder;
        }
    }

    /// <summary>
    /// Runs the lamp emulator (stubs/lamp/lamp.py) on /dev/ttyUSB&lt;port&gt; and reads the state it writes.
    /// </summary>
    sealed class Lamp : IDisposable
    {
        public readonly string Port;
        readonly string stateFile;
        readonly Process process;

        public Lamp(string description, int port, string extra = "")
        {
            Port = "/dev/ttyUSB" + port;
            stateFile = Path.Combine(Path.GetTempPath(), "lamp" + port + ".ini");
            File.Delete(stateFile);
            process = StandIn.Start(Path.Combine("lamp", "lamp.py"), string.Format("\"{0}\" --port {1} --state \"{2}\" {3}",
                Path.Combine(StandIn.Root, "stubs", "lamp", description), port, stateFile, extra));
            for (int i = 0; i < 100 && !(File.Exists(Port) && File.Exists(stateFile)); i++) Thread.Sleep(50);
        }

        /// <summary>A value of the emulator's state, e.g. State("driver1", "version").</summary>
        public string State(string board, string key)
        {
            return new IniFile(stateFile).IniReadValue(board, key);
        }

        public void Dispose()
        {
            StandIn.Stop(process);
        }
    }

    /// <summary>
    /// Runs the update server (stubs/fota/fota.py) on a port of 127.0.0.1, from a folder of its own.
    /// </summary>
    sealed class Fota : IDisposable
    {
        public readonly string Address;
        public readonly string Folder;
        readonly Process process;

        /// <summary>folder: the files to answer from; a new empty folder when null.</summary>
        public Fota(int port, string folder = null)
        {
            Folder = folder ?? StandIn.TempFolder("fota" + port);
            Address = "http://127.0.0.1:" + port + "/";
            process = StandIn.Start(Path.Combine("fota", "fota.py"), "--port " + port + " --root \"" + Folder + "\"");
            for (int i = 0; i < 100; i++)
            {
                try { new System.Net.WebClient().DownloadString(Address + "fota?action=sw"); break; }
                catch (System.Net.WebException) { Thread.Sleep(50); }
            }
        }

        /// <summary>Puts a file in the server's folder, e.g. Add("MelneNo", "MelneNo_2.2.exe", bytes).</summary>
        public void Add(string folder, string name, byte[] data)
        {
            Directory.CreateDirectory(Path.Combine(Folder, folder));
            File.WriteAllBytes(Path.Combine(Folder, folder, name), data);
        }

        public void Dispose()
        {
            StandIn.Stop(process);
        }
    }

    /// <summary>
    /// Runs the SQL Server stand-in (stubs/sqlserver/sqlserver.py) on 127.0.0.1:Port, with its files in a folder of
    /// its own, and lists a table's rows.
    /// </summary>
    sealed class SqlServer : IDisposable
    {
        public const int Port = 14331;
        readonly string folder = StandIn.TempFolder("sqlserver" + Port);
        readonly Process process;

        public SqlServer()
        {
            process = StandIn.Start(Path.Combine("sqlserver", "sqlserver.py"), "--port " + Port + " --folder \"" + folder + "\"");
            for (int i = 0; i < 100; i++)
            {
                try { new System.Net.Sockets.TcpClient("127.0.0.1", Port).Close(); break; }
                catch (System.Net.Sockets.SocketException) { Thread.Sleep(50); }
            }
        }

        /// <summary>The rows of Database.Table, one line each, values tab-separated.</summary>
        public string Rows(string table)
        {
            Process list = Process.Start(new ProcessStartInfo("python3", "\"" + Path.Combine(StandIn.Root, "stubs", "sqlserver", "sqlserver.py") + "\" --folder \"" + folder + "\" --list " + table)
            { UseShellExecute = false, RedirectStandardOutput = true });
            string rows = list.StandardOutput.ReadToEnd();
            list.WaitForExit();
            return rows;
        }

        public void Dispose()
        {
            StandIn.Stop(process);
        }
    }
}
