// VendorApi: a small working stand-in of the vendor's web API, for running the program here. It is
// not the vendor's service. It follows ../../../shared/API.md (the calls the program sends and the
// replies it reads) and keeps users, balances, plans and proxies in memory, seeded from data.json
// at start. Every reply is computed from that state: a login issues a random token, a purchase
// charges the balance and adds proxies with fresh IPs, ports and credentials, a change of IP gives
// a new IP, and so on. Nothing is written back to disk; a restart begins again from the seed.
// IPs handed out come from the documentation ranges (192.0.2.0/24, 198.51.100.0/24,
// 203.0.113.0/24, 2001:db8::/32), so they never point at a real host.
//
// Start: dotnet run --project stubs/VendorApi -- --urls http://127.0.0.1:5080

using System.Net;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;

var builder = WebApplication.CreateBuilder(args);
if (string.IsNullOrEmpty(builder.Configuration["urls"]))
{
    builder.WebHost.UseUrls("http://127.0.0.1:5080");
}
// Vietnamese text and quotes go out as they are rather than as \uXXXX escapes.
builder.Services.ConfigureHttpJsonOptions(o =>
    o.SerializerOptions.Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping);

var app = builder.Build();
var store = Store.Load(Path.Combine(AppContext.BaseDirectory, "data.json"));

// Every call but login and version needs "Authorization: Bearer <token>" with a token from login.
app.Use(async (ctx, next) =>
{
    string path = (ctx.Request.Path.Value ?? "").TrimEnd('/');
    if (path.Equals("/auth/login", StringComparison.OrdinalIgnoreCase)
        || path.Equals("/app/version", StringComparison.OrdinalIgnoreCase))
    {
        await next();
        return;
    }

    User? user;
    lock (store.Gate)
    {
        user = store.UserByHeader(ctx.Request.Headers.Authorization.ToString());
    }
    if (user == null)
    {
        await Api.Fail(401, "Phiên đăng nhập không hợp lệ hoặc đã hết hạn. Vui lòng đăng nhập lại.")
            .ExecuteAsync(ctx);
        return;
    }

    ctx.Items["user"] = user;
    await next();
});

app.MapPost("/auth/login", async (HttpContext ctx) =>
{
    var body = await Api.ReadBody(ctx.Request);
    string username = body == null ? "" : Json.Str(body.Value, "username") ?? "";
    string password = body == null ? "" : Json.Str(body.Value, "password") ?? "";
    lock (store.Gate)
    {
        return store.Login(username.Trim(), password);
    }
});

app.MapGet("/user/me", (HttpContext ctx) =>
{
    var user = Api.UserOf(ctx);
    lock (store.Gate)
    {
        return Results.Json(new
        {
            status = "success",
            data = new { username = user.Username, balance = user.Balance }
        });
    }
});

app.MapGet("/app/version", () =>
    Results.Json(new { version = store.App.Version, downloadUrl = store.App.DownloadUrl }));

app.MapGet("/proxy/{type}/running", (string type, HttpContext ctx) =>
{
    lock (store.Gate)
    {
        return store.List(Api.UserOf(ctx), type, expiring: false);
    }
});

app.MapGet("/proxy/{type}/expiring", (string type, HttpContext ctx) =>
{
    lock (store.Gate)
    {
        return store.List(Api.UserOf(ctx), type, expiring: true);
    }
});

app.MapGet("/proxy/{type}/detail/{uId}", (string type, string uId, HttpContext ctx) =>
{
    lock (store.Gate)
    {
        return store.Detail(Api.UserOf(ctx), type, uId);
    }
});

app.MapGet("/proxy/{type}/plans", (string type, string? planCode) =>
{
    lock (store.Gate)
    {
        return store.PlanList(type, planCode);
    }
});

// A POST whose body must be a JSON object: 400 without one, else `act` under the store's lock.
// A handler that takes only the HttpContext names its return type, so that it is not taken for a
// RequestDelegate whose result is dropped.
async Task<IResult> WithBody(HttpContext ctx, Func<User, JsonElement, IResult> act)
{
    var body = await Api.ReadBody(ctx.Request);
    if (body == null)
    {
        return Api.Fail(400, "Dữ liệu gửi lên không hợp lệ.");
    }
    lock (store.Gate)
    {
        return act(Api.UserOf(ctx), body.Value);
    }
}

app.MapPost("/proxy/{type}/create", (string type, HttpContext ctx) => WithBody(ctx, (user, body) =>
    type == "dan-cu-xoay-ip" ? store.CreateRotating(user, body) : store.Create(user, type, body)));

app.MapPost("/proxy/{type}/actions", (string type, HttpContext ctx) =>
    WithBody(ctx, (user, body) => store.Action(user, type, body)));

app.MapPost("/proxy/write-note", Task<IResult> (HttpContext ctx) =>
    WithBody(ctx, (user, body) => store.Action(user, null, body)));

app.MapPost("/proxy/change-protocol", Task<IResult> (HttpContext ctx) =>
    WithBody(ctx, (user, body) => store.ChangeProtocol(user, body)));

app.MapFallback(() => Api.Fail(404, "Không có đường dẫn này."));

app.Run();

/// <summary>Small helpers shared by the endpoints.</summary>
static class Api
{
    public static IResult Fail(int statusCode, string message)
    {
        return Results.Json(new { status = "error", message, error = message }, statusCode: statusCode);
    }

    public static User UserOf(HttpContext ctx)
    {
        return (User)ctx.Items["user"]!;
    }

