using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace DeviceConnect.Tests
{
    [Collection("farm")]
    public class ForwardTests
    {
        /// <summary>
        /// Plays a TCP echo server on the device's address.
        /// </summary>
        private static TcpListener Echo(string address, int port)
        {
            var listener = new TcpListener(IPAddress.Parse(address), port);
            listener.Start();

            // The accept loop runs in the background, so the method returns the started listener
            // at once. Each accepted client gets its own task, so connections are echoed
            // concurrently.
            Task.Run(async () =>
            {
                while (true)
                {
                    var client = await listener.AcceptTcpClientAsync();
                    _ = Task.Run(async () =>
                    {
                        using (client)
                        {
                            // Copying the stream onto itself sends every byte back until the peer
                            // closes its side.
                            await client.GetStream().CopyToAsync(client.GetStream());
                        }
                    });
                }
            });

            return listener;
        }

        private static TcpClient ConnectWhenListening(int port)
        {
            // Retries every 100 ms. Attempts 0 to 99 are caught, but at attempt 100 the filter no
            // longer matches and the SocketException propagates, so the wait is bounded near ten
            // seconds.
            for (var attempt = 0; ; attempt++)
            {
                try
                {
                    return new TcpClient("127.0.0.1", port);
                }
                catch (SocketException) when (attempt < 100)
                {
                    Thread.Sleep(100);
                }
            }
        }

        private static byte[] EchoThrough(TcpClient client, int length)
        {
            var data = new byte[length];
            // Seeding Random with the length makes each payload reproducible for its size, and
            // gives the two parallel calls different contents.
            new Random(length).NextBytes(data);
            var stream = client.GetStream();
            // The write runs asynchronously while this thread reads, so a large payload cannot
            // stall with both sides' buffers full. Reading stops once length bytes have arrived or
            // the stream ends.
            var writing = stream.WriteAsync(data, 0, data.Length);
            var received = new List<byte>();
            var buffer = new byte[8192];
            int read;

            while (received.Count < length && (read = stream.Read(buffer, 0, buffer.Length)) > 0)
            {
                received.AddRange(buffer.Take(read));
            }

            writing.Wait();
            Assert.Equal(data, received.ToArray());
            return data;
        }

        [Fact]
        public void AForwardedPortCarriesEachConnectionToTheDevice()
        {
            var echo = Echo("127.0.0.11", 18081);
            var cli = Cli.Start(StandInFarm.Split(StandInFarm.AdminLogin + " -d Pixel -forward 18080 18081"));

            try
            {
                // Only the first connection has to wait for the CLI to listen. The two then run at
                // once with different sizes to show that the forward keeps them apart, and a third
                // connection after they close shows that the port still accepts.
                using (var first = ConnectWhenListening(18080))
                using (var second = new TcpClient("127.0.0.1", 18080))
                {
                    Parallel.Invoke(() => EchoThrough(first, 300000), () => EchoThrough(second, 70000));
                }

                using (var third = new TcpClient("127.0.0.1", 18080))
                {
                    EchoThrough(third, 5000);
                }
            }
            finally
            {
                cli.Kill();
                echo.Stop();
                StandInFarm.Run("-d Pixel -release");
            }
        }

        [Fact]
        public void AConnectionThatTheDeviceRefusesIsClosedAndTheCliKeepsServing()
        {
            var cli = Cli.Start(StandInFarm.Split(StandInFarm.AdminLogin + " -d 'Android Emulator' -forward 18083 18084"));

            try
            {
                foreach (var client in new[] { ConnectWhenListening(18083), new TcpClient("127.0.0.1", 18083) })
                {
                    // A Read returning 0 means the CLI closed the connection. The ten-second
                    // timeout turns a hang into a failure, and the second client shows that the
                    // CLI still accepts after the first refusal.
                    client.ReceiveTimeout = 10000;
                    Assert.Equal(0, client.GetStream().Read(new byte[1], 0, 1));
                }
            }
            finally
            {
                cli.Kill();
                StandInFarm.Run("-d 'Android Emulator' -release");
            }
        }
    }
}
