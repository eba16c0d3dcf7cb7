// Stands in for SQL Server: speaks as much TDS 7.4 as Mono's SqlClient needs for part 002 (PRELOGIN
// without encryption, LOGIN7 with any SQL login, RPC calls). Each call of prcSharepoint_UpdateEmployee
// has its Xml parameter updateInfo appended to the output file, one document a line, as the xml type
// stores it (no declaration, no formatting); a document that is not well-formed XML, or any other
// procedure, gets an error back.
// Usage: mono sqlserver.exe <port, 0 for a free one> <output file>
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml;
using System.Xml.Linq;

static class Program
{
    const string Procedure = "prcSharepoint_UpdateEmployee";
    static string store;

    static void Main(string[] args)
    {
        store = args[1];
        var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
        listener.Start();
        Console.WriteLine("listening on 127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port);
        while (true)
        {
            TcpClient client = listener.AcceptTcpClient();
            new Thread(() => Serve(client)) { IsBackground = true }.Start();
        }
    }

    static void Serve(TcpClient client)
    {
        using (client)
        using (NetworkStream stream = client.GetStream())
        {
            byte type;
            byte[] message;
            while ((message = ReadMessage(stream, out type)) != null)
            {
                if (type == 0x12) // PRELOGIN: VERSION 11.0, ENCRYPTION not supported
                    Send(stream, new byte[] { 0x00, 0, 11, 0, 6, 0x01, 0, 17, 0, 1, 0xFF, 11, 0, 0, 0, 0, 0, 0x02 });
                else if (type == 0x10) // LOGIN7: any login is accepted
                    Send(stream, LoginAck().Concat(Done(0xFD, 0)).ToArray());
                else if (type == 0x03)
                    Send(stream, Rpc(message));
                else
                    Send(stream, Error("Only RPC calls of " + Procedure + " are served.").Concat(Done(0xFD, 2)).ToArray());
            }
        }
    }

    /// <summary>Reads the packets of one message; null when the client has gone.</summary>
    static byte[] ReadMessage(Stream stream, out byte type)
    {
        var message = new MemoryStream();
        type = 0;
        byte[] header;
        do
        {
            header = ReadExactly(stream, 8);
            if (header == null) return null;
            type = header[0];
            byte[] body = ReadExactly(stream, (header[2] << 8 | header[3]) - 8);
            if (body == null) return null;
            message.Write(body, 0, body.Length);
        } while ((header[1] & 0x01) == 0);
        return message.ToArray();
    }

    static byte[] ReadExactly(Stream stream, int count)
    {
        var buffer = new byte[count];
        for (int read = 0, n; read < count; read += n)
            if ((n = stream.Read(buffer, read, count - read)) == 0) return null;
        return buffer;
    }

    static void Send(Stream stream, byte[] payload)
    {
        int length = payload.Length + 8;
        stream.Write(new byte[] { 0x04, 0x01, (byte)(length >> 8), (byte)length, 0, 0, 1, 0 }, 0, 8);
        stream.Write(payload, 0, payload.Length);
    }

    /// <summary>Answers one RPC request: records the updateInfo document of the stored procedure.</summary>
    static byte[] Rpc(byte[] message)
    {
        var reader = new BinaryReader(new MemoryStream(message), Encoding.Unicode);
        reader.BaseStream.Position = reader.ReadInt32(); // ALL_HEADERS
        int nameLength = reader.ReadUInt16();
        string name = nameLength == 0xFFFF ? "#" + reader.ReadUInt16() : new string(reader.ReadChars(nameLength));
        if (!string.Equals(name, Procedure, StringComparison.OrdinalIgnoreCase))
            return Error("Could not find stored procedure '" + name + "'.").Concat(Done(0xFE, 2)).ToArray();
        reader.ReadUInt16(); // option flags
        string document = null;
        while (reader.BaseStream.Position < message.Length)
        {
            string parameter = new string(reader.ReadChars(reader.ReadByte()));
            reader.ReadByte(); // status flags
            if (reader.ReadByte() != 0xF1 || reader.ReadByte() != 0) // only Xml without a schema collection
                return Error("Parameter " + parameter + " is not of the xml type.").Concat(Done(0xFE, 2)).ToArray();
            var value = new MemoryStream();
            if (reader.ReadUInt64() != ulong.MaxValue)
                for (int chunk; (chunk = reader.ReadInt32()) != 0;)
                    value.Write(reader.ReadBytes(chunk), 0, chunk);
            if (parameter.TrimStart('@').Equals("updateInfo", StringComparison.OrdinalIgnoreCase))
                document = Encoding.Unicode.GetString(value.ToArray()).TrimStart('\uFEFF');
        }
        if (document == null)
            return Error("Procedure " + Procedure + " expects parameter '@updateInfo'.").Concat(Done(0xFE, 2)).ToArray();
        XDocument parsed;
        try
        {
            parsed = XDocument.Parse(document);
        }
        catch (XmlException ex)
        {
            return Error("XML parsing: " + ex.Message).Concat(Done(0xFE, 2)).ToArray();
        }
        lock (store)
            File.AppendAllText(store, parsed.Root.ToString(SaveOptions.DisableFormatting) + Environment.NewLine);
        return Done(0xFE, 0);
    }

    static byte[] LoginAck()
    {
        var body = new List<byte> { 1, 0x74, 0x00, 0x00, 0x04, 10 };
        body.AddRange(Encoding.Unicode.GetBytes("SQL Server"));
        body.AddRange(new byte[] { 11, 0, 0, 0 });
        return new byte[] { 0xAD, (byte)body.Count, (byte)(body.Count >> 8) }.Concat(body).ToArray();
    }

    /// <summary>DONE (0xFD) or DONEPROC (0xFE) with the given status and no row count.</summary>
    static byte[] Done(byte token, byte status)
    {
        var done = new byte[13];
        done[0] = token;
        done[1] = status;
        return done;
    }

    static byte[] Error(string text)
    {
        var body = new List<byte>();
        body.AddRange(BitConverter.GetBytes(50000));
        body.AddRange(new byte[] { 1, 16 }); // state, class
        body.AddRange(BitConverter.GetBytes((ushort)text.Length));
        body.AddRange(Encoding.Unicode.GetBytes(text));
        body.AddRange(new byte[] { 0, 0, 0, 0, 0, 0 }); // server name, procedure name, line number
        return new byte[] { 0xAA, (byte)body.Count, (byte)(body.Count >> 8) }.Concat(body).ToArray();
    }
}
