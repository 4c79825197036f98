// Stand-in for SQL Server, which can't be had here: a TDS front end that takes the service's
// SqlClient connections and hands each stored-procedure call on to MariaDB, where
// stubs/attendance.sql creates the attendance database. It speaks only what SqlClient sends this
// program: PRELOGIN (no TLS), LOGIN7 (becomes a MariaDB login) and RPC requests (become CALLs).
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using MySqlConnector;

sealed class SqlServerStandIn(int port, string mariaDbHost, int mariaDbPort)
{
    const int PacketSize = 4096;
    static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

    public void Start()
    {
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        new Thread(() =>
        {
            while (true)
            {
                var client = listener.AcceptTcpClient();
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }) { IsBackground = true }.Start();
    }

    void Serve(TcpClient client)
    {
        MySqlConnection? database = null;
        using (client)
        {
            try
            {
                var stream = client.GetStream();
                // Any other message type ends the connection, an attention sent to cancel a
                // running call among them; SQL Server answers such messages. Only the
                // end-of-message bit of the header's status is read, so a pooled connection's
                // reset request resets nothing here, unlike SQL Server.
                while (ReadMessage(stream) is var (type, message))
                {
                    if (type == 0x12)
                        Send(stream, PreloginReply());
                    else if (type == 0x10)
                    {
                        var reply = new TokenWriter();
                        database = Login(message, reply);
                        Send(stream, reply.ToArray());
                        if (database == null) return;
                    }
                    else if (type == 0x03 && database != null)
                        Send(stream, Call(database, message));
                    else
                        return;
                }
            }
            catch (Exception ex)
            {
                if (ex is not IOException) Console.WriteLine(port + " connection closed: " + ex.Message);
            }
            finally
            {
                database?.Dispose();
            }
        }
    }

    static (byte Type, byte[] Message)? ReadMessage(Stream stream)
    {
        var message = new MemoryStream();
        var header = new byte[8];
        byte type;
        do
        {
            if (!ReadExactly(stream, header)) return null;
            type = header[0];
            var data = new byte[(header[2] << 8 | header[3]) - 8];
            if (!ReadExactly(stream, data)) return null;
            message.Write(data);
        } while ((header[1] & 0x01) == 0);
        return (type, message.ToArray());
    }

    static bool ReadExactly(Stream stream, byte[] buffer)
    {
        try
        {
            stream.ReadExactly(buffer);
            return true;
        }
        catch (EndOfStreamException)
        {
            return false;
        }
    }

    /// <summary>Sends a reply as packets of type 4 (tabular result), the last one marked.</summary>
    static void Send(Stream stream, byte[] payload)
    {
        byte packetId = 1;
        var offset = 0;
        do
        {
            var length = Math.Min(PacketSize - 8, payload.Length - offset);
            var last = offset + length == payload.Length;
            var total = length + 8;
            stream.Write(new byte[] { 0x04, (byte)(last ? 1 : 0), (byte)(total >> 8), (byte)total, 0, 0, packetId++, 0 });
            stream.Write(payload, offset, length);
            offset += length;
        } while (offset < payload.Length);
        stream.Flush();
    }

    static byte[] PreloginReply()
    {
        // Option table (token, offset, length), then the data: version, encryption not supported,
        // instance 0, no thread id, no MARS.
        var options = new (byte Token, byte[] Data)[]
        {
            (0x00, new byte[] { 15, 0, 0x07, 0xD0, 0, 0 }), (0x01, new byte[] { 0x02 }), (0x02, new byte[] { 0 }),
            (0x03, Array.Empty<byte>()), (0x04, new byte[] { 0 }),
        };
        var table = new MemoryStream();
        var data = new MemoryStream();
        var offset = options.Length * 5 + 1;
        foreach (var (token, bytes) in options)
        {
            table.Write(new byte[] { token, (byte)(offset >> 8), (byte)offset, 0, (byte)bytes.Length });
            data.Write(bytes);
            offset += bytes.Length;
        }
        table.WriteByte(0xFF);
        data.WriteTo(table);
        return table.ToArray();
    }

    /// <summary>Logs in to MariaDB with the LOGIN7's user, password and database.</summary>
    MySqlConnection? Login(byte[] login, TokenWriter reply)
    {
        byte[] Field(int position) => login.AsSpan(BitConverter.ToUInt16(login, position),
            BitConverter.ToUInt16(login, position + 2) * 2).ToArray();
        var user = Encoding.Unicode.GetString(Field(40));
        // The protocol sends the password with each byte's nibbles swapped and XORed with 0xA5.
        var password = Field(44);
        for (var i = 0; i < password.Length; i++)
        {
            var b = password[i] ^ 0xA5;
            password[i] = (byte)(b << 4 | b >> 4);
        }
        var builder = new MySqlConnectionStringBuilder
        {
            Server = mariaDbHost, Port = (uint)mariaDbPort, UserID = user,
            Password = Encoding.Unicode.GetString(password), Database = Encoding.Unicode.GetString(Field(68)),
        };
        var connection = new MySqlConnection(builder.ConnectionString);
        try
        {
            connection.Open();
        }
        catch (MySqlException ex)
        {
            connection.Dispose();
            reply.Error(18456, 14, "Login failed for user '" + user + "'. " + ex.Message, "");
            reply.Done(0xFD, 0x0002, 0);
            return null;
        }
        // Only a collation change and the login acknowledgement are sent. SQL Server also reports
        // the database, language and packet-size changes at login.
        reply.Byte(0xE3).UShort(8).Byte(7).Byte(5).Bytes(Collation).Byte(0);
        const string program = "SQL Server stand-in";
        reply.Byte(0xAD).UShort(1 + 4 + 1 + program.Length * 2 + 4).Byte(1).Bytes(new byte[] { 0x74, 0, 0, 0x04 })
            .BVarchar(program).Bytes(new byte[] { 15, 0, 0x07, 0xD0 });
        reply.Done(0xFD, 0, 0);
        return connection;
    }

    /// <summary>
    /// Runs an RPC request as a CALL: the named parameters are placed in the order the procedure
    /// declares its own, NULL for any not sent. Every result set goes back, then the return status.
    /// </summary>
    static byte[] Call(MySqlConnection database, byte[] request)
    {
        var reply = new TokenWriter();
        var reader = new RequestReader(request);
        string procedure = "";
        try
        {
            reader.Skip((int)reader.UInt32() - 4);
            procedure = reader.UsVarchar();
            reader.UInt16();
            var values = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
            while (!reader.AtEnd)
            {
                var name = reader.BVarchar().TrimStart('@');
                // The parameter's status flags are skipped, output among them. No output value
                // ever comes back, whereas SQL Server returns output parameters.
                reader.Byte();
                values[name] = reader.Value();
            }
            var declared = new List<string>();
            using (var lookup = new MySqlCommand("SELECT PARAMETER_NAME FROM information_schema.PARAMETERS " +
                "WHERE SPECIFIC_SCHEMA = DATABASE() AND SPECIFIC_NAME = @name AND ROUTINE_TYPE = 'PROCEDURE' " +
                "AND ORDINAL_POSITION > 0 ORDER BY ORDINAL_POSITION", database))
            {
                lookup.Parameters.AddWithValue("@name", procedure);
                using var names = lookup.ExecuteReader();
                while (names.Read()) declared.Add(names.GetString(0));
            }
            using var call = new MySqlCommand("CALL `" + procedure.Replace("`", "``") + "`(" +
                string.Join(", ", declared.Select((_, i) => "@p" + i)) + ")", database);
            for (var i = 0; i < declared.Count; i++)
                call.Parameters.AddWithValue("@p" + i, values.GetValueOrDefault(declared[i]) ?? DBNull.Value);
            using var results = call.ExecuteReader();
            do
            {
                if (results.FieldCount > 0) WriteResultSet(results, reply);
            } while (results.NextResult());
            // The return status is always 0 here, not the procedure's own status as in SQL Server.
            reply.Byte(0x79).Int(0);
            reply.Done(0xFE, 0, 0);
        }
        catch (Exception ex) when (ex is MySqlException || ex is NotSupportedException)
        {
            reply = new TokenWriter();
            // Every MariaDB error goes back as user error 50000 at severity 16, not under SQL
            // Server's own error numbers.
            reply.Error(50000, 16, ex.Message, procedure);
            reply.Done(0xFE, 0x0002, 0);
        }
        return reply.ToArray();
    }

    /// <summary>
    /// Integers go as INTN 8, dates and times as DATETIMN 8, all else as NVARCHAR(4000).
    /// </summary>
    static void WriteResultSet(MySqlDataReader results, TokenWriter reply)
    {
        var kinds = new char[results.FieldCount];
        reply.Byte(0x81).UShort(kinds.Length);
        for (var i = 0; i < kinds.Length; i++)
        {
            var type = results.GetFieldType(i);
            // Booleans go back as integers, and floating-point, decimal and all other values go as
            // text. SQL Server, by contrast, sends each column in its own type.
            kinds[i] = type == typeof(DateTime) ? 'd' : type.IsPrimitive && type != typeof(float)
                && type != typeof(double) && type != typeof(char) ? 'i' : 's';
            reply.Int(0).UShort(0x0001);
            if (kinds[i] == 'i') reply.Byte(0x26).Byte(8);
            else if (kinds[i] == 'd') reply.Byte(0x6F).Byte(8);
            else reply.Byte(0xE7).UShort(8000).Bytes(Collation);
            reply.BVarchar(results.GetName(i));
        }
        long rows = 0;
        while (results.Read())
        {
            reply.Byte(0xD1);
            for (var i = 0; i < kinds.Length; i++)
            {
                var value = results.GetValue(i);
                if (value is DBNull)
                {
                    if (kinds[i] == 's') reply.UShort(0xFFFF);
                    else reply.Byte(0);
                }
                else if (kinds[i] == 'i')
                    reply.Byte(8).Long(Convert.ToInt64(value, CultureInfo.InvariantCulture));
                else if (kinds[i] == 'd')
                {
                    var time = (DateTime)value;
                    reply.Byte(8).Int((time.Date - new DateTime(1900, 1, 1)).Days)
                        .Int((int)Math.Round(time.TimeOfDay.Ticks * 300.0 / TimeSpan.TicksPerSecond));
                }
                else
                {
                    var text = Convert.ToString(value, CultureInfo.InvariantCulture)!;
                    // Text longer than 4000 characters is cut short. SQL Server would send a long
                    // column whole.
                    if (text.Length > 4000) text = text.Substring(0, 4000);
                    reply.UShort(text.Length * 2).Bytes(Encoding.Unicode.GetBytes(text));
                }
            }
            rows++;
        }
        reply.Done(0xFF, 0x0011, rows);
    }

    /// <summary>Reads an RPC request: the procedure's name, then each parameter's value.</summary>
    sealed class RequestReader(byte[] data)
    {
        int position;

        public bool AtEnd => position >= data.Length;

        public void Skip(int count) => position += count;

        public byte Byte() => data[position++];

        public ushort UInt16() => BitConverter.ToUInt16(data, (position += 2) - 2);

        public uint UInt32() => BitConverter.ToUInt32(data, (position += 4) - 4);

        public string UsVarchar() => Text(UInt16() * 2);

        public string BVarchar() => Text(Byte() * 2);

        string Text(int bytes) => Encoding.Unicode.GetString(data, (position += bytes) - bytes, bytes);

        public object? Value()
        {
            var type = Byte();
            if (type == 0xE7)
            {
                var max = UInt16();
                Skip(5);
                if (max != 0xFFFF)
                {
                    var length = UInt16();
                    return length == 0xFFFF ? null : Text(length);
                }
                // nvarchar(max) comes in chunks: a total length, then length-prefixed parts.
                if (BitConverter.ToUInt64(data, (position += 8) - 8) == ulong.MaxValue) return null;
                var text = new StringBuilder();
                for (var chunk = UInt32(); chunk != 0; chunk = UInt32()) text.Append(Text((int)chunk));
                return text.ToString();
            }
            // Parameters of any type other than these three and the text type above throw here,
            // and Call turns that into an error reply. SQL Server accepts all of its types.
            if (type != 0x26 && type != 0x68 && type != 0x6F)
                throw new NotSupportedException("The stand-in does not take parameters of TDS type 0x" + type.ToString("X2") + ".");
            Byte();
            var size = Byte();
            if (size == 0) return null;
            position += size;
            if (type == 0x68) return data[position - 1] != 0;
            if (type == 0x6F)
                return new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(data, position - 8))
                    .AddTicks(BitConverter.ToUInt32(data, position - 4) * TimeSpan.TicksPerSecond / 300);
            return size switch
            {
                1 => data[position - 1],
                2 => BitConverter.ToInt16(data, position - 2),
                4 => BitConverter.ToInt32(data, position - 4),
                _ => BitConverter.ToInt64(data, position - 8),
            };
        }
    }

