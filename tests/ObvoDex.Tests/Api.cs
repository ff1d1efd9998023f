using System.Net.Http.Headers;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.DependencyInjection;
using WellaVan.Services;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ObvoDex.Tests;

/// <summary>
/// La API tal como la arma Program.cs, contra los stand-ins de stubs/ (stubs/iniciar.sh los levanta).
/// </summary>
public sealed class Api : IDisposable
{
    /// <summary>
    /// A fresh temporary folder per fixture, handed to the host as Imagenes:Ruta so tests can drop
    /// files into it.
    /// </summary>
    public readonly string Imagenes = Directory.CreateTempSubdirectory("imagenes").FullName;
    readonly Fabrica _fabrica;

    public Api() => _fabrica = new Fabrica(Imagenes);

    class Fabrica(string imagenes) : WebApplicationFactory<Program>
    {
        protected override void ConfigureWebHost(IWebHostBuilder builder)
            => builder.UseSetting("Imagenes:Ruta", imagenes).UseSetting("Afip:Certificado", Path.Combine(Raiz(), "stubs", ".bin", "afip.p12"))
                      .UseSetting("Web:FrontendUrl", "https://tienda.example/");
    }

    public IServiceProvider Services => _fabrica.Services;

    public void Dispose() => _fabrica.Dispose();

    /// <summary>
    /// CallerFilePath fills in the compile-time path of this source file. From
    /// tests/ObvoDex.Tests/Api.cs, going up two folders lands on the repository root.
    /// </summary>
    public static string Raiz([System.Runtime.CompilerServices.CallerFilePath] string archivo = "")
        => Path.GetFullPath(Path.Combine(Path.GetDirectoryName(archivo)!, "..", ".."));

    /// <summary>Los mails que dejó el stand-in de correo, decodificados, del más viejo al más nuevo.</summary>
    public static List<string> Correos()
    {
        var dir = Path.Combine(Raiz(), "stubs", ".bin", "correo", "new");
        // Ordering by last write time lets a caller count the mails before an action and skip that
        // many afterwards.
        return Directory.GetFiles(dir).Select(f => new FileInfo(f)).OrderBy(f => f.LastWriteTimeUtc)
            .Select(f => Decodificar(File.ReadAllText(f.FullName))).ToList();
    }

    static string Decodificar(string mail)
    {
        string Base64(string b) => System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(b));
        // Header and body are split at the first blank line, and only "\n\n" is recognised as that
        // separator. UTF-8 B encoded words in the header are decoded, and the body is decoded only
        // when the header declares base64 transfer encoding.
        var partes = mail.Split("\n\n", 2);
        var cabecera = System.Text.RegularExpressions.Regex.Replace(partes[0], @"=\?utf-8\?B\?(.*?)\?=", m => Base64(m.Groups[1].Value));
        return cabecera + "\n\n" + (partes[0].Contains("Content-Transfer-Encoding: base64") ? Base64(partes[1]) : partes[1]);
    }

    public string Conexion => Services.GetRequiredService<SesionesService>().ConnectionString;

    /// <summary>
    /// Resolves from a new scope, so scoped services can be obtained outside a request.
    /// </summary>
    public T Servicio<T>() where T : notnull => Services.CreateScope().ServiceProvider.GetRequiredService<T>();

    /// <summary>Corre T-SQL en la base, con parámetros @p0, @p1...</summary>
    public object? Sql(string sql, params object[] valores)
    {
        using var cn = new SqlConnection(Conexion);
        cn.Open();
        using var cmd = new SqlCommand(sql, cn);
        // Parameters are named by position: the first value is @p0, the second @p1, and so on.
        for (int i = 0; i < valores.Length; i++) cmd.Parameters.AddWithValue("@p" + i, valores[i]);
        // ExecuteScalar gives the first column of the first row, or null when the query returns no
        // rows.
        return cmd.ExecuteScalar();
    }

    /// <summary>Una sesión como la que deja el login, creada por el propio SesionesService.</summary>
    public string Sesion(string tipo, string codigo, int idCliente = 0)
        => Services.GetRequiredService<SesionesService>().Crear(tipo, codigo, idCliente);

    public HttpClient Cliente(string? token = null)
    {
        var c = _fabrica.CreateClient();
        // Without a token the client sends no Authorization header, which is how tests exercise
        // the 401 paths.
        if (token != null) c.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return c;
    }
}

[CollectionDefinition("api")]
public class ApiColeccion : ICollectionFixture<Api> { }
