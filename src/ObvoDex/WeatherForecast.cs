/*
 * Holds a dated reading; TemperatureF is computed on each read and truncates, so 20 C gives 32 +
 * 35 = 67.
 */
namespace ObvoDex
{
    public class WeatherForecast
    {
        public DateOnly Date { get; set; }

        public int TemperatureC { get; set; }

        public int TemperatureF => 32 + (int)(TemperatureC / 0.5556);

        public string? Summary { get; set; }
    }
}
