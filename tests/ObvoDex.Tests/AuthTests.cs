/*
 * Covers login, logout, password reset by mail, and the SesionFilter checks for session type, web
 * admin and per-option permissions. The constructor runs before every test: it deletes and
 * reinserts a fixed set of users, vendors, clients, a price list and a balance, and sets the
 * config_web flags back to 1. Some tests change shared schema by dropping a column or the
 * sesiones_web table, and they restore it in finally blocks. Filtro runs SesionFilter directly on
 * a hand-built authorization context instead of going through an HTTP request.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Abstractions;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using WellaVan.Services;
using Xunit;

namespace ObvoDex.Tests;

[Collection("api")]
public class AuthTests
{
    readonly Api _api;

    public AuthTests(Api api)
    {
        _api = api;
        // Deleting first lets the same rows be inserted again for every test without duplicates.
        // The final UPDATE undoes the flags that Login_rechazado turns off.
        api.Sql("""
            DELETE FROM usuarios WHERE codigo IN (901, 902);
            DELETE FROM vendedores WHERE codigo IN ('V91', 'V92');
            DELETE FROM clientes WHERE codigo IN ('C91', 'C92');
            DELETE FROM cliensaldos WHERE codigo = 'C91';
            DELETE FROM listas WHERE codigo = 3;
            INSERT INTO usuarios (codigo, nombre, password_web, permiso_web, opcion22, edita_precio, emite) VALUES
                (901, 'ana', 'clave1', 1, 1, 1, 1), (902, 'beto', 'clave2', 0, 0, 0, 0);
            INSERT INTO vendedores (codigo, descrip, password_web, emite) VALUES ('V91', 'Vera', 'vclave', 1), ('V92', 'Vito', 'v2', 0);
            INSERT INTO listas (codigo, descrip) VALUES (3, 'Mayorista');
            INSERT INTO clientes (codigo, descrip, email, password_web, lista, nivel, vendedor) VALUES
                ('C91', 'Cliente Uno', 'uno@cliente.example', 'cclave', 3, 2, 'V91'),
                ('C92', 'Cliente Dos', NULL, 'x', 0, 1, 'V91');
            INSERT INTO cliensaldos (codigo, facturado, saldo) VALUES ('C91', 0, 1500);
            UPDATE config_web SET permite_clientes = 1, login_habilitado = 1, permite_vendedores = 1;
            """);
    }

    async Task<JsonElement> Login(string login, string password)
    {
        var r = await _api.Cliente().PostAsJsonAsync("/api/auth/login", new { login, password });
        // The body is parsed whatever the status code, so both accepted and rejected logins can be
        // inspected.
        return JsonDocument.Parse(await r.Content.ReadAsStringAsync()).RootElement;
    }

    static string Texto(JsonElement e, string campo) => e.GetProperty(campo).ToString();

    [Fact]
    public async Task Login_de_usuario_vendedor_y_cliente()
    {
        var u = await Login("ana", "clave1");
        Assert.True(u.GetProperty("ok").GetBoolean());
        // For a usuario login, vendedorCodigo and usuarioCodigo are both the user's own code, 901.
        Assert.Equal(["usuario", "Telsalix", "901", "ana", "901", "True", "True", "True", "False"],
            new[] { "tipo", "empresa", "vendedorCodigo", "vendedorNombre", "usuarioCodigo", "puedeConfigWeb", "puedeEditarPrecio", "puedeEmitir", "puedeLogistica" }.Select(k => Texto(u, k)));
        // Un usuario llega a api/ventas (falta la letra: 400); un cliente no (403).
        var ruta = "/api/ventas/proximo-numero?nCom=1";
        Assert.Equal(HttpStatusCode.BadRequest, (await _api.Cliente(u.GetProperty("token").GetString()).GetAsync(ruta)).StatusCode);

        var v = await Login("V91", "vclave");
        // A vendedor login reports usuarioCodigo 0.
        Assert.Equal(["vendedor", "V91", "Vera", "0", "True"],
            new[] { "tipo", "vendedorCodigo", "vendedorNombre", "usuarioCodigo", "puedeEmitir" }.Select(k => Texto(v, k)));
        // Both clients seeded with vendedor V91 are listed, in code order.
        Assert.Equal("[\"C91\",\"C92\"]", Texto(v, "clientesAsignados"));

        // A client may log in with its code or with its email.
        foreach (var login in new[] { "C91", "uno@cliente.example" })
        {
            var c = await Login(login, "cclave");
            Assert.Equal(["cliente", "C91", "Cliente Uno", "1500", "3", "Mayorista", "2", "V91", "Vera"],
                new[] { "tipo", "codigoCliente", "razonSocial", "saldo", "listaPrecios", "listaNombre", "nubeNivel", "vendedorCodigo", "vendedorNombre" }
                    .Select(k => Texto(c, k).Replace(".00", "")));
            Assert.True(c.GetProperty("idCliente").GetInt32() > 0);
            Assert.Equal(HttpStatusCode.Forbidden, (await _api.Cliente(c.GetProperty("token").GetString()).GetAsync(ruta)).StatusCode);
        }
    }

    [Fact]
    public async Task Login_rechazado()
    {
        // A body without a password is a 400 and not a failed login.
        Assert.Equal(HttpStatusCode.BadRequest, (await _api.Cliente().PostAsJsonAsync("/api/auth/login", new { login = "ana" })).StatusCode);
        var mal = await Login("ana", "otra");
        Assert.False(mal.GetProperty("ok").GetBoolean());
        // A wrong password gives ok false and no error message, just like an unknown login.
        Assert.False(mal.TryGetProperty("error", out _));
        Assert.False((await Login("nadie", "x")).GetProperty("ok").GetBoolean());
        Assert.Contains("no tiene habilitado el ingreso", Texto(await Login("beto", "clave2"), "error"));

        // With login_habilitado at 0, a client gets "desactivado". After permite_clientes is also
        // set to 0, while login_habilitado is still 0, the client gets "modo catálogo" instead,
        // and ana as usuario still logs in.
        _api.Sql("UPDATE config_web SET login_habilitado = 0");
        Assert.Contains("desactivado", Texto(await Login("C91", "cclave"), "error"));
        _api.Sql("UPDATE config_web SET permite_clientes = 0, permite_vendedores = 0");
        Assert.Contains("modo catálogo", Texto(await Login("C91", "cclave"), "error"));
        Assert.Contains("modalidad contratada", Texto(await Login("V91", "vclave"), "error"));
        Assert.True((await Login("ana", "clave1")).GetProperty("ok").GetBoolean());
        // Sin la columna de la modalidad, los vendedores siguen sin acceso.
        _api.Sql("ALTER TABLE config_web DROP COLUMN permite_vendedores");
        try { Assert.Contains("modalidad contratada", Texto(await Login("V91", "vclave"), "error")); }
        finally { _api.Sql("ALTER TABLE config_web ADD permite_vendedores bit"); }
    }

    [Fact]
    public async Task Sin_la_tabla_sesiones_web()
    {
        var token = _api.Sesion("usuario", "901");
        // The schema is read before the DROP so the finally block can run that file's CREATE TABLE
        // sesiones_web statement again. The regex uses a lazy match up to the first ");" in
        // Singleline mode.
        var esquema = File.ReadAllText(Path.Combine(Api.Raiz(), "src", "schema.sql"));
        _api.Sql("DROP TABLE sesiones_web");
        try
        {
            // Both a new login and a request carrying an existing token must name the missing
            // table, and the request also gets 401.
            Assert.Contains("tabla sesiones_web", Texto(await Login("ana", "clave1"), "error"));
            var r = await _api.Cliente(token).GetAsync("/WeatherForecast");
            Assert.Equal(HttpStatusCode.Unauthorized, r.StatusCode);
            Assert.Contains("tabla sesiones_web", await r.Content.ReadAsStringAsync());
        }
        finally { _api.Sql(Regex.Match(esquema, @"CREATE TABLE sesiones_web \(.*?\);", RegexOptions.Singleline).Value); }
    }

    [Fact]
    public async Task Logout_revoca_el_token()
    {
        var token = (await Login("ana", "clave1")).GetProperty("token").GetString();
        var cliente = _api.Cliente(token);
        Assert.Equal(HttpStatusCode.OK, (await cliente.GetAsync("/WeatherForecast")).StatusCode);
        // After logout the same token, which worked a moment before, is refused with 401.
        Assert.Equal(HttpStatusCode.OK, (await cliente.PostAsync("/api/auth/logout", null)).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await cliente.GetAsync("/WeatherForecast")).StatusCode);
    }

    [Fact]
    public async Task Reset_de_contraseña_por_mail()
    {
        // Counting mails first means only those sent during this test are examined. Assert.Single
        // then proves that the request for an unknown email sent nothing.
        var antes = Api.Correos().Count;
        var r = await _api.Cliente().PostAsJsonAsync("/api/auth/solicitar-reset",
            new { email = "uno@cliente.example", empresa = "Tienda" });
        Assert.Equal(HttpStatusCode.OK, r.StatusCode);
        await _api.Cliente().PostAsJsonAsync("/api/auth/solicitar-reset", new { email = "nadie@cliente.example" });
        var nuevos = Api.Correos().Skip(antes).ToList();
        var mail = Assert.Single(nuevos);
        Assert.Contains("To: uno@cliente.example", mail);
        Assert.Contains("Subject: Recuperar contraseña - Tienda", mail);
        // The link is built from Web:FrontendUrl, set in Api, followed by a 32-character lowercase
        // hex token.
        var token = Regex.Match(mail, @"https://tienda\.example/\?token=([0-9a-f]{32})").Groups[1].Value;
        Assert.NotEqual("", token);

        var reset = new { token, password = "nueva" };
        Assert.Equal(HttpStatusCode.OK, (await _api.Cliente().PostAsJsonAsync("/api/auth/reset-password", reset)).StatusCode);
        Assert.True((await Login("C91", "nueva")).GetProperty("ok").GetBoolean());
        Assert.False((await Login("C91", "cclave")).GetProperty("ok").GetBoolean());
        // A token that has already been used gives 400. Right after, an expired token inserted
        // directly into reset_tokens also gives 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await _api.Cliente().PostAsJsonAsync("/api/auth/reset-password", reset)).StatusCode);

        _api.Sql("INSERT INTO reset_tokens (email, token, vence, usado) VALUES ('uno@cliente.example', 'vencido', DATEADD(minute, -1, GETDATE()), 0)");
        Assert.Equal(HttpStatusCode.BadRequest,
            (await _api.Cliente().PostAsJsonAsync("/api/auth/reset-password", new { token = "vencido", password = "x" })).StatusCode);
    }

    /// <summary>
    /// Returns the status code of the ObjectResult the filter sets, or null when the filter lets
    /// the request through. The attributes go in as EndpointMetadata, and ActivatorUtilities builds
    /// SesionFilter from the app's services.
    /// </summary>
    int? Filtro(string? token, params object[] atributos)
    {
        var http = new DefaultHttpContext { RequestServices = _api.Services };
        if (token != null) http.Request.Headers.Authorization = "Bearer " + token;
        var accion = new ActionDescriptor { EndpointMetadata = atributos.ToList() };
        var ctx = new AuthorizationFilterContext(new ActionContext(http, new RouteData(), accion), new List<IFilterMetadata>());
        ActivatorUtilities.CreateInstance<SesionFilter>(_api.Services).OnAuthorization(ctx);
        return (ctx.Result as ObjectResult)?.StatusCode;
    }

    [Fact]
    public void Filtro_de_sesion_tipos_admin_y_opciones()
    {
        string ana = _api.Sesion("usuario", "901"), beto = _api.Sesion("usuario", "902"),
               vera = _api.Sesion("vendedor", "V91"), vito = _api.Sesion("vendedor", "V92"), cliente = _api.Sesion("cliente", "C91");
        Assert.Equal(401, Filtro(null));
        Assert.Equal(401, Filtro("no-existe"));
        Assert.Null(Filtro(cliente, new SoloTiposAttribute("cliente")));
        // A client passes a filter limited to "cliente" and gets 403 from one limited to usuario
        // and vendedor.
        Assert.Equal(403, Filtro(cliente, new SoloTiposAttribute("usuario", "vendedor")));

        var admin = new SoloAdminWebAttribute();
        // Only ana, whose row has permiso_web 1, passes the admin check. beto gets 403, and so
        // does the vendedor vera.
        Assert.Equal([null, 403, 403], new[] { ana, beto, vera }.Select(t => Filtro(t, admin)));
        var emite = new SoloOpcionAttribute("emite");
        // ana and vera, seeded with emite 1, pass. beto and vito, with emite 0, and the client all
        // get 403.
        Assert.Equal([null, 403, null, 403, 403], new[] { ana, beto, vera, vito, cliente }.Select(t => Filtro(t, emite)));
        // An option name carrying "] = 1 OR [" must still get 403, even though ana has both emite
        // and opcion22 set to 1.
        Assert.Equal(403, Filtro(ana, new SoloOpcionAttribute("emite] = 1 OR [opcion22")));

        // Una sesión vencida o revocada no pasa; una usada hace más de una hora se estira.
        _api.Sql("UPDATE sesiones_web SET vence = DATEADD(minute, -1, GETDATE()) WHERE token = @p0", beto);
        Assert.Equal(401, Filtro(beto));
        _api.Sql("UPDATE sesiones_web SET revocada = 1 WHERE token = @p0", vito);
        Assert.Equal(401, Filtro(vito));
        // ana's session expires tomorrow but was last used two hours ago. After the filter lets it
        // through, its vence must be more than 29 days ahead, so the check itself moved the expiry
        // forward.
        _api.Sql("UPDATE sesiones_web SET vence = DATEADD(day, 1, GETDATE()), ultimo_uso = DATEADD(hour, -2, GETDATE()) WHERE token = @p0", ana);
        Assert.Null(Filtro(ana));
        Assert.Equal(1, _api.Sql("SELECT COUNT(*) FROM sesiones_web WHERE token = @p0 AND vence > DATEADD(day, 29, GETDATE())", ana));
    }
}
