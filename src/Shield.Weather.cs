/*
 * Fetches current weather in two requests: a geocoding lookup gives the first matching place's
 * coordinates, and a forecast request with them gives temperature and weather code. The fields
 * cityKey, fetched and weatherResult cache one city's text, and they are set before the awaits so
 * that a later call can supersede this one.
 */
using System;

partial class Shield : System.Windows.Application
{
    async void FetchWeather(string city, System.Windows.Controls.TextBlock target)
    {
        // The 30-minute window counts from when the request began, so a repeat call during a fetch
        // shows the placeholder.
        if (cityKey == city && (DateTime.UtcNow - fetched).TotalMinutes < 30) { target.Text = weatherResult; return; }
        fetched = DateTime.UtcNow;
        cityKey = city;
        weatherResult = city + "…";
        target.Text = weatherResult;
        string ResultText;
        try
        {
            var Serializer = new System.Web.Script.Serialization.JavaScriptSerializer();
            dynamic GeoData = Serializer.DeserializeObject(await web.GetStringAsync(
                "https://geocoding-api.open-meteo.com/v1/search?count=1&language=pt&name=" + Uri.EscapeDataString(city)));
            // Only the first match is used, and no match throws into the catch.
            dynamic GeoResult = GeoData["results"][0];
            // InvariantCulture keeps coordinates with a decimal point, such as -23.5, under
            // cultures that use commas.
            string ForecastUrl = string.Format(System.Globalization.CultureInfo.InvariantCulture,
                "https://api.open-meteo.com/v1/forecast?latitude={0}&longitude={1}&current=temperature_2m,weather_code",
                GeoResult["latitude"], GeoResult["longitude"]);
            dynamic ForecastData = Serializer.DeserializeObject(await web.GetStringAsync(ForecastUrl));
            dynamic CurrentWeather = ForecastData["current"];
            int WeatherCode = CurrentWeather["weather_code"];
            // Code ranges map to labels, for example 61 → Chuva, 80 → Pancadas and 95 → Trovoadas.
            string cond = WeatherCode == 0 ? "Limpo" : WeatherCode <= 3 ? "Nuvens" : WeatherCode <= 48 ? "Névoa" : WeatherCode <= 67 ? "Chuva" :
                          WeatherCode <= 77 ? "Neve" : WeatherCode <= 82 ? "Pancadas" : WeatherCode <= 86 ? "Neve" : "Trovoadas";
            ResultText = GeoResult["name"] + "\n" + CurrentWeather["temperature_2m"] + " °C · " + cond + "\nOpen-Meteo";
        }
        catch (Exception ex) { ResultText = "Clima indisponível"; Settings.Log("Clima " + ex.GetType().Name); }
        // The result is kept only if no later call has changed cityKey, and it is written to
        // weather, not to target.
        if (cityKey == city) { this.weatherResult = ResultText; if (weather != null) weather.Text = ResultText; }
    }
}
