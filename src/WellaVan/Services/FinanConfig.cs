namespace WellaVan.Services;

/// <summary>Configuración de financiación: recargos por mora.</summary>
public class FinanConfig
{
    public bool RecargoActivo { get; set; }
    public decimal RecargoTasaDefecto { get; set; }
    /// <summary>Gracia en períodos.</summary>
    public decimal RecargoGraciaDefecto { get; set; }
    /// <summary>P = la promesa no cobra, C = cobra desde que se creó la promesa.</summary>
    public string RecargoPromesa { get; set; } = "";
    /// <summary>P = período íntegro, si no proporcional.</summary>
    public string RecargoCalculo { get; set; } = "";
}
