// SQL Server 替身: TDS 7.4 协议 (MS-TDS) 服务端 — 报文收发, PRELOGIN/LOGIN7, SQL 批, RPC, 事务管理请求, 注意信号, 结果令牌编码.
using System.Buffers.Binary;
using System.Globalization;
using System.Net.Sockets;
using System.Text;

namespace SqlServerStandIn
{
    /// <summary>一个结果集: 列 (名称, 类型) 与行</summary>
    public class Rs
    {
        public List<string> Names = new();
        public List<SqlT> Types = new();
        public List<object[]> Rows = new();
    }

    /// <summary>执行器向客户端送出的东西</summary>
    public interface IOut
    {
        void Result(Rs rs);
        void Done(bool inProc, long count, bool counted, int cmd = 0xC1);
        void Error(TsqlError e);
        void Info(string msg, int number = 0);
        void Tran(int kind, long id);
    }

    /// <summary>令牌缓冲区: 写入 TDS 令牌, 之后按报文大小分包送出</summary>
    public class TdsWriter : IOut
    {
        public MemoryStream Buf = new();
        public bool HadError;
        static readonly byte[] Collation = { 0x04, 0x08, 0xD0, 0x00, 0x00 }; // Chinese_PRC_CI_AS: LCID 0x0804, 不区分大小写/假名/全半角

        public void B(byte b) => Buf.WriteByte(b);
        public void U16(int v) { Span<byte> s = stackalloc byte[2]; BinaryPrimitives.WriteUInt16LittleEndian(s, (ushort)v); Buf.Write(s); }
        public void I32(int v) { Span<byte> s = stackalloc byte[4]; BinaryPrimitives.WriteInt32LittleEndian(s, v); Buf.Write(s); }
        public void U32(uint v) { Span<byte> s = stackalloc byte[4]; BinaryPrimitives.WriteUInt32LittleEndian(s, v); Buf.Write(s); }
        public void I64(long v) { Span<byte> s = stackalloc byte[8]; BinaryPrimitives.WriteInt64LittleEndian(s, v); Buf.Write(s); }
        public void Bytes(byte[] b) => Buf.Write(b, 0, b.Length);
        public void BVarchar(string s) { s ??= ""; B((byte)s.Length); Bytes(Encoding.Unicode.GetBytes(s)); }
        public void UsVarchar(string s) { s ??= ""; U16(s.Length); Bytes(Encoding.Unicode.GetBytes(s)); }

        /// <summary>写一个带 2 字节长度的令牌</summary>
        public void Token(byte tok, Action<TdsWriter> body)
        {
            var inner = new TdsWriter();
            body(inner);
            B(tok); U16((int)inner.Buf.Length); inner.Buf.Position = 0; inner.Buf.CopyTo(Buf);
        }

        public void EnvChange(byte type, byte[] newV, byte[] oldV)
            => Token(0xE3, w => { w.B(type); w.B((byte)newV.Length); w.Bytes(newV); w.B((byte)oldV.Length); w.Bytes(oldV); });
        public void EnvChangeStr(byte type, string newV, string oldV)
            => Token(0xE3, w => { w.B(type); w.BVarchar(newV); w.BVarchar(oldV); });

        /// <summary>结果集先写到临时缓冲, 出错时不留半截令牌</summary>
        public void Result(Rs rs)
        {
            var w = new TdsWriter();
            try { w.ResultBody(rs); }
            catch (Exception e) when (e is not TsqlError) { throw new TsqlError(8115, 16, "Error converting a result value for the client: " + e.Message); }
            w.Buf.Position = 0; w.Buf.CopyTo(Buf);
        }