    /// <summary>The JSON object in the request body, or null when the body is not a JSON object.</summary>
    public static async Task<JsonElement?> ReadBody(HttpRequest request)
    {
        try
        {
            using var doc = await JsonDocument.ParseAsync(request.Body);
            if (doc.RootElement.ValueKind != JsonValueKind.Object)
            {
                return null;
            }
            return doc.RootElement.Clone();
        }
        catch (JsonException)
        {
            return null;
        }
    }
}

/// <summary>
/// Reads request fields by name without regard to case ("uId" and "uid" are the same field), and
/// takes numbers and booleans whether they come as JSON values or as strings.
/// </summary>
static class Json
{
    public static JsonElement? Get(JsonElement? obj, params string[] names)
    {
        if (obj == null || obj.Value.ValueKind != JsonValueKind.Object)
        {
            return null;
        }
        foreach (string name in names)
        {
            foreach (var prop in obj.Value.EnumerateObject())
            {
                if (string.Equals(prop.Name, name, StringComparison.OrdinalIgnoreCase)
                    && prop.Value.ValueKind != JsonValueKind.Null)
                {
                    return prop.Value;
                }
            }
        }
        return null;
    }

    public static string? Str(JsonElement? obj, params string[] names)
    {
        var value = Get(obj, names);
        if (value == null)
        {
            return null;
        }
        return value.Value.ValueKind == JsonValueKind.String ? value.Value.GetString() : value.Value.GetRawText();
    }

    public static int? Int(JsonElement? obj, params string[] names)
    {
        var value = Get(obj, names);
        if (value == null)
        {
            return null;
        }
        if (value.Value.ValueKind == JsonValueKind.Number && value.Value.TryGetInt32(out int number))
        {
            return number;
        }
        if (value.Value.ValueKind == JsonValueKind.String && int.TryParse(value.Value.GetString(), out number))
        {
            return number;
        }
        return null;
    }

    public static bool? Bool(JsonElement? obj, params string[] names)
    {
        var value = Get(obj, names);
        if (value == null)
        {
            return null;
        }
        return value.Value.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            JsonValueKind.String when bool.TryParse(value.Value.GetString(), out bool flag) => flag,
            JsonValueKind.Number => value.Value.GetRawText() != "0",
            _ => null
        };
    }
}

/// <summary>All the state of the stand-in, and the work each call does on it.</summary>
class Store
{
    const string Rotating = "dan-cu-xoay-ip";

    static readonly string[] Products =
    {
        "datacenter-private-ipv4", "datacenter-highspeed-ipv4", "datacenter-private-ipv6", "dan-cu-viet-nam",
        "dan-cu-ip-tinh", "rotating-datacenter", "backconnect-residential", Rotating
    };

    static readonly Dictionary<string, int> PeriodDays = new()
    {
        ["daily"] = 1, ["threeDays"] = 3, ["weekly"] = 7, ["monthly"] = 30, ["twoMonths"] = 60,
        ["threeMonths"] = 90, ["sixMonths"] = 180
    };

    public readonly object Gate = new();
    public AppInfo App = new();
    List<User> users = new();
    List<Country> countries = new();
    List<Plan> plans = new();
    List<ProxyRec> proxies = new();
    readonly Dictionary<string, string> tokens = new();

    public static Store Load(string path)
    {
        var options = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
            ReadCommentHandling = JsonCommentHandling.Skip,
            AllowTrailingCommas = true
        };
        var seed = JsonSerializer.Deserialize<Seed>(File.ReadAllText(path), options)
                   ?? throw new InvalidDataException("data.json is empty.");
        var store = new Store
        {
            App = seed.App,
            users = seed.Users,
            countries = seed.Countries,
            plans = seed.Plans
        };

