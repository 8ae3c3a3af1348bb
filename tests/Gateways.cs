/*
 * Test fixture that launches the python gateway stub on a free loopback port with its own output
 * folder. It copies the three export lines the stub prints into this process's environment and
 * pins the certificate named by SSL_CERT_FILE. Run executes the built sendsms in a given folder
 * and returns its exit code and output. Line reads the result file written for a reference, Outbox
 * searches the stub's outbox.jsonl for what was sent, and Dispose kills the stub.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;

namespace Tests
{
    // Starts stubs/gateways.py once and sets its variables in this process, so that satinPost here and
    // the built sendsms, run as its users do, reach it.
    public class Gateways : IDisposable
    {
        public readonly string Folder = Directory.CreateTempSubdirectory("gateways").FullName;
        readonly Process stub;

        public Gateways()
        {
            string root = AppContext.BaseDirectory;
            // Climbs from the build output directory toward the root until it finds a folder
            // holding stubs/gateways.py.
            while (!File.Exists(Path.Combine(root, "stubs", "gateways.py")))
                root = Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(root));
            // Binding to port 0 makes the OS choose an unused port; the listener is stopped so the
            // stub can bind that port itself.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            ProcessStartInfo start = new ProcessStartInfo("python3") { RedirectStandardOutput = true, RedirectStandardError = true };
            foreach (string arg in new[] { Path.Combine(root, "stubs", "gateways.py"), port.ToString(), Folder })
                start.ArgumentList.Add(arg);
            stub = Process.Start(start);
            // Stderr is drained asynchronously so the stub never blocks on a full pipe, while
            // stdout is read line by line below.
            stub.BeginErrorReadLine();
            // The stub must print three "export NAME=value" lines first, one of them
            // SSL_CERT_FILE; Split with a count of 2 keeps any '=' inside the value.
            for (int i = 0; i < 3; i++)
            {
                string[] export = stub.StandardOutput.ReadLine().Substring("export ".Length).Split('=', 2);
                Environment.SetEnvironmentVariable(export[0], export[1]);
            }
            // OpenSSL in this process never sees SSL_CERT_FILE set here, so satinPost's https posts trust the stand-in's certificate by hand.
            string certificate = X509CertificateLoader.LoadCertificateFromFile(Environment.GetEnvironmentVariable("SSL_CERT_FILE")).GetCertHashString();
            // The callback is process-wide and accepts a certificate only when its hash equals
            // that of the certificate file's.
            ServicePointManager.ServerCertificateValidationCallback = (sender, presented, chain, errors) => presented.GetCertHashString() == certificate;
        }

        public (int code, string output) Run(string folder, params string[] args)
        {
            ProcessStartInfo start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, WorkingDirectory = folder };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "sendsms.dll"));
            // path=folder always goes last, so it overrides any path given in args, because
            // getParameters keeps the last value.
            foreach (string arg in args.Append("path=" + folder))
                start.ArgumentList.Add(arg);
            Process run = Process.Start(start);
            string output = run.StandardOutput.ReadToEnd();
            run.WaitForExit();
            return (run.ExitCode, output);
        }

        public static string Line(string folder, int reference)
        {
            // References are zero-padded to nine digits, so reference 21 reads
            // in-sms-send-000000021.txt.
            return File.ReadAllText(Path.Combine(folder, "interface\\in-sms-send-" + reference.ToString("000000000") + ".txt"));
        }

        // The last entry of the outbox that has a field holding the marker.
        public JsonElement Outbox(string marker)
        {
            // Each line is one JSON entry, and every field value is read as a string; Last throws
            // when nothing matches, which fails the calling test.
            return File.ReadLines(Path.Combine(Folder, "outbox.jsonl")).Select(line => JsonDocument.Parse(line).RootElement)
                .Last(entry => entry.GetProperty("fields").EnumerateObject().Any(field => field.Value.GetString().Contains(marker)));
        }

        public void Dispose()
        {
            stub.Kill();
        }
    }
}
