/*
 * Tests PushService, the Web Push sender. The first test feeds Cifrar the fixed keys, salt and
 * message of RFC 8291's example and compares the whole encrypted body. The second clears the VAPID
 * keys, checks that ClavePublica creates one key pair, stores it and returns it again. It then
 * sends to a local HttpListener standing in for the push service, checks headers and the VAPID JWT
 * signature, and decrypts the body the way a browser would. A 201 answer makes Enviar return true
 * and a 410 answer false.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using WellaVan.Services;
using Xunit;

namespace ObvoDex.Tests;

[Collection("api")]
public class PushTests(Api api)
{
    [Fact]
    public void Cifrar_da_el_ejemplo_del_RFC_8291()
    {
        // RFC 8291, apéndice A.
        var asPublica = PushService.FromB64Url("BP4z9KsN6nGRTbVYI_c7VJSPQTBtkgcy27mlmlMoZIIgDll6e3vCYLocInmYWAmS6TlzAC8wEqKK6PBru3jl7A8");
        // The ephemeral key is fixed to the example's private key so the output is deterministic.
        var efimera = ECDiffieHellman.Create(new ECParameters
        {
            Curve = ECCurve.NamedCurves.nistP256,
            D = PushService.FromB64Url("yfWPiYE-n46HLnH0KqZOF1fJJU3MYrct3AELtAQ-oRw"),
            Q = new ECPoint { X = asPublica[1..33], Y = asPublica[33..] },
        });
        var cuerpo = PushService.Cifrar(Encoding.UTF8.GetBytes("When I grow up, I want to be a watermelon"),
            PushService.FromB64Url("BCVxsr7N_eNgVRqvHtD0zTZsEc6-VV-JvLexhqUzORcxaOzi6-AYWXvTBHm4bjyPjs7Vd8pZGH6SRpkNtoIAiw4"),
            PushService.FromB64Url("BTBZMqHH6r4Tts7J_aSIgg"), PushService.FromB64Url("DGv6ra1nlYgDCS1FRnbzlw"), efimera);
        // The expected body begins with the salt given as the fourth argument and later contains
        // the sender key from above, the layout Descifrar reads.
        Assert.Equal("DGv6ra1nlYgDCS1FRnbzlwAAEABBBP4z9KsN6nGRTbVYI_c7VJSPQTBtkgcy27mlmlMoZIIgDll6e3vCYLocInmYWAmS6TlzAC8wEqKK6PBru3jl7A_yl95bQpu6cVPTpK4Mqgkf1CXztLVBSt2Ks3oZwbuwXPXLWyouBWLVWGNWQexSgSxsj_Qulcy4a-fN",
            PushService.B64Url(cuerpo));
    }

    [Fact]
    public async Task Clave_unica_y_envio_firmado_a_la_suscripcion()
    {
        // Clearing both columns forces ClavePublica to generate and store a new pair.
        api.Sql("UPDATE config_web SET push_vapid_publica = NULL, push_vapid_privada = NULL");
        var push = api.Servicio<PushService>();
        var clave = push.ClavePublica();
        // 65 bytes is an uncompressed P-256 public key.
        Assert.Equal(65, PushService.FromB64Url(clave!).Length);
        Assert.Equal(clave, api.Sql("SELECT push_vapid_publica FROM config_web"));
        // A second call returns the stored key instead of generating another.
        Assert.Equal(clave, push.ClavePublica());

        // A random port on loopback makes a clash with another listener less likely.
        var puerto = Random.Shared.Next(20000, 40000);
        using var escucha = new HttpListener();
        escucha.Prefixes.Add($"http://127.0.0.1:{puerto}/");
        escucha.Start();
        // Plays the browser's subscription key pair; P256dh is sent as 0x04 + X + Y and auth as 16
        // random bytes.
        using var ua = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        var q = ua.ExportParameters(false).Q;
        var auth = RandomNumberGenerator.GetBytes(16);
        var s = new PushSuscripcion
        {
            Endpoint = $"http://127.0.0.1:{puerto}/push/abc",
            P256dh = PushService.B64Url([0x04, .. q.X!, .. q.Y!]),
            Auth = PushService.B64Url(auth),
        };

        foreach (var (codigo, sigue) in new[] { (201, true), (410, false) })
        {
            // Enviar is started but awaited only after the listener answers, since it waits for
            // that response.
            var envio = push.Enviar(s, new { titulo = "Hola" });
            var ctx = await escucha.GetContextAsync();
            var cuerpo = new MemoryStream();
            await ctx.Request.InputStream.CopyToAsync(cuerpo);
            Assert.Equal("aes128gcm", ctx.Request.Headers["Content-Encoding"]);
            Assert.Equal("600", ctx.Request.Headers["TTL"]);
            var vapid = ctx.Request.Headers["Authorization"]!;
            Assert.EndsWith(", k=" + clave, vapid);
            // The header is "vapid t=<jwt>, k=<key>", so the JWT lies between the prefix and the
            // first comma.
            var jwt = vapid["vapid t=".Length..vapid.IndexOf(',')].Split('.');
            var reclamo = JsonDocument.Parse(PushService.FromB64Url(jwt[1])).RootElement;
            // aud is the endpoint's scheme, host and port, without the path.
            Assert.Equal($"http://127.0.0.1:{puerto}", reclamo.GetProperty("aud").GetString());
            var pub = PushService.FromB64Url(clave!);
            using var ec = ECDsa.Create(new ECParameters { Curve = ECCurve.NamedCurves.nistP256, Q = new ECPoint { X = pub[1..33], Y = pub[33..] } });
            // ES256 check: .NET's ECDsa verifies the r‖s signature format JWS uses, over
            // "header.payload" in ASCII.
            Assert.True(ec.VerifyData(Encoding.ASCII.GetBytes(jwt[0] + "." + jwt[1]), PushService.FromB64Url(jwt[2]), HashAlgorithmName.SHA256));
            Assert.Equal("{\"titulo\":\"Hola\"}", Descifrar(cuerpo.ToArray(), ua, PushService.FromB64Url(s.P256dh), auth));
            ctx.Response.StatusCode = codigo;
            ctx.Response.Close();
            Assert.Equal(sigue, await envio);
        }
    }

    /// <summary>Lo que hace el navegador al recibir (RFC 8291 §3.4, un solo registro).</summary>
    static string Descifrar(byte[] b, ECDiffieHellman ua, byte[] uaPublica, byte[] auth)
    {
        var salt = b[..16];
        // The body starts with the 16-byte salt, 4-byte record size and 1-byte key length, so the
        // 65-byte sender key spans 21 to 86.
        var asPublica = b[21..86];
        using var emisor = ECDiffieHellman.Create(new ECParameters
        {
            Curve = ECCurve.NamedCurves.nistP256,
            Q = new ECPoint { X = asPublica[1..33], Y = asPublica[33..] },
        });
        // ECDH between the browser's private key and the sender's public key.
        var secreto = ua.DeriveRawSecretAgreement(emisor.PublicKey);
        // Input keying material: HKDF with the auth secret as salt and "WebPush: info\0" + browser
        // key + sender key as info.
        var ikm = HKDF.DeriveKey(HashAlgorithmName.SHA256, secreto, 32, auth, [.. "WebPush: info\0"u8, .. uaPublica, .. asPublica]);
        // Content key (16 bytes) and nonce (12 bytes) both come from the message salt with their
        // own info strings.
        var cek = HKDF.DeriveKey(HashAlgorithmName.SHA256, ikm, 16, salt, "Content-Encoding: aes128gcm\0"u8.ToArray());
        var nonce = HKDF.DeriveKey(HashAlgorithmName.SHA256, ikm, 12, salt, "Content-Encoding: nonce\0"u8.ToArray());
        // Ciphertext runs from the header to the last 16 bytes, which are the GCM tag.
        var cifrado = b[86..^16];
        var plano = new byte[cifrado.Length];
        using var aes = new AesGcm(cek, 16);
        aes.Decrypt(nonce, cifrado, b[^16..], plano);
        // The plaintext ends with the 0x02 last-record delimiter and then zero padding, so the
        // text is cut at the last 0x02.
        return Encoding.UTF8.GetString(plano[..Array.LastIndexOf(plano, (byte)2)]);
    }
}