        var now = DateTime.UtcNow;
        foreach (var s in seed.Proxies)
        {
            var plan = store.plans.First(p => p.PlanCode == s.PlanCode && p.Product == s.Product);
            // Seeded proxies draw their IPs and credentials from a random source fixed by the uId,
            // so they stay the same from one start to the next.
            var random = new Random(StableSeed(s.UId));
            var proxy = store.NewProxy(s.Owner ?? store.users[0].Username, plan, s.Protocol ?? "both",
                s.Country ?? plan.Countries.FirstOrDefault() ?? "", s.Location ?? "", random, s.UId);
            proxy.CreatedAt = now.AddDays(-(plan.Days > 0 ? plan.Days : 30) + s.DaysLeft);
            proxy.DateEnd = now.AddDays(s.DaysLeft);
            proxy.Note = s.Note ?? "";
            proxy.AutoRenew = s.AutoRenew;
            proxy.SetTimeAutoChangeIP = s.SetTimeAutoChangeIP;
            proxy.WhiteListIp = s.WhiteListIp ?? new List<string>();
            if (proxy.Product == Rotating)
            {
                proxy.OrderGb = s.OrderGb;
                proxy.UsedGb = s.UsedGb;
                proxy.Price = (plan.Price ?? 0) * (int)Math.Ceiling(s.OrderGb);
            }
            store.proxies.Add(proxy);
        }
        return store;
    }

    // ---- account ----

    public IResult Login(string username, string password)
    {
        if (username == "" || password == "")
        {
            return Api.Fail(401, "Vui lòng nhập tên đăng nhập và mật khẩu.");
        }
        var user = users.FirstOrDefault(u => u.Username.Equals(username, StringComparison.OrdinalIgnoreCase));
        if (user == null || user.Password != password)
        {
            return Api.Fail(401, "Sai tên đăng nhập hoặc mật khẩu.");
        }

        string token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
        tokens[token] = user.Username;
        return Results.Json(new
        {
            status = "success",
            message = "Đăng nhập thành công.",
            accessToken = token,
            user = new { username = user.Username, balance = user.Balance }
        });
    }

    public User? UserByHeader(string header)
    {
        const string scheme = "Bearer ";
        if (!header.StartsWith(scheme, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }
        string token = header.Substring(scheme.Length).Trim();
        return tokens.TryGetValue(token, out string? name) ? users.FirstOrDefault(u => u.Username == name) : null;
    }

    // ---- lists and details ----

    public IResult List(User user, string type, bool expiring)
    {
        if (!Products.Contains(type))
        {
            return Api.Fail(404, "Không có loại proxy này.");
        }

        // Expiring: still active and ending within 3 days. Running: ending later than that,
        // except for rotating residential packages, whose only list is "running" (API.md), so it
        // holds every active package. Proxies whose end date has passed appear in neither list.
        var now = DateTime.UtcNow;
        var limit = now.AddDays(3);
        var rows = proxies
            .Where(p => p.Owner == user.Username && p.Product == type && p.DateEnd > now)
            .Where(p => expiring ? p.DateEnd <= limit : p.DateEnd > limit || type == Rotating)
            .OrderBy(p => p.DateEnd)
            .ToList();
        rows.ForEach(AutoRotate);

        if (type == Rotating)
        {
            return Results.Json(new
            {
                status = "success",
                statusCode = 200,
                message = $"{rows.Count} proxy",
                proxies = rows.Select(RotatingItem)
            });
        }
        return Results.Json(new
        {
            status = "success",
            data = new { proxies = rows.Select(ProxyJson), meta = new { total = rows.Count } }
        });
    }

    public IResult Detail(User user, string type, string uId)
    {
        var proxy = Find(user, uId, type);
        if (proxy == null)
        {
            return Api.Fail(404, "Không tìm thấy proxy.");
        }
        AutoRotate(proxy);

        if (type == Rotating)
        {
            return Results.Json(new
            {
                status = "success",
                statusCode = 200,
                message = "OK",
                percentUsed = proxy.OrderGb > 0 ? Math.Round(proxy.UsedGb * 100 / proxy.OrderGb, 1) : 0,
                proxy = RotatingInfo(proxy),
                countries = PlanOf(proxy).Countries.Select(RotatingCountry)
            });
        }
        return Results.Json(new { status = "success", data = ProxyJson(proxy) });
    }

    // ---- plans and purchases ----

    public IResult PlanList(string type, string? planCode)
    {
        if (type != "datacenter" && !Products.Contains(type))
        {
            return Api.Fail(404, "Không có loại proxy này.");
        }
        var list = plans
            .Where(p => p.Product == type || (type == "datacenter" && p.Product.StartsWith("datacenter-")))
            .Where(p => string.IsNullOrEmpty(planCode) || p.PlanCode.Equals(planCode, StringComparison.OrdinalIgnoreCase))
            .ToList();

        if (type == Rotating)
        {
            var plan = list.FirstOrDefault();
            if (plan == null)
            {
                return Api.Fail(404, "Không có gói nào.");
            }
            return Results.Json(new
            {
                status = "success",
                planCode = plan.PlanCode,
                price = plan.Price,
                countries = plan.Countries.Select(RotatingCountry)
            });
        }

        if (type.StartsWith("datacenter") || type == "dan-cu-ip-tinh")
        {
            return Results.Json(new
            {
                status = "success",
                quantityPlans = list.Count,
                plans = list.Select(p => new
                {
                    planCode = p.PlanCode,
                    typeIp = p.TypeIp,
                    ipVersion = p.IpVersion,
                    prices = p.Prices,
                    countries = p.Countries.Select(CountryByCode).Where(c => c != null)
                        .Select(c => new { id = c!.Id, code = c.Code, name = c.Name })
                })
            });
        }

        return Results.Json(new
        {
            status = "success",
            quantityPlans = list.Count,
            plans = list.Select(p => new
            {
                planCode = p.PlanCode,
                minTimeChangeBySecond = p.MinTimeChangeBySecond,
                prices = new
                {
                    daily = p.Prices.GetValueOrDefault("daily"),
                    weekly = p.Prices.GetValueOrDefault("weekly"),
                    monthly = p.Prices.GetValueOrDefault("monthly")
                },
                protocols = p.Protocols,
                cities = p.Cities.Select(c => new { location = c.Location, name = c.Name })
            })
        });
    }

    public IResult Create(User user, string type, JsonElement body)
    {
        if (!Products.Contains(type) && type != "datacenter")
        {
            return Api.Fail(404, "Không có loại proxy này.");
        }

        // A datacenter purchase may come to any datacenter segment; the plan decides the product.
        string code = Json.Str(body, "plan_code", "planCode") ?? "";
        var plan = plans.FirstOrDefault(p => p.PlanCode.Equals(code, StringComparison.OrdinalIgnoreCase)
            && (p.Product == type || (type.StartsWith("datacenter") && p.Product.StartsWith("datacenter-"))));
        if (plan == null || plan.Product == Rotating)
        {
            return Api.Fail(400, $"Gói \"{code}\" không tồn tại.");
        }

        string period = Json.Str(body, "period") ?? "daily";
        int? price = plan.Prices.GetValueOrDefault(period);
        if (price == null || !PeriodDays.TryGetValue(period, out int days))
        {
            return Api.Fail(400, $"Gói {plan.PlanCode} không bán theo kỳ \"{period}\".");
        }

        int quantity = Json.Int(body, "quantity") ?? 1;
        if (quantity < 1 || quantity > 100)
        {
            return Api.Fail(400, "Số lượng phải từ 1 đến 100.");
        }

        string? protocol = ProtocolOf(Json.Str(body, "protocol"), plan);
        if (protocol == null)
        {
            return Api.Fail(400, "Giao thức không được hỗ trợ.");
        }

        string country = (Json.Str(body, "country") ?? "").ToUpperInvariant();
        if (plan.Countries.Count > 0)
        {
            if (country == "")
            {
                country = plan.Countries[0];
            }
            else if (!plan.Countries.Contains(country))
            {
                return Api.Fail(400, $"Gói {plan.PlanCode} không có quốc gia \"{country}\".");
            }
        }

        long cost = (long)price.Value * quantity;
        if (user.Balance < cost)
        {
            return Api.Fail(400, $"Số dư không đủ: cần {cost:N0} đ, hiện có {user.Balance:N0} đ.");
        }
        user.Balance -= cost;

        string network = Json.Str(body, "network") ?? "";
        var made = new List<ProxyRec>();
        for (int i = 0; i < quantity; i++)
        {
            var proxy = NewProxy(user.Username, plan, protocol, country, network, Random.Shared, null);
            proxy.DateEnd = proxy.CreatedAt.AddDays(days);
            proxies.Add(proxy);
            made.Add(proxy);
        }

        return Results.Json(new
        {
            status = "success",
            message = $"Đã mua {quantity} proxy, trừ {cost:N0} đ.",
            balance = user.Balance,
            proxies = made.Select(ProxyJson)
        });
    }

    public IResult CreateRotating(User user, JsonElement body)
    {
        string code = Json.Str(body, "plan_code", "planCode") ?? "";
        var plan = plans.FirstOrDefault(p => p.Product == Rotating
            && (code == "" || p.PlanCode.Equals(code, StringComparison.OrdinalIgnoreCase)));
        if (plan == null || plan.Price == null)
        {
            return Api.Fail(400, $"Gói \"{code}\" không tồn tại.");
        }

        string country = (Json.Str(body, "country") ?? "").ToUpperInvariant();
        if (country == "")
        {
            return Api.Fail(400, "Vui lòng chọn quốc gia.");
        }
        if (!plan.Countries.Contains(country))
        {
            return Api.Fail(400, $"Không có quốc gia \"{country}\".");
        }
        string city = Json.Str(body, "city") ?? "";
        if (city != "" && !HasCity(country, city))
        {
            return Api.Fail(400, $"Không có thành phố \"{city}\" ở {country}.");
        }

        int quantity = Json.Int(body, "quantity") ?? 1;
        if (quantity < 1 || quantity > 100)
        {
            return Api.Fail(400, "Dung lượng phải từ 1 đến 100 GB.");
        }
        string? protocol = ProtocolOf(Json.Str(body, "type_proxy", "protocol"), plan);
        if (protocol == null)
        {
            return Api.Fail(400, "Giao thức không được hỗ trợ.");
        }
        int duration = Json.Int(body, "duration") ?? 0;
        if (duration < 0 || duration > 1440)
        {
            return Api.Fail(400, "Thời gian giữ IP phải từ 0 đến 1440 phút.");
        }

        long cost = (long)plan.Price.Value * quantity;
        if (user.Balance < cost)
        {
            return Api.Fail(400, $"Số dư không đủ: cần {cost:N0} đ, hiện có {user.Balance:N0} đ.");
        }
        user.Balance -= cost;

        // The package itself answers on both ports; the protocol chosen here is the one of the
        // first login credential.
        var proxy = NewProxy(user.Username, plan, "both", country, city, Random.Shared, null);
        proxy.DateEnd = proxy.CreatedAt.AddDays(plan.Days > 0 ? plan.Days : 30);
        proxy.OrderGb = quantity;
        proxy.Price = (int)cost;
        proxy.Note = Json.Str(body, "note") ?? "";
        if (protocol == "socks5")
        {
            proxy.LoginCredentials[0] = $"{proxy.Ip}:{proxy.PortSocks5}:{proxy.Username}:{proxy.Password}";
        }
        proxies.Add(proxy);

        return Results.Json(new
        {
            status = "success",
            message = $"Đã tạo gói {quantity} GB, trừ {cost:N0} đ.",
            balance = user.Balance,
            proxy = RotatingItem(proxy)
        });
    }

    // ---- actions on one proxy ----

    /// <summary>
    /// One entry for the actions of /proxy/{type}/actions and /proxy/write-note (type null): the
    /// kind comes from "actionType" (settings, changeIP) or "action" (setAutoRenew, renew, note,
    /// changeInfoLogin).
    /// </summary>
    public IResult Action(User user, string? type, JsonElement body)
    {
        if (type != null && !Products.Contains(type))
        {
            return Api.Fail(404, "Không có loại proxy này.");
        }
        string kind = Json.Str(body, "actionType") ?? Json.Str(body, "action") ?? "";
        if (type == null && kind != "note")
        {
            return Api.Fail(400, "Đường dẫn này chỉ nhận ghi chú.");
        }

        var proxy = Find(user, Json.Str(body, "uId") ?? "", type);
        if (proxy == null)
        {
            return Api.Fail(404, "Không tìm thấy proxy.");
        }

        switch (kind.ToLowerInvariant())
        {
            case "settings":
                return Settings(proxy, body);
            case "changeip":
                return ChangeIp(proxy, body);
            case "setautorenew":
                bool? autoRenew = Json.Bool(body, "auto_renew", "autoRenew");
                if (autoRenew == null)
                {
                    return Api.Fail(400, "Thiếu giá trị auto_renew.");
                }
                proxy.AutoRenew = autoRenew.Value;
                return Results.Json(new
                {
                    status = "success",
                    message = proxy.AutoRenew ? "Đã bật tự động gia hạn." : "Đã tắt tự động gia hạn.",
                    uId = proxy.UId,
                    autoRenew = proxy.AutoRenew
                });
            case "renew":
                return Renew(user, proxy, body);
            case "note":
                proxy.Note = Json.Str(body, "arg") ?? "";
                return Results.Json(new { status = "success", message = "Đã lưu ghi chú.", uId = proxy.UId, note = proxy.Note });
            case "changeinfologin":
                if (proxy.Product != Rotating)
                {
                    return Api.Fail(400, "Chỉ gói dân cư xoay có thông tin đăng nhập theo phiên.");
                }
                return ChangeInfoLogin(proxy, body);
            default:
                return Api.Fail(400, $"Không hỗ trợ thao tác \"{kind}\".");
        }
    }

    IResult Settings(ProxyRec proxy, JsonElement body)
    {
        // Everything is checked before anything is changed.
        var data = Json.Get(body, "data");
        string userPass = Json.Str(data, "userPass") ?? "";
        var whiteList = new List<string>();
        if (data != null)
        {
            foreach (string entry in (Json.Str(data, "whiteList") ?? "").Split(',', ';', ' ', '\n'))
            {
                string ip = entry.Trim();
                if (ip == "")
                {
                    continue;
                }
                // IPAddress.TryParse also takes short forms such as "1.2.3"; an IPv4 entry must
                // have its four parts.
                if (!IPAddress.TryParse(ip, out var address)
                    || (address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork && ip.Split('.').Length != 4))
                {
                    return Api.Fail(400, $"IP whitelist không hợp lệ: {ip}");
                }
                whiteList.Add(ip);
            }
            int colon = userPass.IndexOf(':');
            if (userPass != "" && (colon <= 0 || colon == userPass.Length - 1 || userPass.Contains(' ')))
            {
                return Api.Fail(400, "User:pass phải có dạng tên:mật khẩu.");
            }
            if (userPass == "" && whiteList.Count == 0)
            {
                return Api.Fail(400, "Cần bật xác thực user:pass hoặc whitelist IP.");
            }
        }

        var changeIp = Json.Get(body, "changeIP");
        bool autoChange = Json.Bool(changeIp, "autoChangeIP") ?? false;
        int seconds = Json.Int(changeIp, "setTimeAutoChangeIP") ?? 0;
        if (changeIp != null)
        {
            if (seconds < 0 || seconds > 1800)
            {
                return Api.Fail(400, "Thời gian phải từ 0 đến 1800 giây.");
            }
            if (autoChange && seconds < Math.Max(1, proxy.TimeChangeAllowInSeconds))
            {
                return Api.Fail(400, $"Thời gian tự đổi IP tối thiểu là {Math.Max(1, proxy.TimeChangeAllowInSeconds)} giây.");
            }
        }

        if (data != null)
        {
            proxy.UserPassAuth = userPass != "";
            if (proxy.UserPassAuth)
            {
                int colon = userPass.IndexOf(':');
                proxy.Username = userPass.Substring(0, colon);
                proxy.Password = userPass.Substring(colon + 1);
            }
            proxy.WhiteListIp = whiteList;
        }
        if (changeIp != null)
        {
            proxy.SetTimeAutoChangeIP = autoChange ? seconds : 0;
        }

        return Results.Json(new
        {
            status = "success",
            message = "Đã cập nhật cài đặt proxy.",
            info = new
            {
                username = proxy.UserPassAuth ? proxy.Username : null,
                password = proxy.UserPassAuth ? proxy.Password : null,
                whiteListIp = proxy.WhiteListIp
            },
            proxy = new
            {
                setTimeAutoChangeIP = proxy.SetTimeAutoChangeIP,
                timeChangeAllowInSeconds = proxy.TimeChangeAllowInSeconds
            }
        });
    }

    IResult ChangeIp(ProxyRec proxy, JsonElement body)
    {
        if (proxy.Product == Rotating)
        {
            return Api.Fail(400, "Gói dân cư xoay đổi IP bằng cách tạo thông tin đăng nhập mới.");
        }
        double wait = proxy.TimeChangeAllowInSeconds - (DateTime.UtcNow - proxy.LastIpChange).TotalSeconds;
        if (wait > 0)
        {
            return Api.Fail(400, $"Vui lòng đợi {Math.Ceiling(wait)} giây nữa để đổi IP.");
        }

        string location = Json.Str(Json.Get(body, "data"), "location") ?? "";
        if (location != "")
        {
            proxy.Location = location;
        }
        NewIp(proxy, Random.Shared);
        return Results.Json(new { status = "success", message = "Đổi IP thành công.", proxy = ProxyJson(proxy) });
    }

    IResult Renew(User user, ProxyRec proxy, JsonElement body)
    {
        var plan = PlanOf(proxy);
        string period = Json.Str(body, "period") ?? "";
        int? price = plan.Prices.GetValueOrDefault(period);
        if (price == null || !PeriodDays.TryGetValue(period, out int days))
        {
            return Api.Fail(400, $"Gói {plan.PlanCode} không gia hạn theo kỳ \"{period}\".");
        }
        if (user.Balance < price.Value)
        {
            return Api.Fail(400, $"Số dư không đủ: cần {price.Value:N0} đ, hiện có {user.Balance:N0} đ.");
        }

        user.Balance -= price.Value;
        var now = DateTime.UtcNow;
        proxy.DateEnd = (proxy.DateEnd > now ? proxy.DateEnd : now).AddDays(days);
        return Results.Json(new
        {
            status = "success",
            message = $"Đã gia hạn {days} ngày, trừ {price.Value:N0} đ.",
            balance = user.Balance,
            proxy = ProxyJson(proxy)
        });
    }

    /// <summary>
    /// Makes new login credentials for a rotating residential package. Two request shapes are in
    /// use: {uId, countryCode, cityCode, quantity, protocol, stickIpInMinutes} and
    /// {uid, country, city, protocol, stickIp}. Each credential is ip:port:user:pass on a fresh
    /// IP and port; user and pass stay those of the package, which is how the program ties a
    /// credential back to its package.
    /// </summary>
    IResult ChangeInfoLogin(ProxyRec proxy, JsonElement body)
    {
        var now = DateTime.UtcNow;
        if (proxy.DateEnd <= now)
        {
            return Api.Fail(400, "Gói đã hết hạn.");
        }
        if (proxy.OrderGb - proxy.UsedGb <= 0)
        {
            return Api.Fail(400, "Gói đã dùng hết dung lượng.");
        }

        string country = (Json.Str(body, "countryCode", "country") ?? "").ToUpperInvariant();
        string city = Json.Str(body, "cityCode", "city") ?? "";
        if (country != "" && !PlanOf(proxy).Countries.Contains(country))
        {
            return Api.Fail(400, $"Không có quốc gia \"{country}\".");
        }
        if (city != "" && country != "" && !HasCity(country, city))
        {
            return Api.Fail(400, $"Không có thành phố \"{city}\" ở {country}.");
        }
        int quantity = Json.Int(body, "quantity") ?? 1;
        if (quantity < 1 || quantity > 20)
        {
            return Api.Fail(400, "Số lượng phải từ 1 đến 20.");
        }
        string protocol = (Json.Str(body, "protocol") ?? "http").ToLowerInvariant();
        if (protocol != "http" && protocol != "socks5")
        {
            return Api.Fail(400, "Giao thức phải là HTTP hoặc SOCKS5.");
        }
        int stick = Json.Int(body, "stickIpInMinutes", "stickIp") ?? 0;
        if (stick < 0 || stick > 1440)
        {
            return Api.Fail(400, "Thời gian giữ IP phải từ 0 đến 1440 phút.");
        }

        var made = new List<string>();
        for (int i = 0; i < quantity; i++)
        {
            made.Add($"{NewIpv4(Random.Shared)}:{NewPort(Random.Shared)}:{proxy.Username}:{proxy.Password}");
        }
        proxy.InfoLogin.AddRange(made);
        proxy.Credentials.AddRange(made);
        Trim(proxy.InfoLogin);
        Trim(proxy.Credentials);

        return Results.Json(new
        {
            status = "success",
            action = "changeInfoLogin",
            message = $"Đã tạo {quantity} thông tin đăng nhập mới ({protocol.ToUpperInvariant()}, giữ IP {stick} phút).",
            infoLogin = made,
            credentials = made
        });
    }

    public IResult ChangeProtocol(User user, JsonElement body)
    {
        string protocol = (Json.Str(body, "protocol") ?? "").ToLowerInvariant();
        if (protocol != "http" && protocol != "socks5")
        {
            return Api.Fail(400, "Giao thức phải là http hoặc socks5.");
        }
        var proxy = Find(user, Json.Str(body, "uId") ?? "", null);
        if (proxy == null || proxy.Product == Rotating)
        {
            return Api.Fail(404, "Không tìm thấy proxy.");
        }

        // The proxy keeps one port, on the protocol asked for; a port it did not have is new.
        if (protocol == "http")
        {
            proxy.PortHttp = proxy.PortHttp != "" ? proxy.PortHttp : NewPort(Random.Shared);
            proxy.PortSocks5 = "";
        }
        else
        {
            proxy.PortSocks5 = proxy.PortSocks5 != "" ? proxy.PortSocks5 : NewPort(Random.Shared);
            proxy.PortHttp = "";
        }

        // Ports go out as JSON strings: the program reads this reply with System.Text.Json into
        // string properties.
        return Results.Json(new
        {
            status = "success",
            statusCode = 200,
            protocol,
            proxy = new
            {
                ip = proxy.Ip,
                portHttp = proxy.PortHttp,
                portSocks5 = proxy.PortSocks5,
                username = proxy.Username,
                password = proxy.Password,
                note = proxy.Note,
                autoRenew = proxy.AutoRenew
            }
        });
    }

    // ---- building and finding proxies ----

    ProxyRec NewProxy(string owner, Plan plan, string protocol, string country, string location, Random random, string? uId)
    {
        var now = DateTime.UtcNow;
        var proxy = new ProxyRec
        {
            UId = uId ?? NewToken(random, 12),
            Owner = owner,
            Product = plan.Product,
            PlanCode = plan.PlanCode,
            ResourceId = "r-" + NewToken(random, 10),
            IpVersion = plan.IpVersion ?? "4",
            Country = country,
            Location = location,
            Username = "u" + NewToken(random, 7),
            Password = NewToken(random, 12),
            TimeChangeAllowInSeconds = plan.MinTimeChangeBySecond,
            CreatedAt = now,
            DateEnd = now
        };
        NewIp(proxy, random);
        // The first manual change of IP is allowed at once.
        proxy.LastIpChange = now.AddSeconds(-proxy.TimeChangeAllowInSeconds);
        proxy.InternalIp = proxy.IpVersion == "6" ? NewIpv4(random) : "";
        proxy.PortHttp = protocol == "socks5" ? "" : NewPort(random);
        proxy.PortSocks5 = protocol == "http" ? "" : NewPort(random);
        if (plan.Product == Rotating)
        {
            proxy.LoginCredentials.Add($"{proxy.Ip}:{proxy.PortHttp}:{proxy.Username}:{proxy.Password}");
        }
        return proxy;
    }

    /// <summary>Gives the proxy a new IP, different from the one it had.</summary>
    static void NewIp(ProxyRec proxy, Random random)
    {
        string old = proxy.Ip;
        while (proxy.Ip == old)
        {
            proxy.Ip = proxy.IpVersion == "6" ? NewIpv6(random) : NewIpv4(random);
        }
        proxy.LastIpChange = DateTime.UtcNow;
    }

    /// <summary>
    /// A proxy with automatic change on gets a new IP once its interval has passed since the last
    /// change; this is done when the proxy is read, not on a timer.
    /// </summary>
    static void AutoRotate(ProxyRec proxy)
    {
        if (proxy.SetTimeAutoChangeIP > 0
            && (DateTime.UtcNow - proxy.LastIpChange).TotalSeconds >= proxy.SetTimeAutoChangeIP)
        {
            NewIp(proxy, Random.Shared);
        }
    }

    ProxyRec? Find(User user, string uId, string? type)
    {
        return proxies.FirstOrDefault(p => p.UId == uId && p.Owner == user.Username && (type == null || p.Product == type));
    }

    Plan PlanOf(ProxyRec proxy)
    {
        return plans.First(p => p.PlanCode == proxy.PlanCode && p.Product == proxy.Product);
    }

    Country? CountryByCode(string code)
    {
        return countries.FirstOrDefault(c => c.Code.Equals(code, StringComparison.OrdinalIgnoreCase));
    }

    bool HasCity(string country, string city)
    {
        return CountryByCode(country)?.Cities.Any(c => c.Code.Equals(city, StringComparison.OrdinalIgnoreCase)) == true;
    }

    /// <summary>"http", "socks5" or "both"; empty means the plan's protocols; null when not offered.</summary>
    static string? ProtocolOf(string? asked, Plan plan)
    {
        string value = (asked ?? "").Trim().ToLowerInvariant();
        bool http = value.Contains("http");
        bool socks = value.Contains("socks");
        if (value == "" || value == "both" || (http && socks))
        {
            http = plan.Protocols.Count == 0 || plan.Protocols.Contains("http");
            socks = plan.Protocols.Count == 0 || plan.Protocols.Contains("socks5");
        }
        else if ((http && !plan.Protocols.Contains("http") && plan.Protocols.Count > 0)
                 || (socks && !plan.Protocols.Contains("socks5") && plan.Protocols.Count > 0)
                 || (!http && !socks))
        {
            return null;
        }
        return http && socks ? "both" : socks ? "socks5" : "http";
    }

    // ---- reply shapes ----

    static object ProxyJson(ProxyRec p)
    {
        return new
        {
            uId = p.UId,
            ip = p.Ip,
            internalIp = p.InternalIp,
            ipVersion = p.IpVersion,
            portHttp = p.PortHttp,
            portSocks5 = p.PortSocks5,
            username = p.Username,
            password = p.Password,
            note = p.Note,
            autoRenew = p.AutoRenew,
            type = p.Product,
            resourceId = p.ResourceId,
            country = p.Country,
            setTimeAutoChangeIP = p.SetTimeAutoChangeIP,
            timeChangeAllowInSeconds = p.TimeChangeAllowInSeconds,
            whiteListIp = p.WhiteListIp,
            dateEnd = Iso(p.DateEnd)
        };
    }

    /// <summary>ManageRoationResidentalProxyModel.ProxyItem.</summary>
    static object RotatingItem(ProxyRec p)
    {
        return new
        {
            uId = p.UId,
            resourceId = p.ResourceId,
            fullCredential = p.LoginCredentials.FirstOrDefault() ?? "",
            hostIp = p.Ip,
            portHttp = p.PortHttp,
            portSocks5 = p.PortSocks5,
            username = p.Username,
            password = p.Password,
            orderBandwidth = p.OrderGb,
            usedBandwidth = p.UsedGb,
            remainingBandwidth = Math.Round(p.OrderGb - p.UsedGb, 2),
            loginCredentials = p.LoginCredentials,
            infoLoginCredentials = p.InfoLogin,
            credentials = p.Credentials,
            createdAt = Iso(p.CreatedAt),
            dateEnd = Iso(p.DateEnd),
            price = p.Price,
            note = p.Note,
            country = p.Country
        };
    }

    /// <summary>ManageRoationResidentalProxyModel.ProxyInfo.</summary>
    static object RotatingInfo(ProxyRec p)
    {
        return new
        {
            uId = p.UId,
            resourceId = p.ResourceId,
            planCode = p.PlanCode,
            ipHostname = p.Ip,
            portHttp = p.PortHttp,
            portSocks5 = p.PortSocks5,
            username = p.Username,
            password = p.Password,
            orderBandwidth = p.OrderGb,
            usedBandwidth = p.UsedGb,
            remainingBandwidth = Math.Round(p.OrderGb - p.UsedGb, 2),
            loginCredentials = p.LoginCredentials,
            additionalCredentials = p.Credentials,
            whitelists = p.WhiteListIp,
            note = p.Note,
            price = p.Price,
            createdAt = Iso(p.CreatedAt),
            dateEnd = Iso(p.DateEnd)
        };
    }

    /// <summary>ManageRoationResidentalProxyModel.CountryInfo.</summary>
    object RotatingCountry(string code)
    {
        var c = CountryByCode(code) ?? new Country { Code = code, Name = code };
        string prefix = "country-" + c.Code.ToLowerInvariant();
        return new
        {
            code = c.Code,
            name = c.Name,
            prefixCountry = prefix,
            cities = new
            {
                prefix = prefix + "-city",
                options = c.Cities.Select(x => new
                {
                    code = x.Code,
                    name = x.Name,
                    prefixCity = "city-" + x.Code.ToLowerInvariant()
                })
            }
        };
    }

    static string Iso(DateTime time)
    {
        return time.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'");
    }

    // ---- random values ----

    static string NewIpv4(Random random)
    {
        string[] nets = { "192.0.2", "198.51.100", "203.0.113" };
        return $"{nets[random.Next(nets.Length)]}.{random.Next(1, 255)}";
    }

    static string NewIpv6(Random random)
    {
        return $"2001:db8:{random.Next(0x10000):x}:{random.Next(0x10000):x}::{random.Next(1, 0x10000):x}";
    }

    static string NewPort(Random random)
    {
        return random.Next(10000, 60000).ToString();
    }

    static string NewToken(Random random, int length)
    {
        const string letters = "abcdefghijkmnpqrstuvwxyz23456789";
        var chars = new char[length];
        for (int i = 0; i < length; i++)
        {
            chars[i] = letters[random.Next(letters.Length)];
        }
        return new string(chars);
    }

    static int StableSeed(string text)
    {
        int hash = 17;
        foreach (char c in text)
        {
            hash = unchecked(hash * 31 + c);
        }
        return hash;
    }

    static void Trim(List<string> list)
    {
        if (list.Count > 100)
        {
            list.RemoveRange(0, list.Count - 100);
        }
    }
}

