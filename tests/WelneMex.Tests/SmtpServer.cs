/*
 * Starts a Python aiosmtpd process on a free loopback port that writes each received mail into a
 * Maildir under a fresh directory, then blocks until the port accepts TCP connections. Tests read
 * the delivered mails back as text through Mails, and disposing kills the process.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace WelneMex.Tests
{
    /// <summary>A real SMTP server on this machine (Debian's python3-aiosmtpd) that stores each mail in a Maildir.</summary>
    public sealed class SmtpServer : IDisposable
    {
        readonly Process _process;
        readonly string _dir = ConsoleProgramsTests.NewDir();

        public int Port { get; } = FreePort();

        public SmtpServer()
        {
            _process = Process.Start(new ProcessStartInfo("/usr/bin/python3", $"-m aiosmtpd -n -l 127.0.0.1:{Port} -c aiosmtpd.handlers.Mailbox {_dir}/mail") { UseShellExecute = false });
            // Polls up to 100 times, 100 ms apart, so it waits about ten seconds; if no connection
            // succeeds in that time, the constructor returns without throwing.
            for (int i = 0; i < 100; i++)
            {
                try { using (new TcpClient("127.0.0.1", Port)) return; }
                catch (SocketException) { Thread.Sleep(100); }
            }
        }

        /// <summary>
        /// Reads only the Maildir's new folder, and returns an empty array until the first mail
        /// creates it.
        /// </summary>
        public string[] Mails => Directory.Exists(_dir + "/mail/new") ? Array.ConvertAll(Directory.GetFiles(_dir + "/mail/new"), File.ReadAllText) : new string[0];

        /// <summary>
        /// Binding to port 0 lets the OS pick an unused port; stopping the listener releases it so
        /// the caller can hand it on.
        /// </summary>
        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void Dispose()
        {
            // Kill can throw, for example when the process has already exited, so Dispose swallows
            // every exception.
            try { _process.Kill(); } catch { }
        }
    }
}
