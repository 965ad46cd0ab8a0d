// Stand-in for SQL Server: it journals the statements it receives and does not execute T-SQL.
// This file is the server that tests start in-process: it listens on 127.0.0.1 and runs a thread per connection.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace SqlServerStandIn
{
    /// <summary>
    /// Answers System.Data.SqlClient over TDS 7.4 on 127.0.0.1. Batches and RPCs are journaled in
    /// &lt;dataFolder&gt;/&lt;database&gt;.journal.txt and answered with success, except that a statement naming a table
    /// the database's catalog (&lt;dataFolder&gt;/&lt;database&gt;.catalog.txt, kept from CREATE TABLE statements) lacks
    /// fails with error 208. SqlBulkCopy's rows are journaled one line each.
    /// </summary>
    public class StandInServer : IDisposable
    {
        private readonly Catalog m_Catalog;
        private readonly Journal m_Journal;
        private readonly List<TdsConnection> m_Connections = new List<TdsConnection>();
        private TcpListener m_Listener;
        private Thread m_AcceptThread;
        private int m_nNextSpid = 51;

        public StandInServer(string dataFolder)
        {
            string strDataFolder = Path.GetFullPath(dataFolder);
            Directory.CreateDirectory(strDataFolder);
            m_Catalog = new Catalog(strDataFolder);
            m_Journal = new Journal(strDataFolder);
        }

        /// <summary>Listens on 127.0.0.1 only; port 0 takes a free port. Returns the port.</summary>
        public int Start(int port = 0)
        {
            m_Listener = new TcpListener(IPAddress.Loopback, port);
            m_Listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            m_Listener.Start();
            m_AcceptThread = new Thread(AcceptLoop) { IsBackground = true };
            m_AcceptThread.Start();
            return ((IPEndPoint)m_Listener.LocalEndpoint).Port;
        }

        public void Stop()
        {
            m_Listener.Stop();
            lock (m_Connections)
            {
                foreach (TdsConnection connection in m_Connections)
                {
                    connection.Close();
                }
                m_Connections.Clear();
            }
            if (m_AcceptThread != null)
            {
                m_AcceptThread.Join(5000);
            }
        }

        public void Dispose()
        {
            Stop();
        }

        /// <summary>&lt;dataFolder&gt;/&lt;database&gt;.journal.txt</summary>
        public string JournalPath(string database)
        {
            return m_Journal.PathFor(database);
        }

        private void AcceptLoop()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = m_Listener.AcceptTcpClient();
                }
                catch (Exception)
                {
                    return;     // Stop
                }
                client.NoDelay = true;
                TdsConnection connection = new TdsConnection(client, m_Catalog, m_Journal, Interlocked.Increment(ref m_nNextSpid));
                lock (m_Connections)
                {
                    m_Connections.Add(connection);
                }
                Thread thread = new Thread(() =>
                {
                    connection.Run();
                    lock (m_Connections)
                    {
                        m_Connections.Remove(connection);
                    }
                });
                thread.IsBackground = true;
                thread.Start();
            }
        }
    }
}
