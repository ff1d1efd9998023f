// Stand-in de SQL Server (solo desarrollo y pruebas): el protocolo TDS 7.4 sin cifrado, en lo que usa
// Microsoft.Data.SqlClient con Encrypt=False: PRELOGIN, LOGIN7, lotes SQL, RPC sp_executesql y transacciones.
using System.Net.Sockets;
using System.Numerics;
using System.Text;
using Npgsql;
using NpgsqlTypes;

namespace SqlServerStandIn;

public class Escritor
{
    public readonly MemoryStream Ms = new();
    public void U8(int v) => Ms.WriteByte((byte)v);
    public void U16(int v) => Ms.Write(BitConverter.GetBytes((ushort)v));
    public void U32(uint v) => Ms.Write(BitConverter.GetBytes(v));
    public void I32(int v) => Ms.Write(BitConverter.GetBytes(v));
    public void U64(ulong v) => Ms.Write(BitConverter.GetBytes(v));
    public void Bytes(byte[] b) => Ms.Write(b);
    public void BVarchar(string s) { U8(s.Length); Bytes(Encoding.Unicode.GetBytes(s)); }
    public void UsVarchar(string s) { U16(s.Length); Bytes(Encoding.Unicode.GetBytes(s)); }
    public byte[] ToArray() => Ms.ToArray();

    /// <summary>Un token con su largo de 2 bytes delante.</summary>
    public void Token(int token, Action<Escritor> cuerpo)
    {
        var e = new Escritor();
        cuerpo(e);
        U8(token);
        U16((int)e.Ms.Length);
        Bytes(e.ToArray());
    }

    public void Done(int token, int estado, int comando, long filas)
    {
        U8(token); U16(estado); U16(comando); U64((ulong)Math.Max(filas, 0));
    }

    public void Plp(byte[]? b)
    {
        if (b == null) { U64(ulong.MaxValue); return; }
        U64((ulong)b.Length);
        if (b.Length > 0) { U32((uint)b.Length); Bytes(b); }
        U32(0);
    }
}

public class Tds
{
    const int DoneMas = 0x01, DoneError = 0x02, DoneCuenta = 0x10;
    static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
    static long _transacciones;

    readonly TcpClient _cliente;
    readonly NetworkStream _red;
    readonly Sesion _sesion = new();
    int _paquete = 4096;
    long _transaccion;

    public Tds(TcpClient cliente) { _cliente = cliente; _red = cliente.GetStream(); }

    public void Atender()
    {
        try
        {
            while (LeerMensaje() is var (tipo, estado, datos) && datos != null)
            {
                if ((estado & 0x08) != 0) { _sesion.Terminar(false); _transaccion = 0; }
                var o = new Escritor();
                switch (tipo)
                {
                    case 0x12: Prelogin(o); break;
                    case 0x10: Login(datos, o); break;
                    case 0x01: Lote(datos, o); break;
                    case 0x03: Rpc(datos, o); break;
                    case 0x0E: Transaccion(datos, o); break;
                    case 0x06: o.Done(0xFD, 0x20, 0, 0); break;
                    default: continue;
                }
                Enviar(o.ToArray());
            }
        }
        catch (IOException) { }
        catch (Exception e) { Console.Error.WriteLine(e); }
        finally { _sesion.Dispose(); _cliente.Dispose(); }
    }

    (byte, byte, byte[]?) LeerMensaje()
    {
        var ms = new MemoryStream();
        byte tipo = 0, estado = 0;
        var cab = new byte[8];
        for (bool primero = true; ; primero = false)
        {
            if (!Completo(cab)) return (0, 0, null);
            tipo = cab[0];
            if (primero) estado = cab[1];
            var cuerpo = new byte[(cab[2] << 8 | cab[3]) - 8];
            if (!Completo(cuerpo)) return (0, 0, null);
            ms.Write(cuerpo);
            if ((cab[1] & 1) != 0) return (tipo, estado, ms.ToArray());
        }
    }

    bool Completo(byte[] b)
    {
        for (int n = 0; n < b.Length;)
        {
            int r = _red.Read(b, n, b.Length - n);
            if (r <= 0) return false;
            n += r;
        }
        return true;
    }

