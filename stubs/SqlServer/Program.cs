// Stand-in for SQL Server (none can be had here): a small TDS 7.4 listener on 127.0.0.1 that hands each
// stored procedure call (RPC) on to the PostgreSQL function of the same name. No encryption, no SQL batches.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Npgsql;
using NpgsqlTypes;

namespace SqlServer
{
    public static class Program
    {
        private const int PacketSize = 4096;
        private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        private static string postgres;

        public static void Main()
        {
            postgres = ConfigurationManager.AppSettings["postgres"];
            var listener = new TcpListener(IPAddress.Loopback, int.Parse(ConfigurationManager.AppSettings["port"] ?? "1433"));
            listener.Start();
            Console.WriteLine("listening on " + listener.LocalEndpoint);
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }

        private static void Serve(TcpClient client)
        {
            using (client)
            using (NetworkStream stream = client.GetStream())
            {
                try
                {
                    byte type;
                    for (byte[] message; (message = Receive(stream, out type)) != null; )
                    {
                        var reply = new MemoryStream();
                        var writer = new BinaryWriter(reply);
                        if (type == 0x12)
                        {
                            PreLogin(writer);
                        }
                        else if (type == 0x10)
                        {
                            Login(message, writer);
                        }
                        else if (type == 0x03)
                        {
                            reply = Rpc(message);
                        }
                        else
                        {
                            // An attention (cancel) message also gets this error, where SQL Server
                            // answers it with an attention acknowledgement.
                            Error(writer, "only stored procedure calls are served");
                        }
                        Send(stream, reply.ToArray());
                    }
                }
                catch (IOException)
                {
                }
            }
        }

        private static byte[] Receive(Stream stream, out byte type)
        {
            var message = new MemoryStream();
            type = 0;
            while (true)
            {
                byte[] header = ReadExactly(stream, 8);
                if (header == null)
                {
                    return null;
                }
                type = header[0];
                byte[] data = ReadExactly(stream, (header[2] << 8 | header[3]) - 8);
                message.Write(data, 0, data.Length);
                if ((header[1] & 1) != 0)
                {
                    return message.ToArray();
                }
            }
        }

        private static byte[] ReadExactly(Stream stream, int count)
        {
            var buffer = new byte[count];
            for (int read = 0, n; read < count; read += n)
            {
                if ((n = stream.Read(buffer, read, count - read)) == 0)
                {
                    return null;
                }
            }
            return buffer;
        }

        // Tabular result packets, the last one marked end of message.
        private static void Send(Stream stream, byte[] data)
        {
            for (int offset = 0; ; offset += PacketSize - 8)
            {
                int length = Math.Min(PacketSize - 8, data.Length - offset);
                bool last = offset + length >= data.Length;
                stream.Write(new byte[] { 0x04, (byte)(last ? 1 : 0), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, 1, 0 }, 0, 8);
                stream.Write(data, offset, length);
                if (last)
                {
                    return;
                }
            }
        }

        private static void PreLogin(BinaryWriter writer)
        {
            // options VERSION, ENCRYPTION (not supported), INSTOPT (instance ok) and MARS (off), then their data
            writer.Write(new byte[] { 0, 0, 21, 0, 6, 1, 0, 27, 0, 1, 2, 0, 28, 0, 1, 4, 0, 29, 0, 1, 0xFF });
            writer.Write(new byte[] { 12, 0, 0, 0, 0, 0, 2, 0, 0 });
        }

        /// <summary>
        /// Any login is accepted without checking the user, password or database, unlike SQL
        /// Server.
        /// </summary>
        private static void Login(byte[] login, BinaryWriter writer)
        {
            string database = Encoding.Unicode.GetString(login, BitConverter.ToUInt16(login, 68), 2 * BitConverter.ToUInt16(login, 70));
            Token(writer, 0xE3, Concat(new byte[] { 1 }, BVarChar(database), BVarChar("")));
            Token(writer, 0xE3, Concat(new byte[] { 7, 5 }, Collation, new byte[] { 0 }));
            Token(writer, 0xE3, Concat(new byte[] { 4 }, BVarChar("" + PacketSize), BVarChar("" + PacketSize)));
            byte[] version = BitConverter.GetBytes(BitConverter.ToUInt32(login, 4)).Reverse().ToArray();
            Token(writer, 0xAD, Concat(new byte[] { 1 }, version, BVarChar("SqlServer stand-in"), new byte[] { 1, 0, 0, 0 }));
            Done(writer, 0xFD, 0, 0);
        }