// ---- state and seed types ----

class User
{
    public string Username { get; set; } = "";
    public string Password { get; set; } = "";
    public long Balance { get; set; }
}

class AppInfo
{
    public string Version { get; set; } = "1.2.0";
    public string DownloadUrl { get; set; } = "";
}

class Country
{
    public int Id { get; set; }
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    public List<City> Cities { get; set; } = new();
}

class City
{
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
}

class PlanCity
{
    public string Location { get; set; } = "";
    public string Name { get; set; } = "";
}

class Plan
{
    public string Product { get; set; } = "";
    public string PlanCode { get; set; } = "";
    public string? TypeIp { get; set; }
    public string? IpVersion { get; set; }
    public int MinTimeChangeBySecond { get; set; }
    /// <summary>Price in VND by period name (daily, weekly, monthly, ...); a period not sold is absent.</summary>
    public Dictionary<string, int?> Prices { get; set; } = new();
    /// <summary>Rotating residential only: price in VND per GB, for a package of Days days.</summary>
    public int? Price { get; set; }
    public int Days { get; set; }
    public List<string> Protocols { get; set; } = new();
    public List<PlanCity> Cities { get; set; } = new();
    /// <summary>Country codes offered, looked up in the seed's country list.</summary>
    public List<string> Countries { get; set; } = new();
}

