/*
 * Serves the current block list on a loopback TCP port: each client that connects receives every
 * Blocks row as a tab-separated line and is then disconnected. StartServer binds the port and
 * hands the listener to a background accept thread. StopServer stops the listener, which makes the
 * thread's blocking accept throw and ends its loop.
 */
namespace GuardoBO.Service
{
    using System.IO;
    using System.Net;
    using System.Net.Sockets;
    using System.Threading;

    public class SocketServer
    {
        private TcpListener _Listener;

        public bool IsServerRunning { get; private set; }

        /// <summary>
        /// Valid only after a successful StartServer, since _Listener is null before that.
        /// </summary>
        public int GetActivePort() => ((IPEndPoint)_Listener.LocalEndpoint).Port;

        public bool StartServer()
        {
            var listener = new TcpListener(IPAddress.Loopback, SettingsHelper.Config.SocketServerPort);
            try
            {
                listener.Start();
            }
            catch (SocketException)
            {
                // A port that cannot be bound returns false and leaves the running state
                // unchanged.
                return false;
            }
            _Listener = listener;
            IsServerRunning = true;
            // Being a background thread, it does not keep the process alive.
            new Thread(Accept) { IsBackground = true }.Start(listener);
            return true;
        }

        private static void Accept(object listener)
        {
            try
            {
                while (true)
                {
                    // Clients are served one at a time on this single thread.
                    var client = ((TcpListener)listener).AcceptTcpClient();
                    LogManager.Try(() =>
                    {
                        using (client)
                        using (var writer = new StreamWriter(client.GetStream()))
                            foreach (var row in DbHelper.Query("SELECT Ip, Source, ExpireTime FROM Blocks"))
                                writer.WriteLine(string.Join("\t", row));
                    });
                }
            }
            catch (SocketException)
            {
            }
        }

        public void StopServer()
        {
            IsServerRunning = false;
            _Listener?.Stop();
        }
    }
}