        private static MemoryStream Rpc(byte[] message)
        {
            var reply = new MemoryStream();
            var writer = new BinaryWriter(reply);
            try
            {
                var reader = new BinaryReader(new MemoryStream(message));
                reader.ReadBytes(reader.ReadInt32() - 4);
                string procedure = ReadString(reader, reader.ReadUInt16());
                reader.ReadUInt16();
                var parameters = new List<NpgsqlParameter>();
                while (reader.BaseStream.Position < message.Length)
                {
                    string name = ReadString(reader, reader.ReadByte()).TrimStart('@');
                    reader.ReadByte();
                    object value = ReadValue(reader);
                    var parameter = new NpgsqlParameter(name, value);
                    if (value is string || value is DBNull)
                    {
                        parameter.NpgsqlDbType = NpgsqlDbType.Unknown;
                    }
                    parameters.Add(parameter);
                }
                // Names must be letters, digits and underscores only. A schema-qualified name such
                // as dbo.p_x fails because of the period, though SQL Server accepts it.
                if (!Regex.IsMatch(procedure + string.Concat(parameters.Select(p => p.ParameterName)), @"^\w+$"))
                {
                    throw new ArgumentException("not a procedure or parameter name: " + procedure);
                }
                Call(procedure, parameters, writer);
            }
            catch (Exception e)
            {
                reply = new MemoryStream();
                Error(new BinaryWriter(reply), e.Message);
            }
            return reply;
        }

        private static void Call(string procedure, List<NpgsqlParameter> parameters, BinaryWriter writer)
        {
            // Each call opens its own PostgreSQL connection, so no session state or transaction
            // carries over between calls on one client connection, as it would in a SQL Server
            // session.
            using (var connection = new NpgsqlConnection(postgres))
            {
                connection.Open();
                string arguments = string.Join(", ", parameters.Select(p => p.ParameterName + " => @" + p.ParameterName));
                var command = new NpgsqlCommand("SELECT * FROM " + procedure + "(" + arguments + ")", connection);
                command.Parameters.AddRange(parameters.ToArray());
                using (NpgsqlDataReader reader = command.ExecuteReader())
                {
                    byte[][] types = Enumerable.Range(0, reader.FieldCount).Select(i => TypeInfo(reader.GetFieldType(i))).ToArray();
                    writer.Write((byte)0x81);
                    writer.Write((ushort)types.Length);
                    for (int i = 0; i < types.Length; i++)
                    {
                        writer.Write(0);
                        writer.Write((ushort)1);
                        writer.Write(types[i]);
                        writer.Write(BVarChar(reader.GetName(i)));
                    }
                    long rows = 0;
                    for (; reader.Read(); rows++)
                    {
                        writer.Write((byte)0xD1);
                        for (int i = 0; i < types.Length; i++)
                        {
                            WriteValue(writer, types[i], reader.IsDBNull(i) ? null : reader.GetValue(i));
                        }
                    }
                    Done(writer, 0xFF, 0x10, rows);
                }
            }
            // The return status is always 0 and output parameters are never sent back, whatever
            // the function did; SQL Server returns the procedure's RETURN value.
            writer.Write((byte)0x79);
            writer.Write(0);
            Done(writer, 0xFE, 0, 0);
        }

