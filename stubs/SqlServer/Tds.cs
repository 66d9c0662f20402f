// Stands in for SQL Server: the TDS wire format (types, tokens, request parsing) of the TDS-to-PostgreSQL bridge
// used by this service's tests and local runs.
using System;
using System.Buffers.Binary;
using System.Globalization;
using System.IO;
using System.Text;

namespace SqlServerStandIn
{
    /// <summary>A TDS type: type token and length (0xFFFF with a string or binary token = max, sent as PLP).</summary>
    struct TdsType
    {
        public byte Token;
        public int Len;

        public TdsType(byte token, int len)
        {
            Token = token;
            Len = len;
        }

        public static readonly TdsType Int = new TdsType(0x26, 4), TinyInt = new TdsType(0x26, 1),
            SmallInt = new TdsType(0x26, 2), BigInt = new TdsType(0x26, 8), Bit = new TdsType(0x68, 1),
            Float = new TdsType(0x6D, 8), Real = new TdsType(0x6D, 4), DateTime = new TdsType(0x6F, 8),
            NVarCharMax = new TdsType(0xE7, 0xFFFF), VarBinaryMax = new TdsType(0xA5, 0xFFFF);

        public bool IsText => Token == 0xE7 || Token == 0xEF || Token == 0xA7 || Token == 0xAF;
        public Encoding Encoding => Token == 0xA7 || Token == 0xAF ? Encoding.Latin1 : Encoding.Unicode;
    }

    class Column
    {
        public string Name;
        public TdsType Type;

        public Column(string name, TdsType type)
        {
            Name = name;
            Type = type;
        }
    }

    /// <summary>A parameter of an RPC request.</summary>
    class Param
    {
        public string Name;
        public byte Status;     // 0x01 BYREF (output), 0x02 default value
        public TdsType Type;
        public object Value;    // null for NULL
    }

    /// <summary>Reads a request message (little-endian).</summary>
    class Rd
    {
        static readonly DateTime Base = new DateTime(1900, 1, 1);
        readonly byte[] b;
        public int Pos;

        public Rd(byte[] data)
        {
            b = data;
        }

        public int Left => b.Length - Pos;
        public byte U8() => b[Pos++];
        public int U16() => BinaryPrimitives.ReadUInt16LittleEndian(Take(2));
        public int I32() => BinaryPrimitives.ReadInt32LittleEndian(Take(4));
        public ulong U64() => BinaryPrimitives.ReadUInt64LittleEndian(Take(8));
        public string Str(int chars) => Encoding.Unicode.GetString(Take(chars * 2));

        public ReadOnlySpan<byte> Take(int n)
        {
            var s = new ReadOnlySpan<byte>(b, Pos, n);
            Pos += n;
            return s;
        }

        public Param Param()
        {
            var p = new Param { Name = Str(U8()), Status = U8() };
            byte tok = U8();
            switch (tok)
            {
                case 0x26: case 0x68: case 0x6D: case 0x6F:
                    p.Type = new TdsType(tok, U8());
                    int n = U8();
                    p.Value = n == 0 ? null : Fixed(tok, n);
                    break;
                case 0x30: case 0x34: case 0x38: case 0x7F: case 0x32: case 0x3B: case 0x3E: case 0x3D:
                    p.Type = tok == 0x32 ? TdsType.Bit : tok == 0x3B ? TdsType.Real : tok == 0x3E ? TdsType.Float
                        : tok == 0x3D ? TdsType.DateTime : new TdsType(0x26, tok == 0x30 ? 1 : tok == 0x34 ? 2 : tok == 0x38 ? 4 : 8);
                    p.Value = Fixed(p.Type.Token, p.Type.Len);
                    break;
                case 0xE7: case 0xEF: case 0xA7: case 0xAF: case 0xA5: case 0xAD:
                    p.Type = new TdsType(tok, U16());
                    if (p.Type.IsText)
                    {
                        Take(5); // collation
                    }
                    byte[] v = Var(p.Type.Len);
                    p.Value = v == null || !p.Type.IsText ? v : p.Type.Encoding.GetString(v);
                    break;
                default:
                    // Only the integer, bit, float, datetime, character and binary type tokens
                    // above are read; any other parameter type, such as decimal, throws here,
                    // where SQL Server accepts it.
                    throw new NotSupportedException("Parameter " + p.Name + ": TDS type 0x" + tok.ToString("X2") + " is not supported.");
            }
            return p;
        }