        void ResultBody(Rs rs)
        {
            B(0x81); U16(rs.Names.Count);
            for (int i = 0; i < rs.Names.Count; i++)
            {
                // Every column is flagged nullable, whatever the values in the rows, and no table,
                // identity or key information is sent. SQL Server instead reports each column's
                // actual nullability in COLMETADATA.
                U32(0); U16(0x0009); // UserType, Flags: 可空 + 可更新未知
                TypeInfo(rs.Types[i]);
                BVarchar(rs.Names[i]);
            }
            foreach (var row in rs.Rows)
            {
                B(0xD1);
                for (int i = 0; i < rs.Names.Count; i++) Value(rs.Types[i], row[i]);
            }
        }

        public void Done(bool inProc, long count, bool counted, int cmd = 0xC1) => DoneTok(inProc ? (byte)0xFF : (byte)0xFD, (ushort)(0x01 | (counted ? 0x10 : 0)), count, cmd);
        public void DoneTok(byte tok, ushort status, long count, int cmd = 0xC1) { B(tok); U16(status); U16(cmd); I64(count); }

        public void Error(TsqlError e) { HadError = true; Msg(0xAA, e.Number, e.State, e.Severity, e.Message, e.Proc, e.Line); }
        public void Info(string msg, int number = 0) => Msg(0xAB, number, 1, 0, msg, "", 1);
        void Msg(byte tok, int num, int state, int cls, string msg, string proc, int line)
            => Token(tok, w => { w.I32(num); w.B((byte)state); w.B((byte)cls); w.UsVarchar(msg); w.BVarchar("TALSANIX"); w.BVarchar(proc); w.I32(line); });

        public void Tran(int kind, long id)
        {
            var d = BitConverter.GetBytes(id);
            if (kind == 8) EnvChange(8, d, Array.Empty<byte>());
            else EnvChange((byte)kind, Array.Empty<byte>(), d);
        }

        public void LoginAck()
        {
            Token(0xAD, w => { w.B(1); w.B(0x74); w.B(0); w.B(0); w.B(4); w.BVarchar("Microsoft SQL Server"); w.B(11); w.B(0); w.B(0x0B); w.B(0xB8); });
        }
        public void CollationEnv() => EnvChange(7, Collation, Array.Empty<byte>());

        /// <summary>TYPE_INFO: 字符串一律按 nvarchar 送, 二进制按 varbinary</summary>
        public void TypeInfo(SqlT t)
        {
            switch (t.Name)
            {
                case "int": B(0x26); B(4); break;
                case "bigint": B(0x26); B(8); break;
                case "smallint": B(0x26); B(2); break;
                case "tinyint": B(0x26); B(1); break;
                case "bit": B(0x68); B(1); break;
                case "float": B(0x6D); B(8); break;
                case "real": B(0x6D); B(4); break;
                case "money": B(0x6E); B(8); break;
                case "decimal": B(0x6A); B(17); B(t.Prec); B(t.Scale); break;
                case "datetime": B(0x6F); B(8); break;
                case "datetime2": B(0x2A); B(7); break;
                case "date": B(0x28); break;
                case "time": B(0x29); B(7); break;
                case "uniqueidentifier": B(0x24); B(16); break;
                case "varbinary": case "binary": case "image":
                    B(0xA5); U16(t.Len > 0 && t.Len <= 8000 ? t.Len : 0xFFFF); break;
                default:
                    // Every string type falls through here, including varchar, char and text. They
                    // all go out as nvarchar with this one fixed collation, whatever the
                    // database's collation is. SQL Server instead returns each column in its own
                    // type, with the collation that column actually has.
                    B(0xE7); U16(t.Len > 0 && t.Len <= 4000 ? t.Len * 2 : 0xFFFF); Bytes(Collation); break;
            }
        }

        static readonly DateTime Base1900 = new(1900, 1, 1);

