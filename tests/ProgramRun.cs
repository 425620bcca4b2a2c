using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Xml.Linq;
using Gateway;
using Xunit;

// One test at a time: tests that block on a child process would otherwise hold the thread pool
// that the in-process gateway answers on, and its requests would wait for a time-out.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BRIVAZA.Tests
{
    /// <summary>
    /// A fresh folder for one try: registry, home and data files, the gateway stand-in started on
    /// a free port, and BRIVAZA.exe run under mono as README starts it.
    /// </summary>
    public sealed class ProgramRun : IDisposable
    {
        public const string WarrantyKey = @"Software\Hewlett-Packard\HPActiveSupport\HPSF\Warranty";
        public readonly string Folder = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "brivaza-" + Guid.NewGuid().ToString("N"));
        public readonly string GatewayUrl;
        private readonly GatewayServer gateway;

        /// <summary>
        /// Environment variables for the program, set over the defaults.
        /// </summary>
        public readonly Dictionary<string, string> Settings = new Dictionary<string, string>();

        public ProgramRun(string entitlements = null, string wmi = "[MS_SystemInformation]\nSystemSKU=ABC12AA#ABA\n[Win32_BIOS]\nSerialNumber=5CD0000001\n")
        {
            Directory.CreateDirectory(Folder);
            File.WriteAllText(Path("entitlements.txt"), entitlements ?? File.ReadAllText(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "entitlements.txt")));
            File.WriteAllText(Path("wmi.txt"), wmi);
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            GatewayUrl = "http://127.0.0.1:" + port;
            gateway = new GatewayServer(port, "test-key", Path("entitlements.txt"), Path("records.txt"));
            gateway.Start();
        }

        public string Path(string name)
        {
            return System.IO.Path.Combine(Folder, name);
        }

        public string AppData(string relative)
        {
            return System.IO.Path.Combine(Folder, "home", ".local", "share", "MellaDor", "HP Support Framework", relative);
        }

        /// <summary>
        /// Runs BRIVAZA.exe and gives its exit code.
        /// </summary>
        public int Run(params string[] args)
        {
            string output;
            return Start("mono", "BRIVAZA.exe " + string.Join(" ", args.Select(a => "\"" + a + "\"")), out output);
        }

        /// <summary>
        /// Runs C# statements in another program that loads BRIVAZA.exe, and gives what they
        /// printed.
        /// </summary>
        public string Call(string statements)
        {
            string output;
            Assert.Equal(0, Start("csharp", "-r:./System.Management.dll -r:BRIVAZA.exe -e '" + statements + "'", out output));
            return output.Trim();
        }

        private int Start(string program, string arguments, out string output)
        {
            ProcessStartInfo start = new ProcessStartInfo(program, arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory
            };
            start.EnvironmentVariables["HOME"] = Path("home");
            start.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path("reg");
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            start.EnvironmentVariables["HPSF_GATEWAY_URL"] = GatewayUrl;
            start.EnvironmentVariables["HPSF_GATEWAY_KEY"] = "test-key";
            start.EnvironmentVariables["HPSF_DEBUG_LOG"] = Path("log.txt");
            start.EnvironmentVariables["WMI_DATA_FILE"] = Path("wmi.txt");
            foreach (KeyValuePair<string, string> setting in Settings)
            {
                start.EnvironmentVariables[setting.Key] = setting.Value;
            }
            using (Process process = Process.Start(start))
            {
                output = process.StandardOutput.ReadToEnd();
                if (!process.WaitForExit(120000))
                {
                    process.Kill();
                    throw new TimeoutException(program + " " + arguments);
                }
                return process.ExitCode;
            }
        }

        private string ValuesFile(string key)
        {
            return System.IO.Path.Combine(Path("reg"), "LocalMachine", key.ToLowerInvariant().Replace('\\', System.IO.Path.DirectorySeparatorChar), "values.xml");
        }

        /// <summary>
        /// A string value in HKLM, null when missing.
        /// </summary>
        public string Value(string key, string name)
        {
            string file = ValuesFile(key);
            if (!File.Exists(file))
            {
                return null;
            }
            XElement value = XElement.Load(file).Elements("value").FirstOrDefault(v => (string)v.Attribute("name") == name);
            return value == null ? null : value.Value;
        }

        /// <summary>
        /// Sets a string or binary value in HKLM, as Mono keeps it.
        /// </summary>
        public void SetValue(string key, string name, object data)
        {
            string file = ValuesFile(key);
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(file));
            XElement values = File.Exists(file) ? XElement.Load(file) : new XElement("values");
            values.Elements("value").Where(v => (string)v.Attribute("name") == name).Remove();
            byte[] bytes = data as byte[];
            values.Add(new XElement("value", new XAttribute("name", name), new XAttribute("type", bytes == null ? "string" : "bytearray"), bytes == null ? data : Convert.ToBase64String(bytes)));
            values.Save(file);
        }

        public string[] Records()
        {
            return File.Exists(Path("records.txt")) ? File.ReadAllLines(Path("records.txt")) : new string[0];
        }

        public string Log()
        {
            return File.Exists(Path("log.txt")) ? File.ReadAllText(Path("log.txt")) : "";
        }

        public void Dispose()
        {
            gateway.Stop();
            try
            {
                Directory.Delete(Folder, true);
            }
            catch (IOException)
            {
            }
        }
    }
}
