/*
 * Manages opaque bearer sessions kept in the sesiones_web table. Crear inserts a random token
 * valid for DiasDeVida days. SesionFilter calls Validar on every authenticated request, which
 * looks the token up and slides its expiry forward. Revocar flags a token at logout, and
 * TokenDelPedido pulls the token out of the Authorization header. Each call opens its own
 * connection, and all times come from the database's GETDATE.
 */
using System.Data;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;

namespace WellaVan.Services
{
    public class SesionWeb
    {
        public int Id { get; set; }
        public string Tipo { get; set; } = "";
        public string Codigo { get; set; } = "";
        public int IdCliente { get; set; }
    }

    public class SesionesService
    {
        private readonly string _connectionString;
        /// <summary>
        /// Lifetime in days, used both when a session is created and each time Validar extends it.
        /// </summary>
        public const int DiasDeVida = 30;

        /// <summary>
        /// Exposed so SesionFilter can write WebLog rows to the same database.
        /// </summary>
        public string ConnectionString => _connectionString;

        public SesionesService(IConfiguration configuration)
        {
            _connectionString = configuration.GetConnectionString("TelsalixDb")!;
        }

        public string Crear(string tipo, string codigo, int idCliente)
        {
            // The 32 random bytes become 64 upper-case hex characters, exactly the length limit
            // that Validar accepts.
            var token = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32));
            using var conn = new SqlConnection(_connectionString);
            conn.Open();
            using var cmd = new SqlCommand(@"
                INSERT INTO sesiones_web (token, tipo, codigo, id_cliente, creada, vence, ultimo_uso, revocada)
                VALUES (@token, @tipo, @codigo, @idCliente, GETDATE(), DATEADD(day, @dias, GETDATE()), GETDATE(), 0)", conn);
            cmd.Parameters.AddWithValue("@token", token);
            cmd.Parameters.AddWithValue("@tipo", tipo ?? "");
            cmd.Parameters.AddWithValue("@codigo", codigo ?? "");
            cmd.Parameters.AddWithValue("@idCliente", idCliente);
            cmd.Parameters.AddWithValue("@dias", DiasDeVida);
            cmd.ExecuteNonQuery();
            return token;
        }

        /// <summary>
        /// Valida un token: vigente (no revocado y no vencido). Si quedó vigente, además lo extiende en
        /// silencio — a lo mucho una vez por hora — para que sea un esquema de inactividad.
        /// </summary>
        public SesionWeb? Validar(string? token)
        {
            // Blank tokens, and tokens longer than 64 characters (which Crear never produces), are
            // rejected without a query.
            if (string.IsNullOrWhiteSpace(token) || token.Length > 64) return null;
            using var conn = new SqlConnection(_connectionString);
            conn.Open();
            SesionWeb? s = null;
            var estirar = false;
            // estirar is 1 when ultimo_uso is more than an hour old. With ultimo_uso at 10:00, a
            // request at 10:30 changes nothing, while one at 11:05 moves vence to 11:05 plus 30
            // days. A null revocada counts as not revoked, and a null id_cliente as 0.
            using (var cmd = new SqlCommand(@"
                SELECT id, tipo, codigo, ISNULL(id_cliente, 0) AS id_cliente,
                       CASE WHEN ultimo_uso < DATEADD(hour, -1, GETDATE()) THEN 1 ELSE 0 END AS estirar
                FROM sesiones_web
                WHERE token = @token AND ISNULL(revocada, 0) = 0 AND vence > GETDATE()", conn))
            {
                cmd.Parameters.AddWithValue("@token", token);
                using var r = cmd.ExecuteReader();
                if (r.Read())
                {
                    s = new SesionWeb
                    {
                        Id        = Convert.ToInt32(r["id"]),
                        Tipo      = (r["tipo"]?.ToString() ?? "").Trim(),
                        Codigo    = (r["codigo"]?.ToString() ?? "").Trim(),
                        IdCliente = Convert.ToInt32(r["id_cliente"])
                    };
                    estirar = Convert.ToInt32(r["estirar"]) == 1;
                }
            }
            // The reader's using block has already closed here, which is required because this
            // second command runs on the same connection.
            if (s != null && estirar)
            {
                using var cmd = new SqlCommand(@"
                    UPDATE sesiones_web SET ultimo_uso = GETDATE(), vence = DATEADD(day, @dias, GETDATE())
                    WHERE id = @id", conn);
                cmd.Parameters.AddWithValue("@dias", DiasDeVida);
                cmd.Parameters.AddWithValue("@id", s.Id);
                cmd.ExecuteNonQuery();
            }
            return s;
        }

        /// <summary>
        /// Sets the flag whether or not the session has already expired; a blank token does
        /// nothing, and an unknown one updates no rows.
        /// </summary>
        public void Revocar(string? token)
        {
            if (string.IsNullOrWhiteSpace(token)) return;
            using var conn = new SqlConnection(_connectionString);
            conn.Open();
            using var cmd = new SqlCommand("UPDATE sesiones_web SET revocada = 1 WHERE token = @token", conn);
            cmd.Parameters.AddWithValue("@token", token);
            cmd.ExecuteNonQuery();
        }

        /// <summary>Token del encabezado "Authorization: Bearer xxxx". Null si falta o el esquema no es Bearer.</summary>
        public static string? TokenDelPedido(HttpRequest request)
        {
            var header = request.Headers.Authorization.ToString();
            if (string.IsNullOrWhiteSpace(header)) return null;
            const string esquema = "Bearer ";
            // The scheme match is case-insensitive, so "bearer abc " yields "abc", while "Basic
            // abc" or "Bearer" with no trailing space yields null.
            return header.StartsWith(esquema, StringComparison.OrdinalIgnoreCase) ? header[esquema.Length..].Trim() : null;
        }
    }
}