    /// <summary>Writes reply tokens, little-endian.</summary>
    sealed class TokenWriter
    {
        readonly MemoryStream stream = new();

        public TokenWriter Byte(int value)
        {
            stream.WriteByte((byte)value);
            return this;
        }

        public TokenWriter Bytes(byte[] value)
        {
            stream.Write(value);
            return this;
        }

        public TokenWriter UShort(int value) => Bytes(BitConverter.GetBytes((ushort)value));

        public TokenWriter Int(int value) => Bytes(BitConverter.GetBytes(value));

        public TokenWriter Long(long value) => Bytes(BitConverter.GetBytes(value));

        public TokenWriter BVarchar(string value) => Byte(value.Length).Bytes(Encoding.Unicode.GetBytes(value));

        public TokenWriter Done(int token, int status, long rows) =>
            Byte(token).UShort(status | (rows > 0 ? 0x0010 : 0)).UShort(0).Long(rows);

        public void Error(int number, int severity, string message, string procedure)
        {
            var body = new TokenWriter().Int(number).Byte(1).Byte(severity).UShort(message.Length)
                .Bytes(Encoding.Unicode.GetBytes(message)).BVarchar("STANDIN").BVarchar(procedure).Int(1).ToArray();
            Byte(0xAA).UShort(body.Length).Bytes(body);
        }

        public byte[] ToArray() => stream.ToArray();
    }
}
