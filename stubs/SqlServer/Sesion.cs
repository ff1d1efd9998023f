// Stand-in de SQL Server (solo desarrollo y pruebas): corre en PostgreSQL las sentencias de un lote T-SQL.
using Npgsql;

namespace SqlServerStandIn;

public class Paso
{
    public List<string>? Columnas;
    public List<Type> Tipos = new();
    public List<object?[]> Filas = new();
    public long Afectadas = -1;
    public ushort Comando;
}

public class Salida
{
    public List<Paso> Pasos = new();
    public string? Error;
    public int Numero;
}

public sealed class Sesion : IDisposable
{
    public static string Conexion = "";

    /// <summary>Lo que PostgreSQL necesita para entender el T-SQL traducido.</summary>
    public const string Funciones = """
        CREATE FUNCTION getdate() RETURNS timestamp LANGUAGE sql STABLE AS 'SELECT LOCALTIMESTAMP(3)';
        CREATE FUNCTION len(text) RETURNS int LANGUAGE sql IMMUTABLE AS 'SELECT length(rtrim($1))';
        CREATE FUNCTION col_length(text, text) RETURNS int LANGUAGE sql STABLE AS
            'SELECT a.attlen::int FROM pg_attribute a WHERE a.attrelid = to_regclass(lower($1)) AND a.attname = lower($2) AND NOT a.attisdropped';
        CREATE FUNCTION scope_identity() RETURNS bigint LANGUAGE sql VOLATILE AS 'SELECT lastval()';
        CREATE FUNCTION dateadd(text, numeric, timestamp) RETURNS timestamp LANGUAGE sql IMMUTABLE AS $$
            SELECT $3 + $2 * CASE $1 WHEN 'year' THEN interval '1 year' WHEN 'month' THEN interval '1 month'
                WHEN 'day' THEN interval '1 day' WHEN 'hour' THEN interval '1 hour' WHEN 'minute' THEN interval '1 minute'
                ELSE interval '1 second' END $$;
        CREATE FUNCTION datediff(text, timestamp, timestamp) RETURNS int LANGUAGE sql IMMUTABLE AS $$
            SELECT CASE $1 WHEN 'day' THEN $3::date - $2::date
                WHEN 'month' THEN (extract(year FROM $3) * 12 + extract(month FROM $3) - extract(year FROM $2) * 12 - extract(month FROM $2))::int
                ELSE floor(extract(epoch FROM $3 - $2))::int END $$;
        CREATE FUNCTION string_split(text, text) RETURNS TABLE(value text) LANGUAGE sql IMMUTABLE AS 'SELECT string_to_table($1, $2)';
        CREATE FUNCTION tsql_isnull(anycompatible, anycompatible) RETURNS anycompatible LANGUAGE sql IMMUTABLE AS 'SELECT COALESCE($1, $2)';
        CREATE FUNCTION tsql_isnull(boolean, integer) RETURNS boolean LANGUAGE sql IMMUTABLE AS 'SELECT COALESCE($1, $2 <> 0)';
        CREATE FUNCTION tsql_bool_eq(boolean, integer) RETURNS boolean LANGUAGE sql IMMUTABLE AS 'SELECT $1 = ($2 <> 0)';
        CREATE FUNCTION tsql_bool_ne(boolean, integer) RETURNS boolean LANGUAGE sql IMMUTABLE AS 'SELECT $1 <> ($2 <> 0)';
        CREATE OPERATOR = (LEFTARG = boolean, RIGHTARG = integer, FUNCTION = tsql_bool_eq);
        CREATE OPERATOR <> (LEFTARG = boolean, RIGHTARG = integer, FUNCTION = tsql_bool_ne);
        UPDATE pg_cast SET castcontext = 'a' WHERE castsource = 'integer'::regtype AND casttarget = 'boolean'::regtype;
        """;

    NpgsqlConnection? _cn;
    NpgsqlTransaction? _tx;

    NpgsqlConnection Cn
    {
        get
        {
            if (_cn == null) { _cn = new NpgsqlConnection(Conexion); _cn.Open(); }
            return _cn;
        }
    }

    public void Empezar() => _tx ??= Cn.BeginTransaction();

    public void Terminar(bool confirmar)
    {
        if (_tx == null) return;
        if (confirmar) _tx.Commit(); else _tx.Rollback();
        _tx = null;
    }