        public void Value(SqlT t, object v)
        {
            v = Val.Norm(v);
            if (v != null)
            {
                try { v = Val.To(v, t); } catch (TsqlError) { v = t.IsString ? Val.Str(v) : null; }
            }
            switch (t.Name)
            {
                case "int": case "bigint": case "smallint": case "tinyint":
                    {
                        int n = t.Name == "int" ? 4 : t.Name == "bigint" ? 8 : t.Name == "smallint" ? 2 : 1;
                        if (v == null) { B(0); return; }
                        long l = (long)v;
                        B((byte)n);
                        if (n == 8) I64(l); else if (n == 4) I32((int)l); else if (n == 2) U16((ushort)(short)l); else B((byte)l);
                        return;
                    }
                case "bit": if (v == null) B(0); else { B(1); B((byte)((long)v != 0 ? 1 : 0)); } return;
                case "float": case "real":
                    if (v == null) { B(0); return; }
                    if (t.Name == "real") { B(4); Bytes(BitConverter.GetBytes((float)(double)v)); } else { B(8); Bytes(BitConverter.GetBytes((double)v)); }
                    return;
                case "money":
                    {
                        if (v == null || !(v is long || v is double dm0 && Math.Abs(dm0) < 9e14)) { B(0); return; }
                        long m = (long)Math.Round(Convert.ToDecimal(v is long ll ? ll : (double)v) * 10000m);
                        B(8); I32((int)(m >> 32)); U32((uint)m);
                        return;
                    }
                case "decimal":
                    {
                        if (v == null || v is double dd0 && (double.IsNaN(dd0) || Math.Abs(dd0) >= 7.9e28 / Math.Pow(10, t.Scale))) { B(0); return; }
                        decimal d = v is long dl ? dl : (decimal)(double)v;
                        d = Math.Round(d, t.Scale, MidpointRounding.AwayFromZero);
                        var scaled = decimal.Truncate(Math.Abs(d) * Pow10(t.Scale));
                        var bits = decimal.GetBits(scaled);
                        B(17); B((byte)(d < 0 ? 0 : 1)); I32(bits[0]); I32(bits[1]); I32(bits[2]); I32(0);
                        return;
                    }
                case "datetime":
                    {
                        if (v == null || !Val.TryDate(v, out var d)) { B(0); return; }
                        var days = (int)Math.Floor((d - Base1900).TotalDays);
                        var ticks = (uint)Math.Round((d - Base1900.AddDays(days)).Ticks / (TimeSpan.TicksPerSecond / 300.0));
                        B(8); I32(days); U32(ticks);
                        return;
                    }
                case "datetime2": case "date": case "time":
                    {
                        if (v == null || !Val.TryDate(v, out var d)) { B(0); return; }
                        int len = t.Name == "date" ? 3 : t.Name == "time" ? 5 : 8;
                        B((byte)len);
                        if (t.Name != "date") { long tk = d.TimeOfDay.Ticks; for (int i = 0; i < 5; i++) B((byte)(tk >> (8 * i))); }
                        if (t.Name != "time") { int dn = (int)(d.Date - DateTime.MinValue).TotalDays; B((byte)dn); B((byte)(dn >> 8)); B((byte)(dn >> 16)); }
                        return;
                    }
                case "uniqueidentifier":
                    if (v == null || !Guid.TryParse(Val.Str(v), out var g)) { B(0); return; }
                    B(16); Bytes(g.ToByteArray()); return;
                case "varbinary": case "binary": case "image":
                    {
                        var b = v as byte[] ?? (v == null ? null : Encoding.UTF8.GetBytes(Val.Str(v)));
                        if (t.Len > 0 && t.Len <= 8000) { if (b == null) U16(0xFFFF); else { U16(b.Length); Bytes(b); } }
                        else Plp(b);
                        return;
                    }
                default:
                    {
                        var s = Val.Str(v);
                        var b = s == null ? null : Encoding.Unicode.GetBytes(s);
                        if (t.Len > 0 && t.Len <= 4000) { if (b == null) U16(0xFFFF); else { U16(b.Length); Bytes(b); } }
                        else Plp(b);
                        return;
                    }
            }
        }

        static decimal Pow10(int n) { decimal r = 1; for (int i = 0; i < n; i++) r *= 10; return r; }

