// Stand-in de SQL Server (solo desarrollo y pruebas): traduce el T-SQL que manda src/ al dialecto de
// PostgreSQL. Cubre lo que usan src/ y las pruebas, no T-SQL en general.
using System.Text;

namespace SqlServerStandIn;

/// <summary>
/// Single-quoted text and N-prefixed text produce the same Texto token. SQL Server's Unicode marker
/// on N'...' is dropped here.
/// </summary>
public enum TipoTok { Palabra, Texto, Numero, Simbolo, Variable, Espacio }

public record Tok(TipoTok Tipo, string Texto)
{
    public bool Es(string palabra) => Tipo == TipoTok.Palabra && Texto.Equals(palabra, StringComparison.OrdinalIgnoreCase);
}

/// <summary>Una sentencia del lote: simple, IF/ELSE o EXEC('...').</summary>
public abstract record Sentencia;
public record Simple(List<Tok> Toks) : Sentencia;
public record Si(List<Tok> Condicion, List<Sentencia> Entonces, List<Sentencia> SiNo) : Sentencia;
public record Exec(string Lote) : Sentencia;

public static class Traductor
{
    static readonly string[] Inicios = { "SELECT", "INSERT", "UPDATE", "DELETE", "IF", "EXEC", "EXECUTE", "BEGIN", "SET", "CREATE", "ALTER", "DROP", "RETURN" };

    public static List<Tok> Tokenizar(string sql)
    {
        var r = new List<Tok>();
        int i = 0;
        while (i < sql.Length)
        {
            char c = sql[i];
            int ini = i;
            if (char.IsWhiteSpace(c)) { while (i < sql.Length && char.IsWhiteSpace(sql[i])) i++; r.Add(new(TipoTok.Espacio, " ")); }
            else if (c == '-' && i + 1 < sql.Length && sql[i + 1] == '-') { while (i < sql.Length && sql[i] != '\n') i++; r.Add(new(TipoTok.Espacio, " ")); }
            else if (c == '/' && i + 1 < sql.Length && sql[i + 1] == '*') { var f = sql.IndexOf("*/", i + 2); i = f < 0 ? sql.Length : f + 2; r.Add(new(TipoTok.Espacio, " ")); }
            else if (c == '\'' || ((c == 'N' || c == 'n') && i + 1 < sql.Length && sql[i + 1] == '\''))
            {
                if (c != '\'') i++;
                var sb = new StringBuilder();
                i++;
                while (i < sql.Length)
                {
                    if (sql[i] == '\'') { if (i + 1 < sql.Length && sql[i + 1] == '\'') { sb.Append('\''); i += 2; continue; } i++; break; }
                    sb.Append(sql[i++]);
                }
                r.Add(new(TipoTok.Texto, sb.ToString()));
            }
            else if (c == '[') { var f = sql.IndexOf(']', i); i = f + 1; r.Add(new(TipoTok.Palabra, sql[(ini + 1)..f])); }
            else if (c == '"') { var f = sql.IndexOf('"', i + 1); i = f + 1; r.Add(new(TipoTok.Palabra, sql[(ini + 1)..f])); }
            else if (c == '@' && i + 1 < sql.Length && sql[i + 1] != '@')
            {
                i++;
                while (i < sql.Length && (char.IsLetterOrDigit(sql[i]) || sql[i] == '_')) i++;
                r.Add(new(TipoTok.Variable, sql[ini..i]));
            }
            else if (char.IsLetter(c) || c == '_' || c == '#' || c == '@')
            {
                while (i < sql.Length && (char.IsLetterOrDigit(sql[i]) || sql[i] is '_' or '#' or '@' or '$')) i++;
                r.Add(new(TipoTok.Palabra, sql[ini..i]));
            }
            else if (char.IsDigit(c) || (c == '.' && i + 1 < sql.Length && char.IsDigit(sql[i + 1])))
            {
                while (i < sql.Length && (char.IsDigit(sql[i]) || sql[i] == '.')) i++;
                r.Add(new(TipoTok.Numero, sql[ini..i]));
            }
            else
            {
                var dos = i + 1 < sql.Length ? sql.Substring(i, 2) : "";
                if (dos is "<>" or "<=" or ">=" or "!=" or "::" or "||") i += 2; else i++;
                r.Add(new(TipoTok.Simbolo, sql[ini..i]));
            }
        }
        return r;
    }

    // ---------------- Lote → sentencias ----------------

    public static List<Sentencia> Partir(string lote)
    {
        var t = Tokenizar(lote);
        int p = 0;
        var r = new List<Sentencia>();
        while (true)
        {
            var s = Leer(t, ref p, false);
            if (s == null) break;
            r.Add(s);
        }
        return r;
    }