    public Salida Ejecutar(string lote, Dictionary<string, NpgsqlParameter> pars)
    {
        var salida = new Salida();
        // Only three PostgreSQL states map to SQL Server error numbers. Any other failure reports
        // 50000, the number SQL Server keeps for user-raised errors, instead of the real error's
        // own number.
        try { Correr(Traductor.Partir(lote), pars, salida); }
        catch (PostgresException e)
        {
            (salida.Numero, salida.Error) = e.SqlState switch
            {
                "42P01" => (208, "Invalid object name. " + e.MessageText),
                "42703" => (207, "Invalid column name. " + e.MessageText),
                "23505" => (2627, "Violation of UNIQUE KEY constraint. " + e.MessageText),
                _ => (50000, e.MessageText),
            };
        }
        catch (Exception e) { (salida.Numero, salida.Error) = (50000, e.Message); }
        return salida;
    }

    void Correr(List<Sentencia> sentencias, Dictionary<string, NpgsqlParameter> pars, Salida salida)
    {
        foreach (var s in sentencias)
        {
            switch (s)
            {
                case Exec e:
                    Correr(Traductor.Partir(e.Lote), pars, salida);
                    break;
                case Si si:
                    var cond = Traductor.Tokenizar("SELECT CASE WHEN (");
                    cond.AddRange(si.Condicion);
                    cond.AddRange(Traductor.Tokenizar(") THEN 1 ELSE 0 END"));
                    var v = Uno(cond, pars).Filas[0][0];
                    Correr(Convert.ToInt32(v) == 1 ? si.Entonces : si.SiNo, pars, salida);
                    break;
                case Simple x:
                    var primera = x.Toks.FirstOrDefault(t => t.Tipo != TipoTok.Espacio);
                    // Statements starting with SET are dropped, so options such as SET NOCOUNT ON
                    // have no effect and row counts are still sent. GO, which SQL Server itself
                    // rejects as a statement, is skipped too.
                    if (primera == null || primera.Es("SET") || primera.Es("GO")) break;
                    salida.Pasos.Add(Uno(x.Toks, pars));
                    break;
            }
        }
    }

    Paso Uno(List<Tok> toks, Dictionary<string, NpgsqlParameter> pars)
    {
        var usadas = new List<string>();
        var sql = Traductor.Traducir(toks, n => pars.TryGetValue(n, out var p) ? p.Value is null or DBNull : null, usadas);
        var paso = new Paso
        {
            Comando = toks.First(t => t.Tipo != TipoTok.Espacio).Texto.ToUpperInvariant() switch
            {
                "SELECT" or "WITH" => 0xC1, "INSERT" => 0xC3, "DELETE" => 0xC4, "UPDATE" => 0xC5, _ => 0
            }
        };
        using var cmd = new NpgsqlCommand(sql, Cn, _tx);
        foreach (var u in usadas)
            cmd.Parameters.Add(new NpgsqlParameter { Value = pars[u].Value, NpgsqlDbType = pars[u].NpgsqlDbType });
        _tx?.Save("sentencia");
        try
        {
            using (var rd = cmd.ExecuteReader())
            {
                if (rd.FieldCount > 0)
                {
                    paso.Columnas = new();
                    for (int i = 0; i < rd.FieldCount; i++)
                    {
                        paso.Columnas.Add(rd.GetName(i) == "?column?" ? "" : rd.GetName(i));
                        paso.Tipos.Add(rd.GetFieldType(i));
                    }
                    while (rd.Read())
                    {
                        var fila = new object?[rd.FieldCount];
                        for (int i = 0; i < fila.Length; i++)
                            fila[i] = rd.IsDBNull(i) ? null : Valor(rd, i, paso.Tipos[i]);
                        paso.Filas.Add(fila);
                    }
                }
                rd.Close();
                paso.Afectadas = rd.RecordsAffected;
            }
            _tx?.Release("sentencia");
        }
        catch
        {
            _tx?.Rollback("sentencia");
            throw;
        }
        return paso;
    }

    static object Valor(NpgsqlDataReader rd, int i, Type tipo)
    {
        // A uuid value becomes a string, so the client gets a text column where SQL Server would
        // send a uniqueidentifier.
        if (tipo != typeof(decimal)) return rd.GetValue(i) is var v && v is Guid ? v.ToString()! : v;
        // Un numeric de PostgreSQL puede tener más dígitos que un decimal de .NET: se redondea.
        try { return rd.GetDecimal(i); }
        catch (Exception e) when (e is OverflowException or InvalidCastException) { return (decimal)rd.GetDouble(i); }
    }

    public void Dispose()
    {
        try { _tx?.Rollback(); } catch { }
        _cn?.Dispose();
    }
}
