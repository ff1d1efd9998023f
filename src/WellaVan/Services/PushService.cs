using System.Net.Http.Headers;
using System.Security.Cryptography;
using Microsoft.Data.SqlClient;

namespace WellaVan.Services;

/// <summary>Una suscripción Web Push: endpoint del navegador + claves del suscriptor.</summary>
public class PushSuscripcion
{
    public string Endpoint { get; set; } = "";
    public string P256dh { get; set; } = "";   // clave pública del cliente (65 bytes)
    public string Auth { get; set; } = "";      // secreto de autenticación (16 bytes)
}

/// <summary>
/// Web Push VAPID (RFC 8291 / 8292) sin SDKs: genera el par de claves del servidor,
/// cifra el mensaje (aes128gcm) y firma el JWT con ES256.
/// </summary>
public class PushService
{
    private readonly string _connectionString;
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };
    private static readonly object Candado = new();
    private static (string Publica, string Privada)? _claves;
    private const string Contacto = "https://notificaciones.example";

    public PushService(Microsoft.Extensions.Configuration.IConfiguration configuration)
    {
        _connectionString = configuration.GetConnectionString("TelsalixDb")!;
    }

    /// <summary>Clave pública VAPID (base64url) para el navegador; null si la tabla no existe.</summary>
    public string? ClavePublica()
    {
        return Claves()?.Publica;
    }

    /// <summary>
    /// Lee el par de claves de la base; si está vacío lo genera una sola vez y lo guarda.
    /// Nunca cambia después (los suscriptores quedarían inválidos).
    /// </summary>
    private (string Publica, string Privada)? Claves()
    {
        // Double-checked cache: once loaded, the pair is never reread for the life of the process.
        if (_claves is not null) return _claves;
        lock (Candado)
        {
            if (_claves is not null) return _claves;
            try
            {
                using var cn = new SqlConnection(_connectionString);
                cn.Open();
                string pub = "", priv = "";
                using (var cmd = new SqlCommand(
                    "SELECT TOP 1 ISNULL(push_vapid_publica, '') AS pub, ISNULL(push_vapid_privada, '') AS priv FROM config_web", cn))
                using (var rd = cmd.ExecuteReader())
                {
                    if (rd.Read())
                    {
                        pub = rd["pub"].ToString()!.Trim();
                        priv = rd["priv"].ToString()!.Trim();
                    }
                }
                // If either key is empty, both are regenerated. The UPDATE has no WHERE, so every
                // row of config_web gets the same pair.
                if (pub == "" || priv == "")
                {
                    using var ec = ECDsa.Create(ECCurve.NamedCurves.nistP256);
                    var p = ec.ExportParameters(true);
                    // Clave pública sin comprimir: 0x04 || X || Y.
                    pub = B64Url(Concat(new byte[] { 0x04 }, p.Q.X!, p.Q.Y!));
                    priv = B64Url(p.D!);
                    using var cmd = new SqlCommand(
                        "UPDATE config_web SET push_vapid_publica = @pub, push_vapid_privada = @priv", cn);
                    cmd.Parameters.AddWithValue("@pub", pub);
                    cmd.Parameters.AddWithValue("@priv", priv);
                    cmd.ExecuteNonQuery();
                }
                _claves = (pub, priv);
                return _claves;
            }
            catch (SqlException e) when (e.Number == 207 || e.Number == 208)
            {
                // Only error 207 (invalid column) and 208 (invalid object) are treated as not
                // installed. Any other SQL error propagates. Nothing is cached here, so the next
                // call tries again.
                return null; // tabla o columnas todavía no instaladas
            }
        }
    }

    /// <summary>
    /// Envía un push cifrado a una suscripción. Devuelve false si el navegador
    /// descartó la suscripción (caído del servicio de push) y conviene borrarla.
    /// </summary>
    public async Task<bool> Enviar(PushSuscripcion s, object mensaje)
    {
        var claves = Claves();
        // Returning true keeps callers from deleting the subscription when push is not configured.
        if (claves is null) return true; // sin tabla: no hay nada que enviar

        var json = System.Text.Json.JsonSerializer.Serialize(mensaje);
        var cuerpo = Cifrar(System.Text.Encoding.UTF8.GetBytes(json),
                            FromB64Url(s.P256dh), FromB64Url(s.Auth));

        var uri = new Uri(s.Endpoint);
        // The VAPID audience must be the push service origin. A non-default port is kept, but the
        // path and query are dropped.
        var audiencia = uri.GetLeftPart(UriPartial.Authority); // scheme://host
        var jwt = JwtVapid(audiencia, claves.Value.Privada, claves.Value.Publica);

        using var req = new HttpRequestMessage(HttpMethod.Post, uri);
        req.Content = new ByteArrayContent(cuerpo);
        req.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        req.Content.Headers.Add("Content-Encoding", "aes128gcm");
        // TTL is in seconds: the push service may hold the message for up to 10 minutes.
        req.Headers.TryAddWithoutValidation("TTL", "600");
        req.Headers.TryAddWithoutValidation("Urgency", "high");
        req.Headers.TryAddWithoutValidation("Authorization", $"vapid t={jwt}, k={claves.Value.Publica}");

        using var resp = await Http.SendAsync(req);
        // 404/410: el navegador ya no acepta esta suscripción → marcar como caída.
        if (resp.StatusCode == System.Net.HttpStatusCode.NotFound ||
            resp.StatusCode == System.Net.HttpStatusCode.Gone)
            return false;
        return true; // cualquier otro código se considera entregado
    }

    // ---------------- Cifrado aes128gcm (RFC 8291) ----------------

    /// <summary>
    /// Cifra un mensaje según el RFC 8291, formato aes128gcm (RFC 8188).
    /// <paramref name="salt"/> y <paramref name="efimera"/> se inyectan sólo para
    /// probar con los vectores del RFC; producción usa valores aleatorios.
    /// </summary>
    public static byte[] Cifrar(byte[] mensaje, byte[] clienteClave, byte[] clienteAuth,
                                byte[]? salt = null, ECDiffieHellman? efimera = null)
    {
        // The nonce and content key derive from the salt and the ephemeral key, so both must be
        // new for every message. Only test vectors pass fixed values.
        salt ??= RandomNumberGenerator.GetBytes(16);
        using var ephem = efimera ?? ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);

        var pub = ephem.ExportParameters(false); // sin comprimir
        var pubBytes = Concat(new byte[] { 0x04 }, pub.Q.X!, pub.Q.Y!);

        // ECDH contra la clave pública del cliente (sin comprimir: 0x04||X||Y).
        using var cliente = ECDiffieHellman.Create(new ECParameters
        {
            Curve = ECCurve.NamedCurves.nistP256,
            Q = new ECPoint
            {
                X = clienteClave.Skip(1).Take(32).ToArray(),
                Y = clienteClave.Skip(33).Take(32).ToArray()
            }
        });
        var secreto = ephem.DeriveRawSecretAgreement(cliente.PublicKey);

        // PRK_key = HMAC(auth, secreto); info = "WebPush: info\0" || ua_public || as_public
        var prk = HmacSha256(clienteAuth, secreto);
        var keyInfo = Concat(System.Text.Encoding.ASCII.GetBytes("WebPush: info\0"),
                             clienteClave, pubBytes, new byte[] { 0x01 });
        // One HMAC-SHA256 block is 32 bytes, so this HKDF expand step needs only the single 0x01
        // counter block.
        var ikm = HmacSha256(prk, keyInfo).Take(32).ToArray();

        var prkH = HmacSha256(salt, ikm);
        var cek = HmacSha256(prkH, Concat(
            System.Text.Encoding.ASCII.GetBytes("Content-Encoding: aes128gcm\0"),
            new byte[] { 0x01 })).Take(16).ToArray();
        var nonce = HmacSha256(prkH, Concat(
            System.Text.Encoding.ASCII.GetBytes("Content-Encoding: nonce\0"),
            new byte[] { 0x01 })).Take(12).ToArray();

        // Un solo registro: datos + delimitador 0x02 (último registro).
        var cifrado = Concat(mensaje, new byte[] { 0x02 });
        var ct = new byte[cifrado.Length];
        var tag = new byte[16];
        using (var aes = new AesGcm(cek, 16))
            aes.Encrypt(nonce, cifrado, ct, tag);

        // Cabecera aes128gcm: salt(16) || rs(4, BE) || idlen(1) || clavepublica || cuerpo || tag
        var rs = new byte[] { 0x00, 0x00, 0x10, 0x00 }; // 4096
        // The declared record size is 4096, and only one record is written. The keyid length byte
        // is 65 for an uncompressed P-256 key.
        return Concat(salt, rs, new byte[] { (byte)pubBytes.Length }, pubBytes, ct, tag);
    }

    // ---------------- VAPID (ES256) ----------------

    /// <summary>JWT VAPID firmado con la clave privada P-256 del servidor.</summary>
    public static string JwtVapid(string audiencia, string privadaB64, string publicaB64)
    {
        var header = B64Url(System.Text.Encoding.UTF8.GetBytes("{\"typ\":\"JWT\",\"alg\":\"ES256\"}"));
        // RFC 8292 limits exp to at most 24 hours ahead. Twelve hours stays inside that limit.
        var exp = DateTimeOffset.UtcNow.AddHours(12).ToUnixTimeSeconds();
        var payload = B64Url(System.Text.Encoding.UTF8.GetBytes(
            System.Text.Json.JsonSerializer.Serialize(new { aud = audiencia, exp, sub = Contacto })));
        var datos = System.Text.Encoding.ASCII.GetBytes(header + "." + payload);

        var pub = FromB64Url(publicaB64);
        using var ec = ECDsa.Create(new ECParameters
        {
            Curve = ECCurve.NamedCurves.nistP256,
            D = FromB64Url(privadaB64),
            Q = new ECPoint { X = pub.Skip(1).Take(32).ToArray(), Y = pub.Skip(33).Take(32).ToArray() }
        });
        // SignData returns r||s (64 bytes), not DER. This is the JWS ES256 encoding.
        var firma = ec.SignData(datos, HashAlgorithmName.SHA256); // formato P1363 = el que pide VAPID
        return header + "." + payload + "." + B64Url(firma);
    }

    // ---------------- utilidades ----------------

    private static byte[] HmacSha256(byte[] clave, byte[] datos)
    {
        using var h = new HMACSHA256(clave);
        return h.ComputeHash(datos);
    }

    private static byte[] Concat(params byte[][] partes)
    {
        var total = partes.Sum(p => p.Length);
        var r = new byte[total];
        var pos = 0;
        foreach (var p in partes)
        {
            Buffer.BlockCopy(p, 0, r, pos, p.Length);
            pos += p.Length;
        }
        return r;
    }

    /// <summary>
    /// Padding is removed and the URL-safe alphabet is used, as required for VAPID keys and JWT
    /// parts.
    /// </summary>
    public static string B64Url(byte[] b) =>
        Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    public static byte[] FromB64Url(string s)
    {
        s = (s ?? "").Trim().Replace('-', '+').Replace('_', '/');
        // A length remainder of 1 is not valid base64 and is left as is, so FromBase64String
        // throws.
        switch (s.Length % 4) { case 2: s += "=="; break; case 3: s += "="; break; }
        return Convert.FromBase64String(s);
    }
}