        void Plp(byte[] b)
        {
            if (b == null) { I64(-1); return; }
            I64(b.Length);
            if (b.Length > 0) { I32(b.Length); Bytes(b); }
            I32(0);
        }
    }

    /// <summary>读请求数据的游标</summary>
    public class TdsReader
    {
        public byte[] D; public int P;
        public TdsReader(byte[] d) { D = d; }
        public bool End => P >= D.Length;
        public byte B() => D[P++];
        public ushort U16() { var v = BinaryPrimitives.ReadUInt16LittleEndian(D.AsSpan(P)); P += 2; return v; }
        public int I32() { var v = BinaryPrimitives.ReadInt32LittleEndian(D.AsSpan(P)); P += 4; return v; }
        public long I64() { var v = BinaryPrimitives.ReadInt64LittleEndian(D.AsSpan(P)); P += 8; return v; }
        public byte[] Bytes(int n) { var r = D.AsSpan(P, n).ToArray(); P += n; return r; }
        public string Ucs2(int chars) { var s = Encoding.Unicode.GetString(D, P, chars * 2); P += chars * 2; return s; }
        public string BVarchar() => Ucs2(B());
        public void SkipAllHeaders() { int len = I32(); P += len - 4; }

        public byte[] Plp()
        {
            long total = I64();
            if (total == -1) return null;
            var ms = new MemoryStream();
            while (true) { int n = I32(); if (n == 0) break; ms.Write(D, P, n); P += n; }
            return ms.ToArray();
        }

        /// <summary>TYPE_INFO 的内容</summary>
        public class TInfo { public byte T; public int Max; public byte Prec, Scale; public SqlT Type; public Encoding Enc; }

        /// <summary>varchar/char/text 的字节按排序规则 (LCID) 的代码页解码</summary>
        static Encoding CodePage(byte[] coll)
        {
            int lcid = coll[0] | (coll[1] << 8) | ((coll[2] & 0x0F) << 16);
            int cp = lcid switch { 0x0804 or 0x1004 => 936, 0x0404 or 0x0C04 or 0x1404 => 950, 0x0411 => 932, 0x0412 => 949, 0x0419 => 1251, _ => 1252 };
            try { return Encoding.GetEncoding(cp); } catch (Exception) { return Encoding.UTF8; }
        }

