// Stand-in for Microsoft SQL Server (not part of this project): answers System.Data.SqlClient over TDS 7.4
// without encryption (PRELOGIN, LOGIN7, SQL batches, attention) on 127.0.0.1, and the SQL Browser's
// instance query (UDP 1434) with its TCP port. Each database is a SQLite file, see SqliteBatch.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SqlServer
{
    public class TdsServer
    {
        public string User, Password, ProductVersion, DataFolder;
        public int Port { get { return ((IPEndPoint)listener.LocalEndpoint).Port; } }
        TcpListener listener;
        UdpClient browser;

        public TdsServer(int port, string user, string password, string productVersion, string dataFolder)
        {
            User = user; Password = password; ProductVersion = productVersion; DataFolder = dataFolder;
            Directory.CreateDirectory(dataFolder);
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            new Thread(() => { try { while (true) { var c = listener.AcceptTcpClient(); new Thread(() => Serve(c)) { IsBackground = true }.Start(); } } catch (Exception) { } }) { IsBackground = true }.Start();
        }

        // SQL Browser (MC-SQLR): a CLNT_UCAST_INST request (0x04, instance name) gets SVR_RESP (0x05, size, text).
        public void StartBrowser()
        {
            browser = new UdpClient(new IPEndPoint(IPAddress.Loopback, 1434));
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        var from = new IPEndPoint(IPAddress.Any, 0);
                        byte[] req = browser.Receive(ref from);
                        if (req.Length < 2 || req[0] != 4) continue;
                        string instance = Encoding.ASCII.GetString(req, 1, req.Length - 1).TrimEnd('\0');
                        byte[] text = Encoding.ASCII.GetBytes("ServerName;" + Environment.MachineName + ";InstanceName;" + instance + ";IsClustered;No;Version;" + ProductVersion + ";tcp;" + Port + ";;");
                        var resp = new byte[text.Length + 3];
                        resp[0] = 5; resp[1] = (byte)text.Length; resp[2] = (byte)(text.Length >> 8);
                        text.CopyTo(resp, 3);
                        browser.Send(resp, resp.Length, from);
                    }
                }
                catch (Exception) { }
            }) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            listener.Stop();
            if (browser != null) browser.Close();
        }

        void Serve(TcpClient client)
        {
            using (client)
            using (var stream = client.GetStream())
            {
                SqliteBatch session = null;
                int packetSize = 4096;
                try
                {
                    while (true)
                    {
                        byte type;
                        byte[] data = ReadMessage(stream, out type);
                        if (data == null) return;
                        var w = new Tokens();
                        if (type == 0x12)
                        {
                            // PRELOGIN: VERSION, ENCRYPTION = ENCRYPT_NOT_SUP, INSTOPT, MARS off.
                            w.Bytes(0, 0, 21, 0, 6, 1, 0, 27, 0, 1, 2, 0, 28, 0, 1, 4, 0, 29, 0, 1, 0xFF);
                            w.Bytes(14, 0, 0x03, 0xE8, 0, 0, 2, 0, 0);
                        }
                        else if (type == 0x10)
                        {
                            session = Login(data, w, ref packetSize);
                            if (session == null) { Send(stream, w, packetSize); return; }
                        }
                        else if (type == 0x01 && session != null)
                            session.Run(Encoding.Unicode.GetString(data, BitConverter.ToInt32(data, 0), data.Length - BitConverter.ToInt32(data, 0)), w);
                        else if (type == 0x06)
                            w.Done(0x0020, 0);
                        else
                        {
                            // Every other message type ends here, including RPC requests (type 3),
                            // which SQL Server runs but this stub refuses with error 50000, and a
                            // batch sent before a successful login.
                            w.Error(50000, "Only SQL batches are supported by this stand-in.");
                            w.Done(0x0002, 0);
                        }
                        Send(stream, w, packetSize);
                    }
                }
                catch (Exception) { }
                finally { if (session != null) session.Dispose(); }
            }
        }

        SqliteBatch Login(byte[] d, Tokens w, ref int packetSize)
        {
            Func<int, string> field = at => Encoding.Unicode.GetString(d, BitConverter.ToUInt16(d, at), 2 * BitConverter.ToUInt16(d, at + 2));
            byte[] pwd = new byte[2 * BitConverter.ToUInt16(d, 46)];
            Array.Copy(d, BitConverter.ToUInt16(d, 44), pwd, 0, pwd.Length);
            for (int i = 0; i < pwd.Length; i++) { int b = pwd[i] ^ 0xA5; pwd[i] = (byte)((b << 4 | b >> 4) & 0xFF); }
            string user = field(40), database = field(68);
            if (database == "") database = "master";
            // Only the one user and password given to the constructor pass, compared exactly; SQL
            // Server checks its own logins instead.
            if (user != User || Encoding.Unicode.GetString(pwd) != Password)
            {
                w.Error(18456, "Login failed for user '" + user + "'.", 14);
                w.Done(0x0002, 0);
                return null;
            }
            packetSize = BitConverter.ToInt32(d, 8);
            if (packetSize < 512 || packetSize > 32767) packetSize = 4096;
            w.EnvChange(1, database, "master");
            w.Bytes(0xE3, 8, 0, 7, 5).Bytes(Tokens.Collation).Bytes(0);
            w.EnvChange(4, packetSize.ToString(), "4096");
            string[] v = (ProductVersion + ".0.0.0").Split('.');
            int build = int.Parse(v[2]);
            byte[] name = Encoding.Unicode.GetBytes("Microsoft SQL Server");
            w.Bytes(0xAD).Short(10 + name.Length).Bytes(1, 0x74, 0, 0, 4, (byte)(name.Length / 2)).Bytes(name)
             .Bytes(byte.Parse(v[0]), byte.Parse(v[1]), (byte)(build >> 8), (byte)build);
            w.Done(0, 0);
            return new SqliteBatch(DataFolder, database, this);
        }

        static byte[] ReadMessage(Stream s, out byte type)
        {
            var body = new MemoryStream();
            var head = new byte[8];
            type = 0;
            while (true)
            {
                if (!ReadFull(s, head, 8)) return null;
                type = head[0];
                var part = new byte[(head[2] << 8 | head[3]) - 8];
                if (!ReadFull(s, part, part.Length)) return null;
                body.Write(part, 0, part.Length);
                if ((head[1] & 1) != 0) return body.ToArray();
            }
        }

        static bool ReadFull(Stream s, byte[] buf, int n)
        {
            for (int got = 0, r; got < n; got += r)
                if ((r = s.Read(buf, got, n - got)) == 0) return false;
            return true;
        }

        static void Send(Stream s, Tokens w, int packetSize)
        {
            byte[] all = w.ToArray();
            int at = 0, id = 1;
            do
            {
                int n = Math.Min(packetSize - 8, all.Length - at);
                var p = new byte[n + 8];
                p[0] = 4; p[1] = (byte)(at + n == all.Length ? 1 : 0);
                p[2] = (byte)((n + 8) >> 8); p[3] = (byte)(n + 8); p[6] = (byte)id++;
                Array.Copy(all, at, p, 8, n);
                s.Write(p, 0, p.Length);
                at += n;
            } while (at < all.Length);
        }
    }

    /// <summary>Builds a TDS token stream (little-endian).</summary>
    public class Tokens : MemoryStream
    {
        // SQL_Latin1_General_CP1_CI_AS
        public static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

        public Tokens Bytes(params byte[] b) { Write(b, 0, b.Length); return this; }
        public Tokens Short(int v) { return Bytes((byte)v, (byte)(v >> 8)); }
        public Tokens Int(long v) { return Bytes(BitConverter.GetBytes((int)v)); }
        public Tokens Long(long v) { return Bytes(BitConverter.GetBytes(v)); }
        public Tokens BVarChar(string s) { s = s.Length > 128 ? s.Substring(0, 128) : s; return Bytes((byte)s.Length).Bytes(Encoding.Unicode.GetBytes(s)); }

        public void EnvChange(byte type, string now, string before)
        {
            Bytes(0xE3).Short(3 + 2 * (now.Length + before.Length)).Bytes(type).BVarChar(now).BVarChar(before);
        }

        // CurCmd 0xC1 (SELECT): the client does not add the count to RecordsAffected.
        public void Done(int status, long count, int command = 0)
        {
            Bytes(0xFD).Short(status).Short(command).Long(count);
        }

        public void Error(int number, string message, byte severity = 16)
        {
            byte[] text = Encoding.Unicode.GetBytes(message);
            byte[] server = Encoding.Unicode.GetBytes("SqlServer");
            Bytes(0xAA).Short(4 + 1 + 1 + 2 + text.Length + 1 + server.Length + 1 + 4)
                .Int(number).Bytes(1, severity).Short(message.Length).Bytes(text)
                .Bytes((byte)(server.Length / 2)).Bytes(server).Bytes(0).Int(1);
        }
    }
}
