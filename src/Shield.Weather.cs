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
        string resultText;
        try
        {
            var serializer = new System.Web.Script.Serialization.JavaScriptSerializer();
            dynamic geoData = serializer.DeserializeObject(await web.GetStringAsync(
                "https://geocoding-api.open-meteo.com/v1/search?count=1&language=pt&name=" + Uri.EscapeDataString(city)));
            // Only the first match is used, and no match throws into the catch.
            dynamic geoResult = geoData["results"][0];
            // InvariantCulture keeps coordinates with a decimal point, such as -23.5, under
            // cultures that use commas.
            string forecastUrl = string.Format(System.Globalization.CultureInfo.InvariantCulture,
                "https://api.open-meteo.com/v1/forecast?latitude={0}&longitude={1}&current=temperature_2m,weather_code",
                geoResult["latitude"], geoResult["longitude"]);
            dynamic forecastData = serializer.DeserializeObject(await web.GetStringAsync(forecastUrl));
            dynamic currentWeather = forecastData["current"];
            int weatherCode = currentWeather["weather_code"];
            // Code ranges map to labels, for example 61 → Chuva, 80 → Pancadas and 95 → Trovoadas.
            string cond = weatherCode == 0 ? "Limpo" : weatherCode <= 3 ? "Nuvens" : weatherCode <= 48 ? "Névoa" : weatherCode <= 67 ? "Chuva" :
                          weatherCode <= 77 ? "Neve" : weatherCode <= 82 ? "Pancadas" : weatherCode <= 86 ? "Neve" : "Trovoadas";
            resultText = geoResult["name"] + "\n" + currentWeather["temperature_2m"] + " °C · " + cond + "\nOpen-Meteo";
        }
        catch (Exception ex) { resultText = "Clima indisponível"; Settings.Log("Clima " + ex.GetType().Name); }
        // The result is kept only if no later call has changed cityKey, and it is written to
        // weather, not to target.
        if (cityKey == city) { weatherResult = resultText; if (weather != null) weather.Text = resultText; }
    }
}