        /// <summary>读 TYPE_INFO (RPC 参数, 批量导入的 COLMETADATA)</summary>
        public TInfo TypeInfo()
        {
            var ti = new TInfo { T = B() };
            switch (ti.T)
            {
                case 0x30: ti.Type = SqlT.Of("tinyint"); ti.Max = 1; break;
                case 0x34: ti.Type = SqlT.Of("smallint"); ti.Max = 2; break;
                case 0x38: ti.Type = SqlT.Of("int"); ti.Max = 4; break;
                case 0x7F: ti.Type = SqlT.Of("bigint"); ti.Max = 8; break;
                case 0x32: ti.Type = SqlT.Of("bit"); ti.Max = 1; break;
                case 0x3E: ti.Type = SqlT.Of("float"); ti.Max = 8; break;
                case 0x3B: ti.Type = SqlT.Of("real"); ti.Max = 4; break;
                case 0x3C: ti.Type = SqlT.Of("money", 0, 19, 4); ti.Max = 8; break;
                case 0x7A: ti.Type = SqlT.Of("money", 0, 10, 4); ti.Max = 4; break;
                case 0x3D: ti.Type = SqlT.Of("datetime"); ti.Max = 8; break;
                case 0x3A: ti.Type = SqlT.Of("datetime"); ti.Max = 4; break;
                case 0x1F: ti.Type = SqlT.Of("int"); break;
                case 0x26: ti.Max = B(); ti.Type = SqlT.Of(ti.Max == 8 ? "bigint" : ti.Max == 2 ? "smallint" : ti.Max == 1 ? "tinyint" : "int"); break;
                case 0x68: ti.Max = B(); ti.Type = SqlT.Of("bit"); break;
                case 0x6D: ti.Max = B(); ti.Type = SqlT.Of(ti.Max == 4 ? "real" : "float"); break;
                case 0x6E: ti.Max = B(); ti.Type = SqlT.Of("money", 0, 19, 4); break;
                case 0x6F: ti.Max = B(); ti.Type = SqlT.Of("datetime"); break;
                case 0x6A: case 0x6C: ti.Max = B(); ti.Prec = B(); ti.Scale = B(); ti.Type = SqlT.Of("decimal", 0, ti.Prec, ti.Scale); break;
                case 0x24: ti.Max = B(); ti.Type = SqlT.Of("uniqueidentifier"); break;
                case 0x28: ti.Type = SqlT.Of("date"); break;
                case 0x29: case 0x2A: case 0x2B: ti.Scale = B(); ti.Type = SqlT.Of(ti.T == 0x29 ? "time" : "datetime2"); break;
                case 0xE7: case 0xEF: case 0xA7: case 0xAF:
                    {
                        ti.Max = U16(); ti.Enc = CodePage(Bytes(5));
                        bool uni = ti.T == 0xE7 || ti.T == 0xEF;
                        ti.Type = SqlT.Of(uni ? "nvarchar" : "varchar", ti.Max == 0xFFFF ? -1 : Math.Max(1, uni ? ti.Max / 2 : ti.Max));
                        break;
                    }
                case 0xA5: case 0xAD: ti.Max = U16(); ti.Type = SqlT.Of("varbinary", ti.Max == 0xFFFF ? -1 : Math.Max(1, ti.Max)); break;
                case 0x63: case 0x23: case 0x22:
                    ti.Max = I32(); if (ti.T != 0x22) ti.Enc = CodePage(Bytes(5));
                    ti.Type = SqlT.Of(ti.T == 0x22 ? "image" : ti.T == 0x63 ? "ntext" : "text", -1);
                    break;
                case 0xF1: if (B() != 0) { BVarchar(); BVarchar(); Ucs2(U16()); } ti.Max = 0xFFFF; ti.Type = SqlT.Of("nvarchar", -1); break;
                default: throw new TsqlError(8009, 16, $"The incoming request has an unsupported data type 0x{ti.T:X2}.");
            }
            return ti;
        }

