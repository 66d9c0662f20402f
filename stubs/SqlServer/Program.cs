// Stands in for SQL Server: a TDS listener on 127.0.0.1:1433 for this service's tests and local runs that hands every
// call on to PostgreSQL (a protocol bridge; the data and the procedures live in src/Database).
using System;
using System.Collections.Concurrent;
using System.Data;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Npgsql;

namespace SqlServerStandIn
{
    static class Program
    {
        static void Main()
        {
            var listener = new TcpListener(IPAddress.Loopback, 1433);
            listener.Start();
            Console.WriteLine("SQL Server stand-in listening on 127.0.0.1:1433");
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(() => new Session(client).Run()) { IsBackground = true }.Start();
            }
        }
    }

    /// <summary>One client connection and its PostgreSQL connection.</summary>
    partial class Session
    {
        class Msg
        {
            public byte Type, Status;
            public byte[] Data;
        }

        readonly TcpClient client;
        readonly NetworkStream net;
        readonly BlockingCollection<Msg> queue = new BlockingCollection<Msg>();
        int packetSize = 4096;
        int attention;
        volatile NpgsqlCommand running;
        NpgsqlConnection pg;
        NpgsqlTransaction tx;
        byte[] txId = new byte[8];

        public Session(TcpClient client)
        {
            this.client = client;
            net = client.GetStream();
        }

        public void Run()
        {
            try
            {
                if (Login())
                {
                    new Thread(ReadLoop) { IsBackground = true }.Start();
                    foreach (Msg m in queue.GetConsumingEnumerable())
                    {
                        Handle(m);
                    }
                }
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException)
            {
            }
            catch (Exception e)
            {
                Console.WriteLine("session: " + e);
            }
            finally
            {
                client.Dispose();
                pg?.Dispose();
            }
        }

        /// <summary>Reads one message (its packets joined); null at end of stream.</summary>
        Msg ReadMessage()
        {
            var data = new MemoryStream();
            var m = new Msg();
            var h = new byte[8];
            for (bool first = true; ; first = false)
            {
                if (!ReadFull(h))
                {
                    return null;
                }
                var body = new byte[(h[2] << 8 | h[3]) - 8];
                if (!ReadFull(body))
                {
                    return null;
                }
                if (first)
                {
                    m.Type = h[0];
                    m.Status = h[1];
                }
                data.Write(body);
                if ((h[1] & 0x01) != 0)
                {
                    m.Data = data.ToArray();
                    return m;
                }
            }
        }

        bool ReadFull(byte[] b)
        {
            for (int n = 0, r; n < b.Length; n += r)
            {
                if ((r = net.Read(b, n, b.Length - n)) == 0)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>Reads requests while the previous one runs, so an attention can cancel the PostgreSQL command.</summary>
        void ReadLoop()
        {
            try
            {
                for (Msg m; (m = ReadMessage()) != null; queue.Add(m))
                {
                    if (m.Type == 0x06)
                    {
                        Interlocked.Exchange(ref attention, 1);
                        try
                        {
                            running?.Cancel();
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                queue.CompleteAdding();
                try
                {
                    running?.Cancel(); // the client is gone
                }
                catch (Exception)
                {
                }
            }
        }

        void Send(Tokens t)
        {
            byte[] buf = t.Buf.GetBuffer();
            int total = (int)t.Buf.Length, off = 0;
            byte id = 1;
            do
            {
                int n = Math.Min(packetSize - 8, total - off);
                var p = new byte[n + 8];
                p[0] = 0x04;
                p[1] = (byte)(off + n == total ? 0x01 : 0x00);
                p[2] = (byte)((n + 8) >> 8);
                p[3] = (byte)(n + 8);
                // The SPID bytes of each packet header stay 0, whereas SQL Server fills them with
                // the session id.
                p[6] = id++;
                Buffer.BlockCopy(buf, off, p, 8, n);
                net.Write(p, 0, p.Length);
                off += n;
            }
            while (off < total);
        }

        bool Login()
        {
            Msg m = ReadMessage();
            if (m == null || m.Type != 0x12)
            {
                return false;
            }
            var t = new Tokens();
            // PRELOGIN: VERSION, ENCRYPTION = ENCRYPT_NOT_SUP, INSTOPT, THREADID (empty), MARS off
            t.Raw(new byte[] { 0, 0, 26, 0, 6, 1, 0, 32, 0, 1, 2, 0, 33, 0, 1, 3, 0, 34, 0, 0, 4, 0, 34, 0, 1, 0xFF,
                16, 0, 0x03, 0xE8, 0, 0, 2, 0, 0 });
            Send(t);

            m = ReadMessage();
            if (m == null || m.Type != 0x10)
            {
                return false;
            }
            byte[] d = m.Data;
            Func<int, string> field = o => Encoding.Unicode.GetString(d, BitConverter.ToUInt16(d, o), BitConverter.ToUInt16(d, o + 2) * 2);
            string user = field(40), database = field(68);
            var pw = new byte[BitConverter.ToUInt16(d, 46) * 2];
            for (int i = 0; i < pw.Length; i++)
            {
                int b = d[BitConverter.ToUInt16(d, 44) + i] ^ 0xA5;
                pw[i] = (byte)(b << 4 | b >> 4);
            }
            t = new Tokens();
            try
            {
                // Credentials are not checked here but handed to PostgreSQL as its user name and
                // password, so a login succeeds just when PostgreSQL accepts them. The failure
                // message carries PostgreSQL's error text, which SQL Server's error 18456 message
                // does not.
                var cs = new NpgsqlConnectionStringBuilder
                {
                    Host = Environment.GetEnvironmentVariable("NEWSFEED_PGHOST") ?? "127.0.0.1",
                    Port = int.Parse(Environment.GetEnvironmentVariable("NEWSFEED_PGPORT") ?? "55432"),
                    Username = user,
                    Password = Encoding.Unicode.GetString(pw),
                };
                if (database.Length > 0)
                {
                    cs.Database = database;
                }
                pg = new NpgsqlConnection(cs.ConnectionString);
                pg.Open();
            }
            catch (Exception e)
            {
                t.Error(18456, 14, "Login failed for user '" + user + "'. " + Message(e), "");
                t.Done(0xFD, 0x02, 0, 0);
                Send(t);
                return false;
            }
            int size = BitConverter.ToInt32(d, 8);
            t.EnvChange(1, database.Length > 0 ? database : pg.Database, "master");
            t.Collation7();
            t.LoginAck();
            t.EnvChange(4, (size == 0 ? packetSize : Math.Clamp(size, 512, 32767)).ToString(), packetSize.ToString());
            t.Done(0xFD, 0, 0, 0);
            Send(t);
            packetSize = size == 0 ? packetSize : Math.Clamp(size, 512, 32767);
            return true;
        }

        void Handle(Msg m)
        {
            var t = new Tokens();
            if (m.Type == 0x06)
            {
                // An attention that its request did not see yet (or that came after the request ended).
                if (Interlocked.Exchange(ref attention, 0) == 1)
                {
                    t.Done(0xFD, 0x20, 0, 0);
                    Send(t);
                }
                return;
            }
            // SQL Server's connection reset also clears session settings and temporary objects;
            // here only an open transaction is rolled back.
            if ((m.Status & 0x08) != 0 && tx != null)
            {
                // RESETCONNECTION of a pooled connection: end what the last user left open.
                try
                {
                    EndTransaction(false);
                }
                catch (Exception e)
                {
                    Console.WriteLine("reset: " + e.Message);
                }
            }
            string what = m.Type == 0x01 ? "batch" : m.Type == 0x03 ? "rpc" : "transaction request";
            int done = m.Type == 0x03 ? 0xFE : 0xFD;
            try
            {
                var r = new Rd(m.Data);
                r.Pos = r.I32(); // ALL_HEADERS: the transaction descriptor is this connection's own
                if (m.Type == 0x01)
                {
                    Batch(t, what = r.Str(r.Left / 2));
                }
                else if (m.Type == 0x03)
                {
                    Rpc(t, r, ref what);
                }
                else if (m.Type == 0x0E)
                {
                    TransactionRequest(t, r);
                }
                else
                {
                    throw new NotSupportedException("TDS message type 0x" + m.Type.ToString("X2") + " is not supported.");
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(what + ": " + (e is NpgsqlException || e is OperationCanceledException ? Message(e) : e.ToString()));
                // Every failed request is reported as error 50000 with severity 16, not under the
                // error number SQL Server would raise.
                t.Error(50000, 16, Message(e), m.Type == 0x03 ? what : "");
                t.Done(done, 0x02, 0, 0);
            }
            if (Interlocked.Exchange(ref attention, 0) == 1)
            {
                t = new Tokens();
                t.Done(0xFD, 0x20, 0, 0);
            }
            Send(t);
        }

        static string Message(Exception e)
        {
            var pe = e as PostgresException;
            return pe == null ? e.Message : pe.SqlState == "P0001" ? pe.MessageText : pe.SqlState + ": " + pe.MessageText;
        }

        void TransactionRequest(Tokens t, Rd r)
        {
            int request = r.U16();
            if (request == 5)
            {
                int iso = r.U8();
                if (tx != null)
                {
                    throw new InvalidOperationException("A transaction is already open on this connection.");
                }
                // SQL Server's snapshot isolation (5) has no counterpart here and runs as
                // repeatable read.
                tx = pg.BeginTransaction(iso == 1 ? IsolationLevel.ReadUncommitted : iso == 3 || iso == 5 ? IsolationLevel.RepeatableRead
                    : iso == 4 ? IsolationLevel.Serializable : IsolationLevel.ReadCommitted);
                txId = BitConverter.GetBytes(BitConverter.ToInt64(txId) + 1);
                t.EnvChange(8, txId, new byte[0]);
            }
            else if (tx == null)
            {
                throw new InvalidOperationException("Transaction manager request " + request + " without an open transaction.");
            }
            else if (request == 7 || request == 8)
            {
                string name = r.Str(r.U8() / 2);
                if (name.Length > 0 && request == 8)
                {
                    tx.Rollback(name);
                }
                else
                {
                    t.EnvChange(request == 7 ? 9 : 10, new byte[0], txId);
                    EndTransaction(request == 7);
                }
            }
            else if (request == 9)
            {
                tx.Save(r.Str(r.U8() / 2));
            }
            else
            {
                // Other transaction manager requests, such as those for distributed transactions,
                // are refused here, though SQL Server supports them.
                throw new NotSupportedException("Transaction manager request " + request + " is not supported.");
            }
            t.Done(0xFD, 0, 0, 0);
        }

        void EndTransaction(bool commit)
        {
            NpgsqlTransaction x = tx;
            tx = null;
            try
            {
                if (commit)
                {
                    x.Commit();
                }
                else
                {
                    x.Rollback();
                }
            }
            finally
            {
                x.Dispose();
            }
        }
    }
}
