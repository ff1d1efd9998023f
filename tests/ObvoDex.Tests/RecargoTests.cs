using WellaVan.Services;
using Xunit;

namespace ObvoDex.Tests;

public class RecargoTests
{
    static readonly DateTime Vence = new(2026, 1, 1);

    static decimal Recargo(FinanConfig cfg, DateTime fecha, decimal tasa = 2, decimal activacion = 0, decimal pagado = 0,
                           DateTime? promesa = null, DateTime? creada = null, decimal aplicado = 0)
        => RecargoCalc.Calcular(cfg, 1000, pagado, Vence, fecha, tasa, activacion, "S", promesa, creada, aplicado, out _);

    static FinanConfig Config(string calculo = "P", string promesa = "P")
        => new() { RecargoActivo = true, RecargoTasaDefecto = 2, RecargoGraciaDefecto = 1, RecargoCalculo = calculo, RecargoPromesa = promesa };

    [Fact]
    public void Recargo_por_periodos_tasa_y_gracia()
    {
        var dia20 = Vence.AddDays(20);
        // 20 días semanales: 3 períodos íntegros al 2 % de 1000; proporcional 2,857 períodos.
        Assert.Equal(60m, RecargoCalc.Calcular(Config(), 1000, 0, Vence, dia20, 2, 0, "S", null, null, 0, out var dias));
        Assert.Equal(20, dias);
        Assert.Equal(57m, Recargo(Config(calculo: ""), dia20));
        Assert.Equal(0m, Recargo(new FinanConfig { RecargoActivo = false, RecargoTasaDefecto = 2 }, dia20));
        Assert.Equal(0m, Recargo(Config(), Vence));
        Assert.Equal(0m, Recargo(Config(), dia20, pagado: 1000));
        // Sin tasa propia rige la de defecto con su gracia (1 período): 6 días no llegan.
        Assert.Equal(0m, Recargo(Config(), Vence.AddDays(6), tasa: 0));
        Assert.Equal(20m, Recargo(Config(), Vence.AddDays(7), tasa: 0));
        // Con tasa propia queda su activación, aunque sea 0.
        Assert.Equal(30m, Recargo(Config(), Vence.AddDays(6), tasa: 3));
        // Se descuenta lo ya aplicado, sin dar nunca un crédito.
        Assert.Equal(10m, Recargo(Config(), dia20, aplicado: 50));
        Assert.Equal(0m, Recargo(Config(), dia20, aplicado: 70));
    }

    [Fact]
    public void Promesa_de_pago()
    {
        var promesa = Vence.AddDays(25);
        Assert.Equal(0m, Recargo(Config(promesa: "P"), Vence.AddDays(20), promesa: promesa));
        // Pasada la promesa cuenta todo el atraso.
        Assert.Equal(80m, Recargo(Config(promesa: "P"), Vence.AddDays(26), promesa: promesa));
        // C: recarga desde que se creó la promesa (9 días → 2 períodos).
        Assert.Equal(40m, RecargoCalc.Calcular(Config(promesa: "C"), 1000, 0, Vence, Vence.AddDays(20), 2, 0, "S",
                                               promesa, Vence.AddDays(9), 0, out var dias));
        Assert.Equal(9, dias);
    }
}