        /// <summary>按 TYPE_INFO 读一个值 (存储形式); textPtr: 批量导入行里的 text/ntext/image 带文本指针</summary>
        public object Value(TInfo ti, bool textPtr = false)
        {
            switch (ti.T)
            {
                case 0x30: return (long)B();
                case 0x34: return (long)(short)U16();
                case 0x38: return (long)I32();
                case 0x7F: return I64();
                case 0x32: return (long)B();
                case 0x3E: return BitConverter.ToDouble(Bytes(8));
                case 0x3B: return (double)BitConverter.ToSingle(Bytes(4));
                case 0x1F: return null;
                case 0x3C: case 0x7A: return Money(ti.Max);
                case 0x3D: case 0x3A: return DateTimeV(ti.Max);
                case 0x26: { int n = B(); return n switch { 0 => null, 1 => (long)B(), 2 => (long)(short)U16(), 4 => (long)I32(), _ => I64() }; }
                case 0x68: { int n = B(); return n == 0 ? null : (long)B(); }
                case 0x6D: { int n = B(); return n == 0 ? null : n == 4 ? (double)BitConverter.ToSingle(Bytes(4)) : BitConverter.ToDouble(Bytes(8)); }
                case 0x6E: { int n = B(); return n == 0 ? null : Money(n); }
                case 0x6F: { int n = B(); return n == 0 ? null : DateTimeV(n); }
                case 0x6A: case 0x6C:
                    {
                        int n = B(); if (n == 0) return null;
                        int sign = B(); var raw = Bytes(n - 1); var full = new byte[16]; Array.Copy(raw, full, Math.Min(16, raw.Length));
                        return Val.Norm(new decimal(BitConverter.ToInt32(full, 0), BitConverter.ToInt32(full, 4), BitConverter.ToInt32(full, 8), sign == 0, ti.Scale));
                    }
                case 0x24: { int n = B(); return n == 0 ? null : new Guid(Bytes(16)).ToString().ToUpperInvariant(); }
                case 0x28: { int n = B(); if (n == 0) return null; int dn = B() | (B() << 8) | (B() << 16); return DateTime.MinValue.AddDays(dn).ToString("yyyy-MM-dd"); }
                case 0x29: case 0x2A: case 0x2B:
                    {
                        int n = B(); if (n == 0) return null;
                        int tl = ti.Scale <= 2 ? 3 : ti.Scale <= 4 ? 4 : 5;
                        long tk = 0; for (int i = 0; i < tl; i++) tk |= (long)B() << (8 * i);
                        for (int i = ti.Scale; i < 7; i++) tk *= 10;
                        if (ti.T == 0x29) return new TimeSpan(tk).ToString(@"hh\:mm\:ss\.fffffff");
                        int dn = B() | (B() << 8) | (B() << 16);
                        if (ti.T == 0x2B) U16();
                        return Val.Norm(DateTime.MinValue.AddDays(dn).AddTicks(tk));
                    }
                case 0xE7: case 0xEF: case 0xA7: case 0xAF:
                    {
                        byte[] b;
                        if (ti.Max == 0xFFFF) b = Plp();
                        else { int n = U16(); b = n == 0xFFFF ? null : Bytes(n); }
                        if (b == null) return null;
                        return ti.T == 0xE7 || ti.T == 0xEF ? Encoding.Unicode.GetString(b) : ti.Enc.GetString(b);
                    }
                case 0xA5: case 0xAD:
                    {
                        if (ti.Max == 0xFFFF) return Plp();
                        int n = U16(); return n == 0xFFFF ? null : Bytes(n);
                    }
                case 0x63: case 0x23: case 0x22:
                    {
                        if (textPtr) { int pl = B(); if (pl == 0) return null; Bytes(pl); Bytes(8); }
                        int n = I32();
                        if (n == -1) return null;
                        var b = Bytes(n);
                        return ti.T == 0x22 ? b : ti.T == 0x63 ? Encoding.Unicode.GetString(b) : ti.Enc.GetString(b);
                    }
                case 0xF1: { var b = Plp(); return b == null ? null : Encoding.Unicode.GetString(b); }
            }
            throw new TsqlError(8009, 16, $"The incoming request has an unsupported data type 0x{ti.T:X2}.");
        }

        object Money(int n)
        {
            long m = n == 8 ? ((long)I32() << 32) | (uint)I32() : I32();
            return Val.Norm(m / 10000m);
        }

        object DateTimeV(int n)
        {
            DateTime d;
            if (n == 8) { int days = I32(); uint tk = (uint)I32(); d = new DateTime(1900, 1, 1).AddDays(days).AddTicks((long)Math.Round(tk * (TimeSpan.TicksPerSecond / 300.0))); }
            else { int days = U16(); int mins = U16(); d = new DateTime(1900, 1, 1).AddDays(days).AddMinutes(mins); }
            return Val.Norm(d);
        }

        /// <summary>RPC 参数: TYPE_INFO 与值</summary>
        public (SqlT, object) TypedValue()
        {
            var ti = TypeInfo();
            return (ti.Type, Value(ti));
        }

        /// <summary>批量导入 (SqlBulkCopy) 的数据: COLMETADATA, ROW..., DONE</summary>
        public (List<string> names, List<object[]> rows) BulkRows()
        {
            var names = new List<string>(); var infos = new List<TInfo>(); var rows = new List<object[]>();
            while (!End)
            {
                byte tok = B();
                if (tok == 0x81)
                {
                    int n = U16();
                    for (int i = 0; i < n; i++)
                    {
                        I32(); U16();
                        var ti = TypeInfo();
                        if (ti.T is 0x63 or 0x23 or 0x22) { int parts = B(); for (int k = 0; k < parts; k++) Ucs2(U16()); }
                        infos.Add(ti); names.Add(BVarchar());
                    }
                }
                else if (tok == 0xD1) rows.Add(infos.Select(ti => Value(ti, true)).ToArray());
                else break;
            }
            return (names, rows);
        }
    }

