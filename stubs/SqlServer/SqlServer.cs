using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Stubs
{
    /// <summary>
    /// Stand-in for SQL Server, for trying and testing the upgrade's database check: it listens on a
    /// loopback port and speaks as much TDS as SqlClient needs to log in and run a batch. PRELOGIN is
    /// answered with encryption not supported, LOGIN7 is accepted only for the given user id and
    /// password, "select @@VERSION" returns one row with the given version text, and any other batch
    /// returns an error. It holds no data.
    /// </summary>
    public class SqlServer
    {
        private readonly string _uid;
        private readonly string _pwd;
        private readonly string _version;
        private readonly TcpListener _listener;

        public SqlServer(string uid, string pwd, string version, int port)
        {
            _uid = uid;
            _pwd = pwd;
            _version = version;
            _listener = new TcpListener(IPAddress.Loopback, port);
        }

        /// <summary>The port it listens on, once started (a given port of 0 takes a free one).</summary>
        public int Port
        {
            get { return ((IPEndPoint)_listener.LocalEndpoint).Port; }
        }

        public void Start()
        {
            _listener.Start();
            Thread thread = new Thread(Accept);
            thread.IsBackground = true;
            thread.Start();
        }

        public static void Main(string[] args)
        {
            if (args.Length != 4)
            {
                Console.Error.WriteLine("usage: SqlServer.exe PORT UID PWD VERSION");
                Environment.Exit(2);
            }
            SqlServer server = new SqlServer(args[1], args[2], args[3], int.Parse(args[0]));
            server.Start();
            Console.Error.WriteLine("SQL Server stand-in on 127.0.0.1," + server.Port);
            Thread.Sleep(Timeout.Infinite);
        }

        private void Accept()
        {
            while (true)
            {
                TcpClient client = _listener.AcceptTcpClient();
                Thread thread = new Thread(() => Serve(client));
                thread.IsBackground = true;
                thread.Start();
            }
        }

        private void Serve(TcpClient client)
        {
            using (client)
            using (NetworkStream stream = client.GetStream())
            {
                try
                {
                    bool loggedIn = false;
                    byte type;
                    byte[] message;
                    while (ReadMessage(stream, out type, out message))
                    {
                        if (type == 0x12)
                            Send(stream, PreloginResponse());
                        else if (type == 0x10)
                        {
                            loggedIn = Login(message, out byte[] response);
                            Send(stream, response);
                            if (!loggedIn) return;
                        }
                        else if (type == 0x01 && loggedIn)
                            Send(stream, Batch(message));
                        else
                            return;
                    }
                }
                catch (IOException)
                {
                }
            }
        }

        /// <summary>Reads the packets of one message up to the one marked end of message.</summary>
        private static bool ReadMessage(Stream stream, out byte type, out byte[] message)
        {
            MemoryStream body = new MemoryStream();
            type = 0;
            while (true)
            {
                byte[] header = new byte[8];
                if (!ReadFully(stream, header)) { message = null; return false; }
                type = header[0];
                byte[] data = new byte[((header[2] << 8) | header[3]) - 8];
                if (!ReadFully(stream, data)) { message = null; return false; }
                body.Write(data, 0, data.Length);
                if ((header[1] & 0x01) != 0) break;
            }
            message = body.ToArray();
            return true;
        }

        private static bool ReadFully(Stream stream, byte[] buffer)
        {
            int read = 0;
            while (read < buffer.Length)
            {
                int n = stream.Read(buffer, read, buffer.Length - read);
                if (n == 0) return false;
                read += n;
            }
            return true;
        }

        /// <summary>Sends a tabular result (type 4) as one packet marked end of message.</summary>
        private static void Send(Stream stream, byte[] data)
        {
            byte[] packet = new byte[data.Length + 8];
            packet[0] = 0x04;
            packet[1] = 0x01;
            packet[2] = (byte)(packet.Length >> 8);
            packet[3] = (byte)packet.Length;
            packet[6] = 1;
            Buffer.BlockCopy(data, 0, packet, 8, data.Length);
            stream.Write(packet, 0, packet.Length);
        }

        private static byte[] PreloginResponse()
        {
            // Options VERSION (6 bytes) and ENCRYPTION (1 byte: 2, not supported), then the terminator.
            return new byte[] {
                0x00, 0x00, 0x0B, 0x00, 0x06,
                0x01, 0x00, 0x11, 0x00, 0x01,
                0xFF,
                10, 50, 0x06, 0x40, 0x00, 0x00,
                0x02 };
        }

        private bool Login(byte[] login, out byte[] response)
        {
            string uid = LoginField(login, 40, false);
            string pwd = LoginField(login, 44, true);
            BinaryWriter writer = new BinaryWriter(new MemoryStream(), Encoding.Unicode);
            if (uid != _uid || pwd != _pwd)
            {
                WriteError(writer, 18456, 14, "Login failed for user '" + uid + "'.");
                WriteDone(writer, 0x02, 0, 0);
                response = ((MemoryStream)writer.BaseStream).ToArray();
                return false;
            }

            // ENVCHANGE: database changed to master.
            byte[] database = Encoding.Unicode.GetBytes("master");
            writer.Write((byte)0xE3);
            writer.Write((ushort)(3 + database.Length));
            writer.Write((byte)1);
            writer.Write((byte)6);
            writer.Write(database);
            writer.Write((byte)0);

            // LOGINACK: T-SQL, the TDS version the client asked for (LOGIN7 holds it low byte first,
            // LOGINACK high byte first), server name and version.
            byte[] name = Encoding.Unicode.GetBytes("SQL Server");
            writer.Write((byte)0xAD);
            writer.Write((ushort)(1 + 4 + 1 + name.Length + 4));
            writer.Write((byte)1);
            writer.Write(new byte[] { login[7], login[6], login[5], login[4] });
            writer.Write((byte)(name.Length / 2));
            writer.Write(name);
            writer.Write(new byte[] { 10, 50, 0x06, 0x40 });
            WriteDone(writer, 0, 0, 0);
            response = ((MemoryStream)writer.BaseStream).ToArray();
            return true;
        }

        /// <summary>A LOGIN7 text field from its offset and length pair; a password is unscrambled.</summary>
        private static string LoginField(byte[] login, int position, bool password)
        {
            int offset = BitConverter.ToUInt16(login, position);
            int length = BitConverter.ToUInt16(login, position + 2) * 2;
            byte[] text = new byte[length];
            for (int i = 0; i < length; i++)
            {
                byte b = login[offset + i];
                if (password)
                {
                    b ^= 0xA5;
                    b = (byte)((b << 4) | (b >> 4));
                }
                text[i] = b;
            }
            return Encoding.Unicode.GetString(text);
        }

        private byte[] Batch(byte[] message)
        {
            // The batch text follows the ALL_HEADERS block, whose first four bytes give its length.
            int headers = BitConverter.ToInt32(message, 0);
            string sql = Encoding.Unicode.GetString(message, headers, message.Length - headers).Trim();
            BinaryWriter writer = new BinaryWriter(new MemoryStream(), Encoding.Unicode);
            if (!string.Equals(sql, "select @@VERSION", StringComparison.OrdinalIgnoreCase))
            {
                WriteError(writer, 102, 16, "The SQL Server stand-in runs only select @@VERSION.");
                WriteDone(writer, 0x02, 0xC1, 0);
                return ((MemoryStream)writer.BaseStream).ToArray();
            }

            // COLMETADATA: one unnamed nvarchar(300) column with a Latin1 collation.
            writer.Write((byte)0x81);
            writer.Write((ushort)1);
            writer.Write((uint)0);
            writer.Write((ushort)0x0001);
            writer.Write((byte)0xE7);
            writer.Write((ushort)600);
            writer.Write(new byte[] { 0x09, 0x04, 0xD0, 0x00, 0x34 });
            writer.Write((byte)0);

            // ROW: the version text.
            byte[] version = Encoding.Unicode.GetBytes(_version);
            writer.Write((byte)0xD1);
            writer.Write((ushort)version.Length);
            writer.Write(version);
            WriteDone(writer, 0x10, 0xC1, 1);
            return ((MemoryStream)writer.BaseStream).ToArray();
        }

        private static void WriteError(BinaryWriter writer, int number, byte severity, string text)
        {
            byte[] message = Encoding.Unicode.GetBytes(text);
            byte[] server = Encoding.Unicode.GetBytes("SqlServer");
            writer.Write((byte)0xAA);
            writer.Write((ushort)(4 + 1 + 1 + 2 + message.Length + 1 + server.Length + 1 + 4));
            writer.Write(number);
            writer.Write((byte)1);
            writer.Write(severity);
            writer.Write((ushort)(message.Length / 2));
            writer.Write(message);
            writer.Write((byte)(server.Length / 2));
            writer.Write(server);
            writer.Write((byte)0);
            writer.Write(1);
        }

        private static void WriteDone(BinaryWriter writer, ushort status, ushort command, long rows)
        {
            writer.Write((byte)0xFD);
            writer.Write(status);
            writer.Write(command);
            writer.Write(rows);
        }
    }
}
