using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Ini;

namespace MelneNo.Tests
{
    /// <summary>
    /// Runs the lamp emulator (stubs/lamp/lamp.py) on /dev/ttyUSB&lt;port&gt; and reads the state it writes.
    /// </summary>
    sealed class Lamp : IDisposable
    {
        public static readonly string Root = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(typeof(Lamp).Assembly.Location), "..", "..", "..", ".."));
        public readonly string Port;
        readonly string stateFile;
        readonly Process process;

        public Lamp(string description, int port, string extra = "")
        {
            Port = "/dev/ttyUSB" + port;
            stateFile = Path.Combine(Path.GetTempPath(), "lamp" + port + ".ini");
            File.Delete(stateFile);
            process = Process.Start(new ProcessStartInfo("python3", string.Format("\"{0}\" \"{1}\" --port {2} --state \"{3}\" {4}",
                Path.Combine(Root, "stubs", "lamp", "lamp.py"), Path.Combine(Root, "stubs", "lamp", description), port, stateFile, extra))
            { UseShellExecute = false });
            for (int i = 0; i < 100 && !(File.Exists(Port) && File.Exists(stateFile)); i++) Thread.Sleep(50);
        }

        /// <summary>A value of the emulator's state, e.g. State("driver1", "version").</summary>
        public string State(string board, string key)
        {
            return new IniFile(stateFile).IniReadValue(board, key);
        }

        public void Dispose()
        {
            Process.Start("kill", process.Id.ToString()).WaitForExit();
            process.WaitForExit(5000);
        }
    }
}