    /// <summary>一个客户端连接: 收发报文, 分派请求到会话</summary>
    public class TdsConn
    {
        readonly TcpClient client;
        readonly NetworkStream ns;
        readonly Session session;
        int packetSize = 4096;
        byte packetId;
        static int spidSeq = 50;
        readonly int spid = Interlocked.Increment(ref spidSeq);

        public TdsConn(TcpClient c, string dataFile)
        {
            client = c; ns = c.GetStream();
            session = new Session(dataFile);
        }

        bool ReadMessage(out byte type, out byte status, out byte[] data)
        {
            type = 0; status = 0; data = null;
            var ms = new MemoryStream();
            var hdr = new byte[8];
            bool first = true;
            while (true)
            {
                if (!ReadFull(hdr, 8)) return false;
                if (first) { type = hdr[0]; status = hdr[1]; first = false; }
                int len = (hdr[2] << 8) | hdr[3];
                var body = new byte[len - 8];
                if (!ReadFull(body, body.Length)) return false;
                ms.Write(body);
                if ((hdr[1] & 0x01) != 0) break;
            }
            data = ms.ToArray();
            return true;
        }

        bool ReadFull(byte[] b, int n)
        {
            int got = 0;
            while (got < n) { int r = ns.Read(b, got, n - got); if (r <= 0) return false; got += r; }
            return true;
        }

        void Send(byte type, byte[] data)
        {
            int max = packetSize - 8, off = 0;
            do
            {
                int n = Math.Min(max, data.Length - off);
                var pkt = new byte[n + 8];
                pkt[0] = type; pkt[1] = (byte)(off + n >= data.Length ? 1 : 0);
                pkt[2] = (byte)((n + 8) >> 8); pkt[3] = (byte)(n + 8); pkt[4] = (byte)(spid >> 8); pkt[5] = (byte)spid; pkt[6] = packetId++; pkt[7] = 0;
                Array.Copy(data, off, pkt, 8, n);
                ns.Write(pkt, 0, pkt.Length);
                off += n;
            } while (off < data.Length);
        }

        public void Run()
        {
            try
            {
                while (ReadMessage(out var type, out var status, out var data))
                {
                    var w = new TdsWriter();
                    if ((status & 0x08) != 0 && type != 0x10 && type != 0x12) { session.Reset(w); w.EnvChange(18, Array.Empty<byte>(), Array.Empty<byte>()); }
                    switch (type)
                    {
                        case 0x12: Send(4, PreloginReply()); continue;
                        case 0x10: Login(data, w); break;
                        case 0x01:
                            {
                                var r = new TdsReader(data); r.SkipAllHeaders();
                                var sql = Encoding.Unicode.GetString(data, r.P, data.Length - r.P);
                                if (Program.Verbose) Console.Error.WriteLine("[batch] " + sql);
                                session.RunBatch(sql, w);
                                w.DoneTok(0xFD, (ushort)(w.HadError ? 0x02 : 0), 0);
                                break;
                            }
                        case 0x03: Rpc(data, w); break;
                        case 0x0E: session.TranRequest(new TdsReader(data), w); w.DoneTok(0xFD, (ushort)(w.HadError ? 0x02 : 0), 0); break;
                        // The reply to an attention signal is only an immediate DONE with the
                        // attention flag. Run handles one message at a time and has already
                        // finished the previous request, so nothing is ever cancelled. SQL Server
                        // instead stops the request that is still running.
                        case 0x06: w.DoneTok(0xFD, 0x20, 0); break;
                        case 0x07: session.BulkLoad(new TdsReader(data), w); break;
                        default: continue;
                    }
                    Send(4, w.Buf.ToArray());
                }
            }
            catch (IOException) { }
            catch (Exception e) { Console.Error.WriteLine("connection error: " + e); }
            finally { session.Dispose(); client.Close(); }
        }

