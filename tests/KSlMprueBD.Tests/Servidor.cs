using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace KSlMprueBD.Tests
{
    // Starts the stand-in application server (stubs/KSlMprueWCF) with mono on a free port of this machine.
    public class Servidor : IDisposable
    {
        public readonly string Puerto;
        private Process proceso;

        public Servidor()
        {
            // Binding port 0 makes the system pick an unused port, and the listener is stopped
            // again so the server can bind it.
            TcpListener libre = new TcpListener(IPAddress.Loopback, 0);
            libre.Start();
            Puerto = ((IPEndPoint)libre.LocalEndpoint).Port.ToString();
            libre.Stop();
            Iniciar();
        }

        public void Iniciar()
        {
            string exe = Path.Combine(AppContext.BaseDirectory, "../../../../../stubs/KSlMprueWCF/bin/Debug/net48/KSlMprueWCF.exe");
            proceso = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" " + Puerto) { RedirectStandardOutput = true });
            // Waits for the server's first output line, which it prints only after the host is
            // open.
            proceso.StandardOutput.ReadLine();
        }

        public void Detener()
        {
            proceso.Kill();
            proceso.WaitForExit();
        }

        public void Dispose()
        {
            Detener();
        }
    }
}