    static void Saltar(List<Tok> t, ref int p)
    {
        while (p < t.Count && (t[p].Tipo == TipoTok.Espacio || t[p].Texto == ";")) p++;
    }

    static Sentencia? Leer(List<Tok> t, ref int p, bool enRama)
    {
        Saltar(t, ref p);
        if (p >= t.Count) return null;
        if (t[p].Es("IF"))
        {
            p++;
            int ini = p, prof = 0;
            while (p < t.Count && !(prof == 0 && t[p].Tipo == TipoTok.Palabra && Inicios.Contains(t[p].Texto.ToUpperInvariant())))
            {
                if (t[p].Texto == "(") prof++; else if (t[p].Texto == ")") prof--;
                p++;
            }
            var cond = t.GetRange(ini, p - ini);
            var entonces = Bloque(t, ref p);
            var sino = new List<Sentencia>();
            int q = p;
            Saltar(t, ref q);
            if (q < t.Count && t[q].Es("ELSE")) { p = q + 1; sino = Bloque(t, ref p); }
            return new Si(cond, entonces, sino);
        }
        if ((t[p].Es("EXEC") || t[p].Es("EXECUTE")))
        {
            int q = p + 1;
            Saltar(t, ref q);
            if (q < t.Count && t[q].Texto == "(")
            {
                var sb = new StringBuilder();
                q++;
                // Only the string literals inside EXEC(...) are joined into the new batch.
                // Variables and '+' tokens are skipped, whereas SQL Server's EXEC(@sql) runs the
                // text held in the variable.
                while (q < t.Count && t[q].Texto != ")") { if (t[q].Tipo == TipoTok.Texto) sb.Append(t[q].Texto); q++; }
                p = q + 1;
                return new Exec(sb.ToString());
            }
        }
        int desde = p, nivel = 0, casos = 0;
        // A statement ends only at a top-level ';', at ELSE inside an IF branch, or at the end of
        // the batch. Two statements with no semicolon between them are therefore read as one,
        // although SQL Server does not require the semicolon. An END that closes BEGIN is also
        // absorbed into the preceding statement unless that statement ends in ';'.
        while (p < t.Count)
        {
            var k = t[p];
            if (k.Texto == "(") nivel++;
            else if (k.Texto == ")") nivel--;
            else if (k.Es("CASE")) casos++;
            else if (k.Es("END") && casos > 0) casos--;
            else if (nivel == 0 && k.Texto == ";") break;
            else if (nivel == 0 && casos == 0 && enRama && k.Es("ELSE")) break;
            p++;
        }
        return new Simple(t.GetRange(desde, p - desde));
    }

    static List<Sentencia> Bloque(List<Tok> t, ref int p)
    {
        Saltar(t, ref p);
        var r = new List<Sentencia>();
        if (p < t.Count && t[p].Es("BEGIN"))
        {
            p++;
            while (true)
            {
                Saltar(t, ref p);
                if (p >= t.Count) break;
                if (t[p].Es("END")) { p++; break; }
                var s = Leer(t, ref p, true);
                if (s == null) break;
                r.Add(s);
            }
        }
        else if (Leer(t, ref p, true) is { } s) r.Add(s);
        return r;
    }

    // ---------------- Sentencia → PostgreSQL ----------------

    /// <summary>
    /// Traduce los tokens. Cada @variable pasa a $n (en el orden en que aparece) o a NULL si su valor es nulo;
    /// <paramref name="usadas"/> devuelve las variables en el orden de $n.
    /// </summary>
    public static string Traducir(List<Tok> t, Func<string, bool?> esNula, List<string> usadas)
    {
        var sb = new StringBuilder();
        Emitir(t, 0, t.Count, sb, esNula, usadas);
        return sb.ToString();
    }

    static int Cierre(List<Tok> t, int abre)
    {
        int prof = 0;
        for (int i = abre; i < t.Count; i++)
        {
            if (t[i].Texto == "(") prof++;
            else if (t[i].Texto == ")" && --prof == 0) return i;
        }
        throw new Exception("Falta un paréntesis de cierre.");
    }

    static int Siguiente(List<Tok> t, int i)
    {
        while (i < t.Count && t[i].Tipo == TipoTok.Espacio) i++;
        return i;
    }

    static List<(int ini, int fin)> Argumentos(List<Tok> t, int abre, int cierra)
    {
        var r = new List<(int, int)>();
        int prof = 0, ini = abre + 1;
        for (int i = abre + 1; i < cierra; i++)
        {
            if (t[i].Texto == "(") prof++;
            else if (t[i].Texto == ")") prof--;
            else if (prof == 0 && t[i].Texto == ",") { r.Add((ini, i)); ini = i + 1; }
        }
        r.Add((ini, cierra));
        return r;
    }

