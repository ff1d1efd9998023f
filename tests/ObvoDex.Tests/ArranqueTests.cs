/*
 * Start-up checks. One test launches the app as a separate process and reads its Swagger UI and
 * document. The others use the shared in-memory Api to check that WeatherForecast requires a
 * session, that images are served from the configured folder, and that a writing request leaves a
 * row in web_log.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using Xunit;

namespace ObvoDex.Tests;

[Collection("api")]
public class ArranqueTests(Api api)
{
    [Fact]
    public async Task Arranca_con_el_comando_del_README_y_publica_swagger()
    {
        // Listening on port 0 makes the operating system pick a free port. The listener is stopped
        // right away so the launched app can bind to that port.
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        var puerto = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        // --no-build runs the already compiled project, with the repository root as the working
        // directory so the src path resolves.
        var psi = new ProcessStartInfo("dotnet", "run --no-build --project src") { WorkingDirectory = Api.Raiz() };
        psi.Environment["ASPNETCORE_URLS"] = $"http://127.0.0.1:{puerto}";
        using var proceso = Process.Start(psi)!;
        try
        {
            using var http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{puerto}") };
            HttpResponseMessage? ui = null;
            // Polls up to 120 times with 500 ms waits, about a minute, while connections are
            // refused. If every attempt fails, ui stays null and the assertion below throws.
            for (int i = 0; i < 120 && ui == null; i++)
            {
                try { ui = await http.GetAsync("/swagger/index.html"); }
                catch (HttpRequestException) { await Task.Delay(500); }
            }
            Assert.Equal(HttpStatusCode.OK, ui!.StatusCode);
            var doc = JsonDocument.Parse(await http.GetStringAsync("/swagger/v1/swagger.json")).RootElement;
            Assert.Equal("bearer", doc.GetProperty("components").GetProperty("securitySchemes").GetProperty("Bearer").GetProperty("scheme").GetString());
            // Paths are compared in lower case, so casing differences between the document and the
            // expected list don't matter.
            var rutas = doc.GetProperty("paths").EnumerateObject().Select(p => p.Name.ToLowerInvariant()).ToList();
            foreach (var r in new[] { "/api/productos", "/WeatherForecast", "/api/auth/login", "/api/auth/logout",
                                      "/api/auth/solicitar-reset", "/api/auth/reset-password", "/api/ventas/comprobante",
                                      "/api/ventas/pdf/{token}", "/api/ventas/recibo", "/api/ventas/ctacte" })
                Assert.Contains(r.ToLowerInvariant(), rutas);
        }
        finally { proceso.Kill(true); }
    }

    [Fact]
    public async Task WeatherForecast_pide_sesion()
    {
        Assert.Equal(HttpStatusCode.Unauthorized, (await api.Cliente().GetAsync("/WeatherForecast")).StatusCode);
        var json = await api.Cliente(api.Sesion("cliente", "C1")).GetStringAsync("/WeatherForecast");
        // The endpoint must return a JSON array of five items.
        Assert.Equal(5, JsonDocument.Parse(json).RootElement.GetArrayLength());
    }

    [Fact]
    public async Task Imagenes_salen_de_la_carpeta_configurada()
    {
        // The file is written straight into the fixture's folder. A name that isn't there must
        // give 404.
        File.WriteAllBytes(Path.Combine(api.Imagenes, "foto.jpg"), [1, 2, 3]);
        Assert.Equal([1, 2, 3], await api.Cliente().GetByteArrayAsync("/imagenes/foto.jpg"));
        Assert.Equal(HttpStatusCode.NotFound, (await api.Cliente().GetAsync("/imagenes/otra.jpg")).StatusCode);
    }

    [Fact]
    public async Task Un_pedido_que_escribe_deja_su_fila_en_web_log()
    {
        // A random marca in the query makes the route unique, so the web_log row can be found by
        // its ruta alone.
        var ruta = "/api/ventas/items-varios?marca=" + Guid.NewGuid().ToString("N");
        await api.Cliente(api.Sesion("usuario", "7")).PostAsync(ruta, new StringContent("{}", System.Text.Encoding.UTF8, "application/json"));
        // The row must record the session's tipo and codigo and the HTTP method, joined as
        // "usuario|7|POST".
        Assert.Equal("usuario|7|POST", api.Sql("SELECT CONCAT(tipo, '|', codigo, '|', metodo) FROM web_log WHERE ruta = @p0", ruta));
    }
}
