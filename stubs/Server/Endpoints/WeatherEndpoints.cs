// Stand-in for the outside weather source (which can't be had): answers the app's WeatherService with
// the bare weather JSON it parses, computed from the query. The place comes from the adcode, else the
// city, else the caller's address; the readings follow from the place and the hour; forecast, hourly,
// minutely, indices and the extended fields come only when asked.
namespace StubServer.Endpoints;

public static class WeatherEndpoints
{
    private sealed record Place(string Adcode, string Province, string City, string District);

    private static readonly Place[] Places =
    [
        new("110101", "北京市", "北京市", "东城区"),
        new("310101", "上海市", "上海市", "黄浦区"),
        new("440106", "广东省", "广州市", "天河区"),
        new("330106", "浙江省", "杭州市", "西湖区"),
    ];

    private static readonly string[] Skies = ["晴", "多云", "阴", "小雨"];

    public static void MapWeatherEndpoints(this WebApplication app)
    {
        app.MapGet("/api/weather", (HttpContext context, string? city, string? adcode, bool? extended, bool? forecast, bool? hourly, bool? minutely, bool? indices) =>
        {
            Place? place;
            if (!string.IsNullOrWhiteSpace(adcode))
            {
                place = Places.FirstOrDefault(p => p.Adcode == adcode.Trim());
                if (place is null)
                    return Results.Json(new { error = $"Unknown adcode {adcode}." }, statusCode: 404);
            }
            else if (!string.IsNullOrWhiteSpace(city))
            {
                var name = city.Trim();
                place = Places.FirstOrDefault(p => p.City.StartsWith(name) || p.District.StartsWith(name)) ?? new Place("", "", name, name);
            }
            else
            {
                // By the caller's address: the same address always lands on the same place.
                var address = context.Connection.RemoteIpAddress?.GetAddressBytes() ?? [0];
                place = Places[address.Sum(b => b) % Places.Length];
            }

            var now = DateTime.Now;
            var random = new Random($"{place.City}{place.District}{now:yyyyMMddHH}".Aggregate(17, (h, c) => h * 31 + c));
            var sky = Skies[random.Next(Skies.Length)];
            var temperature = random.Next(-5, 35);
            var body = new Dictionary<string, object>
            {
                ["province"] = place.Province,
                ["city"] = place.City,
                ["district"] = place.District,
                ["weather"] = sky,
                ["temperature"] = temperature,
                ["humidity"] = random.Next(20, 95),
                ["report_time"] = now.ToString("yyyy-MM-dd HH:mm:ss"),
            };
            if (place.Adcode.Length > 0)
                body["adcode"] = place.Adcode;
            if (extended == true)
            {
                body["feels_like"] = temperature + random.Next(-3, 3);
                body["wind_direction"] = new[] { "北", "东", "南", "西" }[random.Next(4)];
                body["wind_power"] = $"≤{random.Next(1, 6)}";
            }
            if (forecast == true)
                body["forecast"] = Enumerable.Range(0, 4).Select(d => new { date = now.AddDays(d).ToString("yyyy-MM-dd"), weather = Skies[random.Next(Skies.Length)], temp_max = temperature + random.Next(0, 6), temp_min = temperature - random.Next(0, 8) }).ToList();
            if (hourly == true)
                body["hourly"] = Enumerable.Range(1, 24).Select(h => new { time = now.AddHours(h).ToString("HH:00"), weather = Skies[random.Next(Skies.Length)], temperature = temperature + random.Next(-4, 4) }).ToList();
            if (minutely == true)
                body["minutely"] = Enumerable.Range(1, 12).Select(m => new { time = now.AddMinutes(m * 5).ToString("HH:mm"), precipitation = sky == "小雨" ? Math.Round(random.NextDouble(), 2) : 0 }).ToList();
            if (indices == true)
                body["indices"] = new[] { "穿衣", "紫外线", "运动" }.Select(n => new { name = n, level = random.Next(1, 5) }).ToList();
            return Results.Json(body);
        });
    }
}