        /// <summary>
        /// The reply always reports encryption as not supported, and no TLS handshake is ever
        /// started. A client that insists on encryption therefore cannot connect. SQL Server
        /// instead can negotiate TLS during PRELOGIN.
        /// </summary>
        byte[] PreloginReply()
        {
            // VERSION(6) ENCRYPTION(1)=NOT_SUP INSTOPT(1) THREADID(0) MARS(1)
            var opts = new (byte tok, byte[] val)[] { (0, new byte[] { 11, 0, 0x0B, 0xB8, 0, 0 }), (1, new byte[] { 2 }), (2, new byte[] { 0 }), (3, Array.Empty<byte>()), (4, new byte[] { 0 }) };
            var ms = new MemoryStream();
            int off = opts.Length * 5 + 1;
            foreach (var o in opts) { ms.WriteByte(o.tok); ms.WriteByte((byte)(off >> 8)); ms.WriteByte((byte)off); ms.WriteByte(0); ms.WriteByte((byte)o.val.Length); off += o.val.Length; }
            ms.WriteByte(0xFF);
            foreach (var o in opts) ms.Write(o.val);
            return ms.ToArray();
        }

        /// <summary>
        /// Only the requested database and the packet size are read from LOGIN7. The user name and
        /// password are never checked. The database name is not validated either, and any login
        /// always succeeds. SQL Server instead rejects failed authentication and logins to a
        /// database that does not exist.
        /// </summary>
        void Login(byte[] d, TdsWriter w)
        {
            var r = new TdsReader(d);
            int ps = BitConverter.ToInt32(d, 8);
            string Field(int at) { int off = BitConverter.ToUInt16(d, at), len = BitConverter.ToUInt16(d, at + 2); return Encoding.Unicode.GetString(d, off, len * 2); }
            var db = Field(68);
            session.Database = string.IsNullOrEmpty(db) ? "master" : db;
            if (ps >= 512 && ps <= 32767) packetSize = ps;
            w.EnvChangeStr(1, session.Database, "master");
            w.CollationEnv();
            w.EnvChangeStr(2, "us_english", "");
            w.EnvChangeStr(4, packetSize.ToString(CultureInfo.InvariantCulture), "4096");
            w.LoginAck();
            w.DoneTok(0xFD, 0, 0);
        }

        void Rpc(byte[] d, TdsWriter w)
        {
            var r = new TdsReader(d); r.SkipAllHeaders();
            while (!r.End)
            {
                string name;
                int nl = r.U16();
                if (nl == 0xFFFF) { int id = r.U16(); name = id switch { 10 => "sp_executesql", 11 => "sp_prepare", 13 => "sp_prepexec", 12 => "sp_execute", 15 => "sp_unprepare", _ => "sp_id" + id }; }
                else name = r.Ucs2(nl);
                r.U16();
                var pars = new List<RpcParam>();
                while (!r.End && r.D[r.P] != 0x80 && r.D[r.P] != 0xFF)
                {
                    var p = new RpcParam { Name = r.BVarchar() };
                    byte st = r.B();
                    p.Output = (st & 1) != 0;
                    try { (p.Type, p.Value) = r.TypedValue(); }
                    catch (TsqlError e) { w.Error(e); w.DoneTok(0xFE, 0x02, 0); return; }
                    pars.Add(p);
                }
                if (Program.Verbose) Console.Error.WriteLine("[rpc] " + name + " " + string.Join(", ", pars.Select(p => p.Name + "=" + Val.Str(p.Value))));
                session.RunRpc(name, pars, w);
                if (!r.End) r.B();
            }
        }
    }

    public class RpcParam
    {
        public string Name; public SqlT Type; public object Value; public bool Output;
    }
}