    void Enviar(byte[] datos)
    {
        int max = _paquete - 8, id = 1;
        for (int pos = 0; pos < datos.Length || pos == 0; pos += max, id++)
        {
            int n = Math.Min(max, datos.Length - pos);
            bool ultimo = pos + n >= datos.Length;
            var cab = new byte[] { 0x04, (byte)(ultimo ? 1 : 0), (byte)((n + 8) >> 8), (byte)(n + 8), 0, 0, (byte)id, 0 };
            _red.Write(cab);
            _red.Write(datos, pos, n);
            if (ultimo) break;
        }
    }

    static void Prelogin(Escritor o)
    {
        // VERSION, ENCRYPTION (no soportado), INSTOPT, THREADID, MARS.
        var datos = new[] { new byte[] { 16, 0, 0x07, 0xD0, 0, 0 }, new byte[] { 2 }, new byte[] { 0 }, new byte[4], new byte[] { 0 } };
        int pos = datos.Length * 5 + 1;
        for (int i = 0; i < datos.Length; i++)
        {
            o.U8(i); o.U8(pos >> 8); o.U8(pos); o.U8(0); o.U8(datos[i].Length);
            pos += datos[i].Length;
        }
        o.U8(0xFF);
        foreach (var d in datos) o.Bytes(d);
    }

    void Login(byte[] d, Escritor o)
    {
        // Only the requested packet size and the database name are read from LOGIN7. User name and
        // password are never checked, so every login succeeds where SQL Server could fail with
        // error 18456.
        var pedido = (int)BitConverter.ToUInt32(d, 8);
        var base_ = Encoding.Unicode.GetString(d, BitConverter.ToUInt16(d, 68), BitConverter.ToUInt16(d, 70) * 2);
        // Whatever database is named, queries go to the one PostgreSQL database set at startup.
        // SQL Server would switch to the named database, and would use the login's default
        // database when none is given.
        if (base_ == "") base_ = "telsalix";
        o.Token(0xE3, e => { e.U8(1); e.BVarchar(base_); e.BVarchar("master"); });
        o.Token(0xE3, e => { e.U8(7); e.U8(5); e.Bytes(Collation); e.U8(0); });
        // Sizes from 512 up are taken without the 32767 upper limit SQL Server applies.
        if (pedido >= 512) _paquete = pedido;
        o.Token(0xE3, e => { e.U8(4); e.BVarchar(_paquete.ToString()); e.BVarchar("4096"); });
        o.Token(0xAD, e =>
        {
            e.U8(1); e.Bytes(new byte[] { 0x74, 0, 0, 4 });
            e.BVarchar("Microsoft SQL Server"); e.Bytes(new byte[] { 16, 0, 0x07, 0xD0 });
        });
        o.Done(0xFD, 0, 0, 0);
    }

    static int SaltarEncabezados(byte[] d) => (int)BitConverter.ToUInt32(d, 0);

    void Lote(byte[] d, Escritor o)
    {
        int p = SaltarEncabezados(d);
        var salida = _sesion.Ejecutar(Encoding.Unicode.GetString(d, p, d.Length - p), new());
        Resultados(salida, o, 0xFD);
        o.Done(0xFD, salida.Error != null ? DoneError : 0, 0, 0);
    }

    void Rpc(byte[] d, Escritor o)
    {
        int p = SaltarEncabezados(d);
        int largo = BitConverter.ToUInt16(d, p); p += 2;
        if (largo == 0xFFFF) p += 2;   // ProcID: 10 = sp_executesql
        else p += largo * 2;
        p += 2;                        // opciones
        string lote = "";
        var pars = new Dictionary<string, NpgsqlParameter>(StringComparer.OrdinalIgnoreCase);
        // Whatever procedure the RPC names, its parameters are read as those of sp_executesql: the
        // first is the statement, the second (the declarations) is dropped, and the rest are
        // values. The loop also stops at the first batch separator, so only one RPC per request
        // runs.
        for (int i = 0; p < d.Length && d[p] != 0x80 && d[p] != 0xFF; i++)
        {
            var nombre = Encoding.Unicode.GetString(d, p + 1, d[p] * 2);
            p += 1 + d[p] * 2 + 1;
            var par = Parametro(d, ref p);
            if (i == 0) lote = (string)par.Value!;
            else if (i > 1) pars[nombre] = par;
        }
        var salida = _sesion.Ejecutar(lote, pars);
        Resultados(salida, o, 0xFF);
        o.U8(0x79); o.I32(0);
        o.Done(0xFE, salida.Error != null ? DoneError : 0, 0, 0);
    }