    static void Emitir(List<Tok> t, int ini, int fin, StringBuilder sb, Func<string, bool?> esNula, List<string> usadas)
    {
        // TOP n pasa a LIMIT n al final de su SELECT (el de su mismo nivel de paréntesis).
        string? limite = null;
        for (int i = ini; i < fin; i++)
        {
            var k = t[i];
            int j = Siguiente(t, i + 1);
            bool llama = j < fin && t[j].Texto == "(";
            if (k.Tipo == TipoTok.Texto) { sb.Append('\'').Append(k.Texto.Replace("'", "''")).Append('\''); continue; }
            if (k.Tipo == TipoTok.Variable)
            {
                var nula = esNula(k.Texto) ?? throw new Exception($"Must declare the scalar variable \"{k.Texto}\".");
                if (nula) sb.Append("NULL");
                else
                {
                    var n = usadas.FindIndex(u => u.Equals(k.Texto, StringComparison.OrdinalIgnoreCase));
                    if (n < 0) { usadas.Add(k.Texto); n = usadas.Count - 1; }
                    sb.Append('$').Append(n + 1);
                }
                continue;
            }
            if (k.Texto == "(")
            {
                int c = Cierre(t, i);
                sb.Append('(');
                Emitir(t, i + 1, c, sb, esNula, usadas);
                sb.Append(')');
                i = c;
                continue;
            }
            if (k.Tipo != TipoTok.Palabra) { sb.Append(k.Texto); continue; }

            var w = k.Texto.ToUpperInvariant();
            if (w == "TOP")
            {
                if (t[j].Texto == "(") { int c = Cierre(t, j); var s2 = new StringBuilder(); Emitir(t, j + 1, c, s2, esNula, usadas); limite = s2.ToString(); i = c; }
                else { limite = t[j].Texto; i = j; }
                continue;
            }
            if (llama && w == "CONVERT")
            {
                int c = Cierre(t, j);
                var a = Argumentos(t, j, c);
                sb.Append("CAST(");
                Emitir(t, a[1].ini, a[1].fin, sb, esNula, usadas);
                sb.Append(" AS ");
                Emitir(t, a[0].ini, a[0].fin, sb, esNula, usadas);
                sb.Append(')');
                i = c;
                continue;
            }
            if (llama && w is "DATEADD" or "DATEDIFF")
            {
                int c = Cierre(t, j);
                var a = Argumentos(t, j, c);
                sb.Append(w.ToLowerInvariant()).Append("('").Append(t[Siguiente(t, a[0].ini)].Texto.ToLowerInvariant()).Append("', ");
                Emitir(t, a[1].ini, c, sb, esNula, usadas);
                sb.Append(')');
                i = c;
                continue;
            }
            if (llama && w == "STRING_AGG")
            {
                int c = Cierre(t, j);
                sb.Append("string_agg(");
                Emitir(t, j + 1, c, sb, esNula, usadas);
                int g = Siguiente(t, c + 1);
                if (g < fin && t[g].Es("WITHIN"))
                {
                    int abre = Siguiente(t, Siguiente(t, g + 1) + 1);
                    int cierra = Cierre(t, abre);
                    sb.Append(' ');
                    Emitir(t, abre + 1, cierra, sb, esNula, usadas);
                    c = cierra;
                }
                sb.Append(')');
                i = c;
                continue;
            }
            if (llama && w == "ISNULL") { sb.Append("tsql_isnull"); continue; }
            if (w == "CROSS" && j < fin && t[j].Es("APPLY")) { sb.Append("CROSS JOIN LATERAL"); i = j; continue; }
            if (w == "IDENTITY" && llama) { sb.Append("GENERATED BY DEFAULT AS IDENTITY"); i = Cierre(t, j); continue; }
            if (w == "VARBINARY" && llama) { sb.Append("bytea"); i = Cierre(t, j); continue; }
            if (w is "NVARCHAR" or "VARCHAR" && llama && t[Siguiente(t, j + 1)].Es("MAX"))
            {
                sb.Append("text");
                i = Cierre(t, j);
                continue;
            }
            sb.Append(w switch
            {
                "NVARCHAR" => "varchar",
                "NCHAR" => "char",
                "DATETIME" or "DATETIME2" or "SMALLDATETIME" => "timestamp",
                "BIT" => "boolean",
                "VARBINARY" => "bytea",
                "TINYINT" => "smallint",
                "MONEY" => "numeric(19,4)",
                _ => k.Texto,
            });
        }
        if (limite != null) sb.Append(" LIMIT ").Append(limite);
    }
}
