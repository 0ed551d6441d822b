using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Dorvitec.Report.Define;
using Dorvitec.Report.Generic;
using Torvoza.Common;

namespace Dorvitec.Report.Generic.Tests
{
    /// <summary>
    /// Starts the services' stand-in (stubs/ReportServices) on a free port of 127.0.0.1, points the
    /// library's service address and every Settings entry at it, and kills it by its id at the end.
    /// </summary>
    public sealed class StandIn : IDisposable
    {
        readonly Process process;

        public StandIn()
        {
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ReportServices.exe");
            process = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" " + port + " " + Process.GetCurrentProcess().Id)
                { UseShellExecute = false, RedirectStandardOutput = true });
            process.StandardOutput.ReadLine();
            string url = "http://127.0.0.1:" + port + "/";
            GlobalObject.ServiceUrl = url;
            var settings = (ApplicationSettingsBase)typeof(ReportBusiness).Assembly
                .GetType("Dorvitec.Report.Generic.Properties.Settings").GetProperty("Default").GetValue(null);
            foreach (SettingsProperty p in settings.Properties)
                settings[p.Name] = url + Path.GetFileName((string)p.DefaultValue);
        }

        public void Dispose()
        {
            process.Kill();
            process.WaitForExit();
        }
    }
}