class ProxyRec
{
    public string UId = "", Owner = "", Product = "", PlanCode = "", ResourceId = "";
    public string Ip = "", InternalIp = "", IpVersion = "4", PortHttp = "", PortSocks5 = "";
    public string Username = "", Password = "", Note = "", Country = "", Location = "";
    public bool AutoRenew;
    public bool UserPassAuth = true;
    public int SetTimeAutoChangeIP, TimeChangeAllowInSeconds;
    public List<string> WhiteListIp = new();
    public DateTime CreatedAt, DateEnd, LastIpChange;
    // Rotating residential packages only.
    public int Price;
    public double OrderGb, UsedGb;
    public List<string> LoginCredentials = new(), InfoLogin = new(), Credentials = new();
}

class SeedProxy
{
    public string UId { get; set; } = "";
    public string Product { get; set; } = "";
    public string PlanCode { get; set; } = "";
    public string? Owner { get; set; }
    public string? Country { get; set; }
    public string? Location { get; set; }
    public string? Protocol { get; set; }
    /// <summary>Days from start until the end date; under 3 puts the proxy in the expiring list.</summary>
    public double DaysLeft { get; set; }
    public string? Note { get; set; }
    public bool AutoRenew { get; set; }
    public int SetTimeAutoChangeIP { get; set; }
    public List<string>? WhiteListIp { get; set; }
    public double OrderGb { get; set; }
    public double UsedGb { get; set; }
}

class Seed
{
    public AppInfo App { get; set; } = new();
    public List<User> Users { get; set; } = new();
    public List<Country> Countries { get; set; } = new();
    public List<Plan> Plans { get; set; } = new();
    public List<SeedProxy> Proxies { get; set; } = new();
}