    void Transaccion(byte[] d, Escritor o)
    {
        int p = SaltarEncabezados(d);
        int pedido = BitConverter.ToUInt16(d, p);
        // Only begin, commit and rollback are acted on. The isolation level in a begin request and
        // any other request type are ignored, though DONE is still sent.
        if (pedido == 5)
        {
            _sesion.Empezar();
            _transaccion = Interlocked.Increment(ref _transacciones);
            o.Token(0xE3, e => { e.U8(8); e.U8(8); e.Bytes(BitConverter.GetBytes(_transaccion)); e.U8(0); });
        }
        else if (pedido is 7 or 8)
        {
            _sesion.Terminar(pedido == 7);
            o.Token(0xE3, e => { e.U8(pedido == 7 ? 9 : 10); e.U8(0); e.U8(8); e.Bytes(BitConverter.GetBytes(_transaccion)); });
            _transaccion = 0;
        }
        o.Done(0xFD, 0, 0, 0);
    }

    // ---------------- Resultados ----------------

    static void Resultados(Salida s, Escritor o, int done)
    {
        foreach (var paso in s.Pasos)
        {
            if (paso.Columnas != null)
            {
                var tipos = Enumerable.Range(0, paso.Columnas.Count).Select(i => TipoColumna(paso, i)).ToList();
                o.U8(0x81); o.U16(paso.Columnas.Count);
                for (int i = 0; i < tipos.Count; i++)
                {
                    // Every column is reported as nullable, whatever the real column allows.
                    o.U32(0); o.U16(0x0001);
                    var (t, escala) = tipos[i];
                    switch (t)
                    {
                        case 'i': o.U8(0x26); o.U8(4); break;
                        case 'l': o.U8(0x26); o.U8(8); break;
                        case 's': o.U8(0x26); o.U8(2); break;
                        case 'b': o.U8(0x68); o.U8(1); break;
                        case 'd': o.U8(0x6D); o.U8(8); break;
                        case 'f': o.U8(0x6D); o.U8(4); break;
                        // Precision is always 38, and the scale is the largest among the values
                        // sent, so it can change between result sets. SQL Server reports the
                        // column's declared precision and scale instead.
                        case 'm': o.U8(0x6A); o.U8(17); o.U8(38); o.U8(escala); break;
                        // Every timestamp goes out as the old datetime type, rounded to a 300th of
                        // a second, even where SQL Server would send datetime2.
                        case 't': o.U8(0x6F); o.U8(8); break;
                        case 'y': o.U8(0xA5); o.U16(0xFFFF); break;
                        default: o.U8(0xE7); o.U16(0xFFFF); o.Bytes(Collation); break;
                    }
                    o.BVarchar(paso.Columnas[i]);
                }
                foreach (var fila in paso.Filas)
                {
                    o.U8(0xD1);
                    for (int i = 0; i < fila.Length; i++) Valor(o, tipos[i], fila[i]);
                }
                o.Done(done, DoneMas | DoneCuenta, paso.Comando, paso.Filas.Count);
            }
            else o.Done(done, DoneMas | (paso.Afectadas >= 0 ? DoneCuenta : 0), paso.Comando, paso.Afectadas);
        }
        if (s.Error != null)
        {
            o.Token(0xAA, e =>
            {
                e.I32(s.Numero); e.U8(1); e.U8(16);
                e.UsVarchar(s.Error); e.BVarchar("standin"); e.BVarchar(""); e.I32(1);
            });
        }
    }

