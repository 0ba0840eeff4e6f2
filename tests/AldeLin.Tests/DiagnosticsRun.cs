using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace AldeLin.Tests
{
    /// <summary>
    /// Runs the built Diagnostics program or the console host as a process against the stand-in ERP server, each
    /// run in its own data folder (XDG_DATA_HOME), and reads back its summary, trace or output.
    /// </summary>
    public sealed class DiagnosticsRun : IDisposable
    {
        static readonly string Bin = Path.GetDirectoryName(new Uri(typeof(DiagnosticsRun).Assembly.CodeBase).LocalPath);
        public readonly string DataHome = Path.Combine(Path.GetTempPath(), "aldelin-" + Guid.NewGuid().ToString("N"));
        public readonly int Port;
        Process _Server;
        /// <summary>The stand-in's data folder: this run's copy of the bin copy, which its writing calls change.</summary>
        public readonly string ServerData;
        readonly List<string> _ServerLog = new List<string>();

        public DiagnosticsRun()
        {
            Port = FreePort();
            Directory.CreateDirectory(DataHome);
            ServerData = CopyData();
            StartServer();
        }

        /// <summary>Copies the stand-in's data folder into this run's folder and returns the copy's path.</summary>
        string CopyData()
        {
            string source = Path.Combine(Bin, "data"), data = Path.Combine(DataHome, "data");
            foreach (string file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(data + file.Substring(source.Length)));
                File.Copy(file, data + file.Substring(source.Length));
            }
            return data;
        }

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public string ServerLog { get { lock (_ServerLog) return string.Join("\n", _ServerLog); } }

        public void StartServer()
        {
            _Server = Start("ErpServer.exe", Port.ToString(), ServerData);
            _Server.OutputDataReceived += (s, e) => { if (e.Data != null) lock (_ServerLog) _ServerLog.Add(e.Data); };
            _Server.BeginOutputReadLine();
            for (int i = 0; i < 100 && !ServerLog.Contains("listening"); i++)
                Thread.Sleep(100);
        }

        public void StopServer()
        {
            _Server.Kill();
            _Server.WaitForExit();
        }

        /// <summary>The 20 arguments of the program; the last four O365 values stay empty.</summary>
        public string[] Args(string name, string executionType, string password = "diag-pass", bool cleanup = true, string customSettings = "")
        {
            return new[] { "\\" + name + "_summary.txt", "diag", password, "aldelin", "False", "127.0.0.1:" + Port, "AldeLin45", "", "CRONUS Ltd.", "ENU",
                cleanup.ToString(), executionType, "True", "True", customSettings, "False", "", "", "", "" };
        }

        public Process Start(string exe, params string[] args)
        {
            var info = new ProcessStartInfo("mono", "\"" + Path.Combine(Bin, exe) + "\" " + string.Join(" ", args.Select(a => "\"" + a.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"")))
            {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardInput = true, WorkingDirectory = DataHome
            };
            info.EnvironmentVariables["XDG_DATA_HOME"] = DataHome;
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            info.EnvironmentVariables["ALDELIN_DEMO_SERVER"] = "127.0.0.1:" + Port;
            return Process.Start(info);
        }

        /// <summary>Runs the program to its end and returns its summary.</summary>
        public string Run(string[] args, int timeoutSeconds = 120)
        {
            using (var process = Start("AldeLin.Diagnostics.exe", args))
            {
                process.StandardOutput.ReadToEndAsync();
                if (!process.WaitForExit(timeoutSeconds * 1000))
                {
                    process.Kill();
                    throw new TimeoutException("The Diagnostics run did not end");
                }
            }
            return Summary(args[0]);
        }

        /// <summary>Runs the console host with the typed lines and returns what it printed (also kept in DataHome/host.txt).</summary>
        public string Host(params string[] lines)
        {
            using (var process = Start("ConsoleHost.exe"))
            {
                var output = process.StandardOutput.ReadToEndAsync();
                process.StandardInput.Write(string.Join("\n", lines) + "\n");
                process.StandardInput.Close();
                if (!process.WaitForExit(120000))
                {
                    process.Kill();
                    throw new TimeoutException("The console host did not end");
                }
                File.AppendAllText(Path.Combine(DataHome, "host.txt"), output.Result);
                return output.Result;
            }
        }

        /// <summary>The typed lines that create the login profile "Stand-in" for this run's stand-in and select it.</summary>
        public string[] NewProfile()
        {
            return new[] { "2", "3", "1", "Stand-in", "2", "127.0.0.1:" + Port, "3", "AldeLin45", "5", "CRONUS Ltd.", "6", "diag", "7", "aldelin", "8", "diag-pass", "13", "3" };
        }

        public string LogFile(string name) { return Path.Combine(DataHome, "AldeLin", "Log", name.TrimStart('\\')); }
        public string Summary(string name) { return File.ReadAllText(LogFile(name)); }
        public string Trace(string name) { return File.ReadAllText(LogFile(name.Replace("_summary", ""))); }

        /// <summary>The rows of a page table in the current profile's live database (ActiveLiveDb.txt), the columns joined by tabs, in key order.</summary>
        public string[] LiveRows(string table, string columns)
        {
            string dir = Path.Combine(DataHome, "AldeLin", "LoginConfigurations", "__CurrentLoginConfiguration__");
            string file = File.ReadAllText(Path.Combine(dir, "ActiveLiveDb.txt")).Trim() == "Live2" ? "AldeLin_2.sqlite" : "AldeLin.sqlite";
            using (var db = new SQLite.SQLiteConnection(Path.Combine(dir, file), SQLite.SQLiteOpenFlags.ReadOnly, Guid.NewGuid()))
                return db.Query<Row>("SELECT " + columns.Replace(",", "||char(9)||") + " AS Value FROM " + table + " ORDER BY NAVKey").Select(r => r.Value).ToArray();
        }

        class Row { public string Value { get; set; } }

        /// <summary>The records of a table file of the stand-in's data, the given columns joined by tabs.</summary>
        public static string[] StandInRows(string file, params string[] columns)
        {
            return TableRows(Path.Combine(Bin, "data", "tables", file), columns);
        }

        /// <summary>The records of a table file of this run's stand-in data, the given columns joined by tabs.</summary>
        public string[] ServerRows(string file, params string[] columns)
        {
            return TableRows(Path.Combine(ServerData, "tables", file), columns);
        }

        static string[] TableRows(string path, string[] columns)
        {
            var rows = File.ReadAllLines(path).Where(l => l.Length > 0 && !l.StartsWith("#")).Select(l => l.Split('\t')).ToList();
            return rows.Skip(1).Select(r => string.Join("\t", columns.Select(c => r[Array.IndexOf(rows[0], c)]))).ToArray();
        }

        public void Dispose()
        {
            if (!_Server.HasExited)
                StopServer();
        }
    }
}