        private static object ReadValue(BinaryReader reader)
        {
            byte type = reader.ReadByte();
            if (type == 0xE7)
            {
                int maxLength = reader.ReadUInt16();
                reader.ReadBytes(5);
                if (maxLength != 0xFFFF)
                {
                    int length = reader.ReadUInt16();
                    return length == 0xFFFF ? (object)DBNull.Value : Encoding.Unicode.GetString(reader.ReadBytes(length));
                }
                if (reader.ReadUInt64() == ulong.MaxValue)
                {
                    return DBNull.Value;
                }
                var text = new MemoryStream();
                for (int chunk; (chunk = reader.ReadInt32()) > 0; )
                {
                    text.Write(reader.ReadBytes(chunk), 0, chunk);
                }
                return Encoding.Unicode.GetString(text.ToArray());
            }
            reader.ReadByte();
            byte[] value = reader.ReadBytes(reader.ReadByte());
            if (value.Length == 0)
            {
                return DBNull.Value;
            }
            switch (type)
            {
                case 0x26:
                    return value.Length == 8 ? (object)BitConverter.ToInt64(value, 0) : BitConverter.ToInt32(value, 0);
                case 0x68:
                    return value[0] != 0;
                case 0x6D:
                    return value.Length == 8 ? BitConverter.ToDouble(value, 0) : BitConverter.ToSingle(value, 0);
                case 0x6F:
                    return new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(value, 0)).AddTicks(BitConverter.ToUInt32(value, 4) * 100000L / 3);
            }
            // Parameters of any other type, such as decimal, datetime2 or varbinary, fail the call
            // with an error here, though SQL Server accepts them.
            throw new NotSupportedException("parameter type 0x" + type.ToString("X2"));
        }

        // INTN, BITN, DATETIMEN, FLTN; anything else goes as NVARCHAR(MAX).
        private static byte[] TypeInfo(Type type)
        {
            // A numeric column from PostgreSQL is read as decimal, so it reaches the client as a
            // string rather than as the decimal SQL Server would send.
            return type == typeof(int) ? new byte[] { 0x26, 4 }
                : type == typeof(long) ? new byte[] { 0x26, 8 }
                : type == typeof(bool) ? new byte[] { 0x68, 1 }
                : type == typeof(DateTime) ? new byte[] { 0x6F, 8 }
                : type == typeof(double) ? new byte[] { 0x6D, 8 }
                : Concat(new byte[] { 0xE7, 0xFF, 0xFF }, Collation);
        }

        private static void WriteValue(BinaryWriter writer, byte[] type, object value)
        {
            if (type[0] == 0xE7)
            {
                if (value == null)
                {
                    writer.Write(ulong.MaxValue);
                    return;
                }
                byte[] text = Encoding.Unicode.GetBytes(Convert.ToString(value, CultureInfo.InvariantCulture));
                writer.Write((ulong)text.Length);
                if (text.Length > 0)
                {
                    writer.Write(text.Length);
                    writer.Write(text);
                }
                writer.Write(0);
                return;
            }
            if (value == null)
            {
                writer.Write((byte)0);
                return;
            }
            writer.Write(type[1]);
            if (value is DateTime)
            {
                var time = (DateTime)value;
                writer.Write((time.Date - new DateTime(1900, 1, 1)).Days);
                writer.Write((uint)(time.TimeOfDay.Ticks * 3 / 100000));
            }
            else if (value is bool)
            {
                writer.Write((bool)value);
            }
            else if (value is int)
            {
                writer.Write((int)value);
            }
            else if (value is long)
            {
                writer.Write((long)value);
            }
            else
            {
                writer.Write((double)value);
            }
        }

        private static void Error(BinaryWriter writer, string message)
        {
            message = message.Length > 4000 ? message.Substring(0, 4000) : message;
            byte[] text = Encoding.Unicode.GetBytes(message);
            // Every error carries number 50000, state 1 and class 16, with the message cut to 4000
            // characters, in place of the error number SQL Server would report.
            Token(writer, 0xAA, Concat(BitConverter.GetBytes(50000), new byte[] { 1, 16 }, BitConverter.GetBytes((ushort)message.Length), text,
                BVarChar("postgres"), BVarChar(""), BitConverter.GetBytes(0)));
            Done(writer, 0xFE, 2, 0);
        }

        private static void Token(BinaryWriter writer, byte token, byte[] data)
        {
            writer.Write(token);
            writer.Write((ushort)data.Length);
            writer.Write(data);
        }

        private static void Done(BinaryWriter writer, byte token, ushort status, long rows)
        {
            writer.Write(token);
            writer.Write(status);
            writer.Write((ushort)0);
            writer.Write(rows);
        }

        private static string ReadString(BinaryReader reader, int chars)
        {
            return Encoding.Unicode.GetString(reader.ReadBytes(2 * chars));
        }

        private static byte[] BVarChar(string text)
        {
            return Concat(new[] { (byte)text.Length }, Encoding.Unicode.GetBytes(text));
        }

        private static byte[] Concat(params byte[][] parts)
        {
            return parts.SelectMany(p => p).ToArray();
        }
    }
}