    static (char, int) TipoColumna(Paso paso, int i)
    {
        var t = paso.Tipos[i];
        var valores = paso.Filas.Select(f => f[i]).Where(v => v != null);
        if (t == typeof(int)) return ('i', 0);
        // Los conteos y sumas de PostgreSQL son bigint; SQL Server los da como int.
        if (t == typeof(long)) return valores.All(v => (long)v! is >= int.MinValue and <= int.MaxValue) ? ('i', 0) : ('l', 0);
        if (t == typeof(short)) return ('s', 0);
        if (t == typeof(bool)) return ('b', 0);
        if (t == typeof(double)) return ('d', 0);
        if (t == typeof(float)) return ('f', 0);
        if (t == typeof(decimal)) return ('m', Math.Min(28, valores.Select(v => (decimal.GetBits((decimal)v!)[3] >> 16) & 0xFF).DefaultIfEmpty(0).Max()));
        if (t == typeof(DateTime)) return ('t', 0);
        if (t == typeof(byte[])) return ('y', 0);
        return ('n', 0);
    }

    static void Valor(Escritor o, (char t, int escala) tipo, object? v)
    {
        if (v == null)
        {
            if (tipo.t is 'y' or 'n') o.Plp(null); else o.U8(0);
            return;
        }
        switch (tipo.t)
        {
            case 'i': o.U8(4); o.I32(Convert.ToInt32(v)); break;
            case 'l': o.U8(8); o.U64((ulong)(long)v); break;
            case 's': o.U8(2); o.U16((short)v); break;
            case 'b': o.U8(1); o.U8((bool)v ? 1 : 0); break;
            case 'd': o.U8(8); o.Bytes(BitConverter.GetBytes((double)v)); break;
            case 'f': o.U8(4); o.Bytes(BitConverter.GetBytes((float)v)); break;
            case 'm':
                var dec = (decimal)v;
                var bits = decimal.GetBits(dec);
                var mant = new BigInteger((uint)bits[0]) | new BigInteger((uint)bits[1]) << 32 | new BigInteger((uint)bits[2]) << 64;
                mant *= BigInteger.Pow(10, tipo.escala - ((bits[3] >> 16) & 0xFF));
                var mag = new byte[16];
                mant.ToByteArray(isUnsigned: true).CopyTo(mag, 0);
                o.U8(17); o.U8(dec < 0 ? 0 : 1); o.Bytes(mag);
                break;
            case 't':
                var f = (DateTime)v;
                var ticks = (uint)Math.Round(f.TimeOfDay.Ticks / 10000m * 0.3m);
                var dias = (f.Date - new DateTime(1900, 1, 1)).Days;
                if (ticks >= 300u * 86400) { ticks = 0; dias++; }
                o.U8(8); o.I32(dias); o.U32(ticks);
                break;
            case 'y': o.Plp((byte[])v); break;
            default: o.Plp(Encoding.Unicode.GetBytes(Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture)!)); break;
        }
    }

    // ---------------- Parámetros del RPC ----------------

    static NpgsqlParameter Parametro(byte[] d, ref int p)
    {
        int tipo = d[p++];
        object? valor;
        NpgsqlDbType pg;
        switch (tipo)
        {
            case 0x26: case 0x68: case 0x6D: case 0x6F: case 0x24:
            {
                p++;
                int n = d[p++];
                var b = d.AsSpan(p, n);
                p += n;
                (valor, pg) = (tipo, n) switch
                {
                    (_, 0) => ((object?)null, NpgsqlDbType.Text),
                    (0x26, 1) => (b[0], NpgsqlDbType.Integer),
                    (0x26, 2) => (BitConverter.ToInt16(b), NpgsqlDbType.Smallint),
                    (0x26, 4) => (BitConverter.ToInt32(b), NpgsqlDbType.Integer),
                    (0x26, _) => (BitConverter.ToInt64(b), NpgsqlDbType.Bigint),
                    (0x68, _) => (b[0] != 0, NpgsqlDbType.Boolean),
                    (0x6D, 4) => (BitConverter.ToSingle(b), NpgsqlDbType.Real),
                    (0x6D, _) => (BitConverter.ToDouble(b), NpgsqlDbType.Double),
                    (0x6F, 4) => (new DateTime(1900, 1, 1).AddDays(BitConverter.ToUInt16(b)).AddMinutes(BitConverter.ToUInt16(b[2..])), NpgsqlDbType.Timestamp),
                    (0x6F, _) => (new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(b)).AddTicks((long)Math.Round(BitConverter.ToUInt32(b[4..]) / 0.3m * 10000m)), NpgsqlDbType.Timestamp),
                    _ => (new Guid(b).ToString(), NpgsqlDbType.Text),
                };
                break;
            }
            case 0x6A: case 0x6C:
            {
                p++;
                p++;
                int escala = d[p++], n = d[p++];
                valor = null;
                if (n > 0)
                {
                    var mag = new BigInteger(d.AsSpan(p + 1, n - 1), isUnsigned: true);
                    var dec = (decimal)mag / (decimal)BigInteger.Pow(10, escala);
                    valor = d[p] == 0 ? -dec : dec;
                }
                p += n;
                pg = NpgsqlDbType.Numeric;
                break;
            }
            case 0x28: case 0x2A:
            {
                int escala = tipo == 0x2A ? d[p++] : 0;
                int n = d[p++];
                valor = null;
                if (n > 0)
                {
                    long hora = 0;
                    for (int i = n - 4; i >= 0; i--) hora = hora << 8 | d[p + i];
                    int dias = d[p + n - 3] | d[p + n - 2] << 8 | d[p + n - 1] << 16;
                    valor = new DateTime(1, 1, 1).AddDays(dias).AddTicks(hora * (long)Math.Pow(10, 7 - escala));
                }
                p += n;
                pg = NpgsqlDbType.Timestamp;
                break;
            }
            case 0xE7: case 0xEF: case 0xA7: case 0xAF: case 0xA5: case 0xAD:
            {
                int max = BitConverter.ToUInt16(d, p);
                p += 2;
                bool texto = tipo is not (0xA5 or 0xAD);
                if (texto) p += 5;
                byte[]? b;
                if (max == 0xFFFF)
                {
                    var total = BitConverter.ToUInt64(d, p);
                    p += 8;
                    b = null;
                    if (total != ulong.MaxValue)
                    {
                        var ms = new MemoryStream();
                        for (int n; (n = (int)BitConverter.ToUInt32(d, p)) != 0; p += n) { p += 4; ms.Write(d, p, n); }
                        p += 4;
                        b = ms.ToArray();
                    }
                }
                else
                {
                    int n = BitConverter.ToUInt16(d, p);
                    p += 2;
                    b = n == 0xFFFF ? null : d[p..(p + n)];
                    if (b != null) p += n;
                }
                valor = b == null ? null
                    : !texto ? b
                    : tipo is 0xE7 or 0xEF ? Encoding.Unicode.GetString(b) : Encoding.Latin1.GetString(b);
                pg = texto ? NpgsqlDbType.Text : NpgsqlDbType.Bytea;
                break;
            }
            case 0x63: case 0x23: case 0x22:
            {
                p += tipo == 0x22 ? 4 : 9;
                var n = BitConverter.ToUInt32(d, p);
                p += 4;
                valor = null;
                if (n != uint.MaxValue)
                {
                    var b = d[p..(p + (int)n)];
                    p += (int)n;
                    valor = tipo == 0x22 ? b : tipo == 0x63 ? Encoding.Unicode.GetString(b) : Encoding.Latin1.GetString(b);
                }
                pg = tipo == 0x22 ? NpgsqlDbType.Bytea : NpgsqlDbType.Text;
                break;
            }
            default:
                // Types such as time, datetimeoffset, xml or table-valued parameters throw here.
                // The exception leaves Atender, which logs it and closes the connection, while SQL
                // Server accepts these types.
                throw new NotSupportedException($"Tipo TDS 0x{tipo:X2} no soportado.");
        }
        return new NpgsqlParameter { Value = valor ?? DBNull.Value, NpgsqlDbType = pg };
    }
}
