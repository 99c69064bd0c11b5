/*
 * Background TCP listener for client connections, created once through GetInstance. The
 * constructor starts the listener thread only when the ServerPort setting is nonzero. The thread
 * waits five seconds, binds that port on every IPv4 interface and hands each accepted socket to a
 * new ClientConnectionHandler.
 */
using System;
using System.Net.Sockets;
using System.Net;
using System.Threading;

using NorveRix;

namespace TalneNia
{
	public class ClientStreaming
	{
        private static ClientStreaming singleton;
        private Thread listenerThread;

        private ClientStreaming()
		{
            // With a default of 0, an absent setting leaves the listener off.
            if (SettingsHelper.GetInstance().GetSetting("/Settings/Recording/ServerPort", 0) != 0)
            {
                listenerThread = new Thread(WorkerThread);
                listenerThread.Name = "Client Listener";
                // Marked as a background thread, so it does not keep the process alive at exit.
                listenerThread.IsBackground = true;
                listenerThread.Start();
            }
        }

        public static ClientStreaming GetInstance()
        {
            if (singleton == null)
                singleton = new ClientStreaming();
            return singleton;
        }

        public void WorkerThread()
        {
            System.Threading.Thread.Sleep(5000);

            int port = SettingsHelper.GetInstance().GetSetting("/Settings/Recording/ServerPort", 7967);

            Logger.Debug("Client Listener starting on port " + port);

            try
            {
                Socket listener = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                IPEndPoint localEndpoint = new IPEndPoint(IPAddress.Any, port);
                listener.Bind(localEndpoint);
                // Listens with a queue length of one pending connection.
                listener.Listen(1);

                while (true)
                {
                    try
                    {
                        // Accept blocks until a client connects; the handler object is not kept
                        // here.
                        Socket handler = listener.Accept();
                        ClientConnectionHandler requestHandler = new ClientConnectionHandler(handler);
                    }
                    catch (Exception e)
                    {
                        // An accept failure is logged and retried after a one-second pause rather
                        // than ending the thread.
                        Logger.Error("Unexpected error in stream media listener: " + e.ToString());
                        System.Threading.Thread.Sleep(1000);
                    }
                }
            }
            catch (Exception e)
            {
                // A failure to create, bind or listen ends the thread after logging; nothing here
                // restarts it.
                Logger.Error("Unexpected error in Client Listener: " + e.ToString());
            }
        }
    }
}