        object Fixed(byte tok, int n)
        {
            switch (tok)
            {
                case 0x68:
                    return U8() != 0;
                case 0x6D:
                    return n == 4 ? BinaryPrimitives.ReadSingleLittleEndian(Take(4)) : BinaryPrimitives.ReadDoubleLittleEndian(Take(8));
                case 0x6F:
                    if (n == 4)
                    {
                        return Base.AddDays(U16()).AddMinutes(U16());
                    }
                    int days = I32();
                    return Base.AddDays(days).AddTicks((long)Math.Round((uint)I32() * 100000.0 / 3));
                default:
                    return n == 1 ? U8() : n == 2 ? BinaryPrimitives.ReadInt16LittleEndian(Take(2)) : n == 4 ? I32() : (object)(long)U64();
            }
        }

        byte[] Var(int maxLen)
        {
            if (maxLen != 0xFFFF)
            {
                int n = U16();
                return n == 0xFFFF ? null : Take(n).ToArray();
            }
            if (U64() == ulong.MaxValue)
            {
                return null;
            }
            var ms = new MemoryStream();
            for (int n = I32(); n != 0; n = I32())
            {
                ms.Write(Take(n));
            }
            return ms.ToArray();
        }
    }

    /// <summary>Builds a response token stream (little-endian).</summary>
    class Tokens
    {
        /// <summary>
        /// This one collation is sent for every text column, return value and collation change,
        /// where SQL Server sends the collation each column actually has.
        /// </summary>
        static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        public readonly MemoryStream Buf = new MemoryStream();
        readonly BinaryWriter w;

        public Tokens()
        {
            w = new BinaryWriter(Buf);
        }

        public void U8(int v) => w.Write((byte)v);
        public void U16(int v) => w.Write((ushort)v);
        public void I32(int v) => w.Write(v);
        public void Raw(byte[] b) => w.Write(b);

        public void BVarChar(string s)
        {
            U8(s.Length);
            Raw(Encoding.Unicode.GetBytes(s));
        }

        /// <summary>Runs a writer; on failure drops what it wrote, so the stream keeps whole tokens only.</summary>
        public void Whole(Action a)
        {
            long mark = Buf.Length;
            try
            {
                a();
            }
            catch
            {
                Buf.SetLength(mark);
                throw;
            }
        }

        public void Done(int token, int status, int curCmd, long rows)
        {
            U8(token);
            U16(status);
            U16(curCmd);
            w.Write(rows);
        }

        public void EnvChange(int type, string newValue, string oldValue)
        {
            U8(0xE3);
            U16(3 + 2 * (newValue.Length + oldValue.Length));
            U8(type);
            BVarChar(newValue);
            BVarChar(oldValue);
        }

        public void EnvChange(int type, byte[] newValue, byte[] oldValue)
        {
            U8(0xE3);
            U16(3 + newValue.Length + oldValue.Length);
            U8(type);
            U8(newValue.Length);
            Raw(newValue);
            U8(oldValue.Length);
            Raw(oldValue);
        }

        public void Collation7() => EnvChange(7, Collation, new byte[0]);

        public void LoginAck()
        {
            // The product name and version sent below are fixed, where SQL Server reports its own
            // edition and build.
            const string name = "Microsoft SQL Server";
            U8(0xAD);
            U16(10 + 2 * name.Length);
            U8(1);
            Raw(new byte[] { 0x74, 0x00, 0x00, 0x04 }); // TDS 7.4, big-endian
            BVarChar(name);
            Raw(new byte[] { 16, 0, 0x03, 0xE8 });     // 16.0.1000
        }

