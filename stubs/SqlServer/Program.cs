// Stand-in de SQL Server (solo desarrollo y pruebas): escucha TDS en 127.0.0.1:1433 y pasa cada sentencia,
// traducida, a PostgreSQL. Al arrancar crea la base de nuevo y carga el esquema T-SQL de src/.
// Variables: SQLSERVER_PUERTO (1433), PG_PUERTO (5432), PG_BASE (telsalix), ESQUEMA (ruta al .sql).
using System.Net;
using System.Net.Sockets;
using Npgsql;
using SqlServerStandIn;

var puerto = int.Parse(Environment.GetEnvironmentVariable("SQLSERVER_PUERTO") ?? "1433");
var pgPuerto = Environment.GetEnvironmentVariable("PG_PUERTO") ?? "5432";
var baseDatos = Environment.GetEnvironmentVariable("PG_BASE") ?? "telsalix";
var esquema = Environment.GetEnvironmentVariable("ESQUEMA")
    ?? Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "..", "src", "schema.sql");
var pgServidor = $"Host=127.0.0.1;Port={pgPuerto};Username=postgres;Include Error Detail=true";

using (var cn = new NpgsqlConnection(pgServidor + ";Database=postgres"))
{
    cn.Open();
    foreach (var s in new[] { $"DROP DATABASE IF EXISTS {baseDatos} WITH (FORCE)", $"CREATE DATABASE {baseDatos}" })
        new NpgsqlCommand(s, cn).ExecuteNonQuery();
}
Sesion.Conexion = pgServidor + ";Database=" + baseDatos;
using (var cn = new NpgsqlConnection(Sesion.Conexion))
{
    cn.Open();
    new NpgsqlCommand(Sesion.Funciones, cn).ExecuteNonQuery();
}
var carga = new Sesion().Ejecutar(File.ReadAllText(esquema), new());
if (carga.Error != null) { Console.Error.WriteLine("Esquema: " + carga.Error); return 1; }

var escucha = new TcpListener(IPAddress.Loopback, puerto);
escucha.Start();
Console.WriteLine($"SQL Server stand-in en 127.0.0.1:{puerto} → PostgreSQL {pgPuerto}/{baseDatos}");
while (true)
{
    var cliente = await escucha.AcceptTcpClientAsync();
    _ = Task.Run(() => new Tds(cliente).Atender());
}
