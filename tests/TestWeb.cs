/*
 * Gives the tests an HTTP server on a free loopback port that serves an in-memory map of file
 * names to bytes, plus helpers for free ports, repeatable random bytes, fresh temp folders and
 * pumping WinForms messages. Each request is handled on a pool thread and written out in 1024-byte
 * pieces; with slow set, a 50 ms pause between pieces keeps a download running long enough to
 * cancel. The assembly attribute turns off parallel runs, so the tests, which share
 * SqlServerManager.Instance, the exe's config and the application's message loop, run one at a
 * time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Serves files over HTTP on 127.0.0.1 for the download tests; with slow set, each file
    /// trickles out in small pieces so that a test can cancel it mid-way.
    /// </summary>
    internal sealed class TestWeb : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly Dictionary<string, byte[]> files;

        public TestWeb(Dictionary<string, byte[]> files, bool slow = false)
        {
            this.files = files;
            BaseUrl = "http://127.0.0.1:" + FreePort() + "/";
            listener.Prefixes.Add(BaseUrl);
            listener.Start();
            new Thread(() => serve(slow)) { IsBackground = true }.Start();
        }

        public string BaseUrl { get; private set; }

        public static int FreePort()
        {
            // Binding port 0 makes the system pick an unused port, which is read back and released
            // for the caller to use.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        public static byte[] Bytes(int count)
        {
            byte[] data = new byte[count];
            // Seeding with the count means the same size always gives the same bytes, so a test
            // can compare a downloaded file with a fresh Bytes(n).
            new Random(count).NextBytes(data);
            return data;
        }

        public static string NewFolder()
        {
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
        }

        /// <summary>
        /// Runs the window's messages, where the downloads report, until done holds or 30 seconds pass.
        /// </summary>
        public static void PumpUntil(Func<bool> done)
        {
            DateTime end = DateTime.Now.AddSeconds(30);
            while (!done() && DateTime.Now < end)
            {
                Application.DoEvents();
                Thread.Sleep(10);
            }
            // Fails the test when 30 seconds pass without done holding.
            Assert.True(done());
        }

        private void serve(bool slow)
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    // GetContext throws once Dispose closes the listener, and returning then ends
                    // this thread.
                    return;
                }
                ThreadPool.QueueUserWorkItem(state =>
                {
                    try
                    {
                        // The key is the path without its leading slash, so a request for
                        // /talk.mp4 looks up talk.mp4; an unknown name throws, and the catch below
                        // drops the request.
                        byte[] data = files[context.Request.Url.AbsolutePath.TrimStart('/')];
                        // The full length is set first, so the client knows the size while the
                        // pieces trickle in.
                        context.Response.ContentLength64 = data.Length;
                        for (int offset = 0; offset < data.Length; offset += 1024)
                        {
                            context.Response.OutputStream.Write(data, offset, Math.Min(1024, data.Length - offset));
                            if (slow)
                                Thread.Sleep(50);
                        }
                        context.Response.Close();
                    }
                    catch (Exception)
                    {
                        // The client cancelled.
                    }
                });
            }
        }

        public void Dispose()
        {
            listener.Close();
        }
    }
}