        public void Error(int number, int cls, string message, string proc)
        {
            if (message.Length > 4000)
            {
                message = message.Substring(0, 4000);
            }
            // This token always carries state 1, an empty server name and line number 1, where SQL
            // Server fills in the error's state, its own name and the line that failed.
            U8(0xAA);
            U16(4 + 1 + 1 + 2 + 2 * message.Length + 1 + 1 + 2 * proc.Length + 4);
            I32(number);
            U8(1);
            U8(cls);
            U16(message.Length);
            Raw(Encoding.Unicode.GetBytes(message));
            BVarChar("");
            BVarChar(proc);
            I32(1);
        }

        public void ColMetadata(Column[] cols)
        {
            U8(0x81);
            U16(cols.Length);
            foreach (Column c in cols)
            {
                I32(0);
                // Every column is flagged nullable with user type 0, where SQL Server reports each
                // column's own nullability.
                U16(0x0001); // nullable
                TypeInfo(c.Type);
                BVarChar(c.Name);
            }
        }

        public void Row(Column[] cols, object[] values)
        {
            Whole(() =>
            {
                U8(0xD1);
                for (int i = 0; i < cols.Length; i++)
                {
                    Value(cols[i].Type, values[i]);
                }
            });
        }

        public void ReturnStatus(int v)
        {
            U8(0x79);
            I32(v);
        }

        public void ReturnValue(int ordinal, Param p, object v)
        {
            Whole(() =>
            {
                U8(0xAC);
                U16(ordinal);
                BVarChar(p.Name);
                U8(0x01);
                I32(0);
                U16(0x0001);
                TypeInfo(p.Type);
                Value(p.Type, v);
            });
        }

        void TypeInfo(TdsType t)
        {
            U8(t.Token);
            if (t.Token == 0x26 || t.Token == 0x68 || t.Token == 0x6D || t.Token == 0x6F)
            {
                U8(t.Len);
                return;
            }
            U16(t.Len);
            if (t.IsText)
            {
                Raw(Collation);
            }
        }

        void Value(TdsType t, object v)
        {
            bool isNull = v == null || v is DBNull;
            CultureInfo inv = CultureInfo.InvariantCulture;
            switch (t.Token)
            {
                case 0x26: case 0x68: case 0x6D: case 0x6F:
                    if (isNull)
                    {
                        U8(0);
                        return;
                    }
                    U8(t.Len);
                    if (t.Token == 0x68)
                    {
                        U8(Convert.ToBoolean(v, inv) ? 1 : 0);
                    }
                    else if (t.Token == 0x6D)
                    {
                        if (t.Len == 4) w.Write(Convert.ToSingle(v, inv)); else w.Write(Convert.ToDouble(v, inv));
                    }
                    else if (t.Token == 0x6F)
                    {
                        DateTime d = Convert.ToDateTime(v, inv);
                        int days = (int)(d.Date - new DateTime(1900, 1, 1)).TotalDays;
                        long ticks = (long)Math.Round((d - d.Date).Ticks * 3 / 100000.0);
                        if (ticks >= 25920000)
                        {
                            days++;
                            ticks = 0;
                        }
                        I32(days);
                        w.Write((uint)ticks);
                    }
                    else if (t.Len == 1) U8(Convert.ToByte(v, inv));
                    else if (t.Len == 2) w.Write(Convert.ToInt16(v, inv));
                    else if (t.Len == 4) I32(Convert.ToInt32(v, inv));
                    else w.Write(Convert.ToInt64(v, inv));
                    return;
            }
            byte[] b = isNull ? null : t.IsText ? t.Encoding.GetBytes(Convert.ToString(v, inv)) : (byte[])v;
            if (t.Len != 0xFFFF)
            {
                if (b != null && b.Length > t.Len)
                {
                    Array.Resize(ref b, t.Len);
                }
                U16(b == null ? 0xFFFF : b.Length);
            }
            else
            {
                w.Write(b == null ? ulong.MaxValue : (ulong)b.Length);
                if (b != null && b.Length > 0)
                {
                    I32(b.Length);
                }
            }
            if (b != null)
            {
                Raw(b);
                if (t.Len == 0xFFFF)
                {
                    I32(0); // PLP terminator
                }
            }
        }
    }
}
