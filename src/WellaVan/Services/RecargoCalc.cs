namespace WellaVan.Services;

/// <summary>
/// Motor de cálculo de recargos por mora.
/// </summary>
public static class RecargoCalc
{
    /// <summary>D=1, S=7, Q=15, resto = 30.</summary>
    public static int DiasPorPeriodo(string frecuencia) =>
        (frecuencia ?? "").Trim().ToUpperInvariant() switch
        {
            "D" => 1,
            "S" => 7,
            "Q" => 15,
            _ => 30
        };

    /// <summary>
    /// Recargo que corresponde a un vencimiento, según la configuración,
    /// descontando lo ya aplicado (<paramref name="aplicado"/>). 0 si no corresponde.
    /// <paramref name="diasAtraso"/> sale con el cálculo.
    /// </summary>
    public static decimal Calcular(FinanConfig cfg, decimal monto, decimal pagado,
        DateTime vencimiento, DateTime fecha, decimal tasa, decimal activacion,
        string frecuencia, DateTime? promesaFecha, DateTime? promesaCreada,
        decimal aplicado, out int diasAtraso)
    {
        diasAtraso = 0;
        if (!cfg.RecargoActivo) return 0m;

        // Tasa y gracia pueden venir del cliente o ir por defecto.
        if (tasa <= 0)
        {
            tasa = cfg.RecargoTasaDefecto;
            // The grace period is replaced only when the rate falls back to the default. A client
            // with its own rate keeps its own activation value, even zero.
            activacion = cfg.RecargoGraciaDefecto;
        }
        if (tasa <= 0) return 0m;

        var venc = vencimiento.Date;
        var referencia = fecha.Date;
        if (venc >= referencia) return 0m;

        var pendiente = monto - pagado;
        if (pendiente <= 0) return 0m;

        var dias = (int)(referencia - venc).TotalDays;

        // Promesa de pago: si el vencimiento cae dentro de la promesa no cobra,
        // o recarga desde la fecha en que se creó la promesa.
        if (promesaFecha is not null && venc <= promesaFecha.Value.Date
            && referencia <= promesaFecha.Value.Date)
        {
            // The promise only applies while the reference date is still on or before the promised
            // date. Once that date passes, the full delay counts again.
            if (cfg.RecargoPromesa == "P") return 0m;
            if (cfg.RecargoPromesa == "C" && promesaCreada is not null)
                dias = Math.Max(0, (int)(promesaCreada.Value.Date - venc).TotalDays);
        }
        // This reports the promise-adjusted days, even when a later check returns 0.
        diasAtraso = dias;

        if (dias <= 0) return 0m;

        // Example: 20 days with weekly frequency gives 20/7 ≈ 2.857 periods. In "P" mode this
        // rounds up to 3, so 1000 pending at rate 2 gives 1000 × 2 / 100 × 3 = 60.
        var periodos = (decimal)dias / DiasPorPeriodo(frecuencia);
        // Activation is compared in periods, not days. With activation 1 and weekly frequency, 6
        // days of delay gives 0.857 periods and no charge.
        if (periodos < activacion) return 0m;          // gracia: no activado
        if (cfg.RecargoCalculo == "P")                 // período íntegro
            periodos = Math.Ceiling(periodos);

        var recargo = pendiente * tasa / 100m * periodos;

        // Se descuenta lo ya aplicado en recargos anteriores.
        var adicional = Math.Round(recargo - aplicado, 0, MidpointRounding.AwayFromZero);
        // If more has already been applied than the recalculated charge, this returns 0 and never
        // a negative credit. The result is rounded to whole units, half away from zero.
        return adicional > 0 ? adicional : 0m;
    }
}
