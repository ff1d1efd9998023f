/*
 * Builds and runs the web host as a Windows service. It registers controllers with a global
 * SesionFilter, Swagger with a bearer security scheme, a CORS policy allowing any origin, header
 * and method, and the application services. It then sets up the pipeline in this order: CORS,
 * optional image files, Swagger JSON and UI, authorization, controllers. Singletons are shared by
 * all requests for the life of the process, and scoped services are created once per request.
 */
using WellaVan.Services;
using System.Net;

// The content root is the executable's folder because a Windows service starts with the system
// directory as its working directory, which would misplace appsettings and relative paths.
var builder = WebApplication.CreateBuilder(new WebApplicationOptions
{
    Args = args,
    ContentRootPath = AppContext.BaseDirectory
});
builder.Host.UseWindowsService();

// Controllers
builder.Services.AddControllers(o =>
{
    o.Filters.Add<WellaVan.Services.SesionFilter>();
});

builder.Services.AddSingleton<WellaVan.Services.SesionesService>();
builder.Services.AddSingleton<WellaVan.Services.AccesoService>();

// Swagger / OpenAPI
builder.Services.AddEndpointsApiExplorer();
builder.Services.AddSwaggerGen(c =>
{
    c.AddSecurityDefinition(
        "Bearer",
        new Microsoft.OpenApi.Models.OpenApiSecurityScheme
        {
            Name = "Authorization",
            Type = Microsoft.OpenApi.Models.SecuritySchemeType.Http,
            Scheme = "bearer",
            In = Microsoft.OpenApi.Models.ParameterLocation.Header,
            Description = "Pegá el token que devuelve /api/auth/login",
        }
    );
    // The requirement references the Bearer definition by Id, so the UI sends the pasted token
    // with every operation; the Id must match the name given above.
    c.AddSecurityRequirement(
        new Microsoft.OpenApi.Models.OpenApiSecurityRequirement
        {
            {
                new Microsoft.OpenApi.Models.OpenApiSecurityScheme
                {
                    Reference = new Microsoft.OpenApi.Models.OpenApiReference
                    {
                        Type = Microsoft.OpenApi.Models.ReferenceType.SecurityScheme,
                        Id = "Bearer",
                    },
                },
                Array.Empty<string>()
            },
        }
    );
});

// CORS
builder.Services.AddCors(options =>
{
    options.AddPolicy(
        "WebPolicy",
        policy =>
        {
            policy.AllowAnyOrigin().AllowAnyHeader().AllowAnyMethod();
        }
    );
});

// DI
builder.Services.AddSingleton<DatabaseService>();
builder.Services.AddSingleton<AfipWsaaService>();
builder.Services.AddSingleton<AfipWsfeService>();
builder.Services.AddSingleton<AfipPadronService>();
builder.Services.AddSingleton<HostingFtpService>();
// A singleton such as PushService or PagosService cannot take one of these scoped services as a
// constructor dependency without holding it for the whole process lifetime.
builder.Services.AddScoped<ComprobantesService>();
builder.Services.AddScoped<ImpresionService>();
builder.Services.AddScoped<ComprobantesWebService>();
builder.Services.AddScoped<CobrosService>();
builder.Services.AddScoped<EntregasService>();
builder.Services.AddScoped<ComprasService>();
builder.Services.AddScoped<SaldosService>();
builder.Services.AddScoped<MatrizService>();
builder.Services.AddScoped<OrganizadorService>();
builder.Services.AddScoped<InformesService>();
builder.Services.AddScoped<CajaService>();
builder.Services.AddScoped<ChequesService>();
builder.Services.AddScoped<ServicioTecnicoService>();
builder.Services.AddSingleton<PushService>();
builder.Services.AddScoped<LogisticaService>();
builder.Services.AddScoped<PreferenciasService>();
builder.Services.AddSingleton<PagosService>();

var app = builder.Build();

// Middlewares base
app.UseCors("WebPolicy");

// Imágenes
var rutaImg = builder.Configuration["Imagenes:Ruta"];
// Image serving is decided once at startup: a blank or nonexistent Imagenes:Ruta adds no handler,
// and a folder created later is not served until restart.
if (!string.IsNullOrWhiteSpace(rutaImg) && Directory.Exists(rutaImg))
{
    app.UseStaticFiles(
        new StaticFileOptions
        {
            FileProvider = new Microsoft.Extensions.FileProviders.PhysicalFileProvider(rutaImg),
            RequestPath = "/imagenes",
        }
    );
}

// Swagger en todos los entornos
// Prefijo de empresa para Swagger (localmente = "" para soportar localhost e IPs)
var prefijoEmpresa =
    app.Environment.IsProduction() || app.Environment.IsDevelopment()
        ? ""
        : "/" + app.Environment.EnvironmentName.ToLowerInvariant();

// For an environment named Demo the prefix is /demo, so requests whose host is a name get Servers
// set to /demo, while localhost and IP-literal hosts keep the default server list.
app.UseSwagger(c =>
{
    c.PreSerializeFilters.Add(
        (doc, req) =>
        {
            var host = req.Host.Host;
            bool esLocal =
                host == "localhost"
                || System.Net.IPAddress.TryParse(host, out _);
            if (prefijoEmpresa != "" && !esLocal)
            {
                doc.Servers = new List<Microsoft.OpenApi.Models.OpenApiServer>
                {
                    new() { Url = prefijoEmpresa },
                };
            }
        }
    );
});
app.UseSwaggerUI(c =>
{
    c.SwaggerEndpoint("v1/swagger.json", "Telsalix API");
});

// Auth (IMPORTANTE para que [Authorize]/[AllowAnonymous] funcionen)
app.UseAuthorization();

// Controllers
app.MapControllers();

// Blocks until the host stops, which under the service manager is when the service is stopped.
app.Run();

// (CS8803) Top-level statements solo pueden aparecer al comienzo del archivo, así que lo declaramos en la última línea
internal partial class Program { }
