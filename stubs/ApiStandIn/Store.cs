/*
 * Part of the API stand-in for the program's server: its in-memory state (the machines it has
 * seen, the notices, the notify sign-ups), the free-tier token it issues, and the sample offers.
 * Everything is lost when the stand-in stops.
 */
using System.Security.Cryptography;
using System.Text;

namespace ApiStandIn;

public sealed class Machine(string userId, string machineGuid, DateTimeOffset firstSeen)
{
    public string UserId { get; } = userId;
    public string MachineGuid { get; } = machineGuid;
    /// <summary>The installation code: 8 upper-case hex digits derived from the user id.</summary>
    public string ReferralCode { get; } = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(userId)))[..8];
    public DateTimeOffset FirstSeen { get; } = firstSeen;
    public int Calls { get; set; }
}

public sealed record Notice(string Id, string? Kind, Dictionary<string, (string Title, string Body)> Texts, DateTime CreatedUtc);

public sealed class Store
{
    public static readonly TimeSpan TokenLifetime = TimeSpan.FromDays(7);

    private readonly Dictionary<string, Machine> _machines = new();
    private readonly List<Notice> _notices = new();
    private readonly List<string> _signups = new();
    private readonly object _lock = new();

    public Store(DateTimeOffset start)
    {
        var t = start.UtcDateTime;
        _notices.Add(new Notice("standin-welcome", "update", new()
        {
            ["en"] = ("Welcome (stand-in notice)", "This notice comes from the local API stand-in, not from the real server."),
            ["fr"] = ("Bienvenue (annonce du stand-in)", "Cette annonce vient du stand-in local de l'API, pas du vrai serveur."),
        }, t.AddDays(-1)));
        _notices.Add(new Notice("standin-library-tip", "library", new()
        {
            ["en"] = ("Tip: keep one library per collection", "Libraries keep an index and thumbnails; open one from the Library page."),
            ["fr"] = ("Astuce : une bibliothèque par collection", "Les bibliothèques gardent un index et des miniatures ; ouvrez-en une depuis la page Bibliothèque."),
        }, t.AddHours(-2)));
    }

    /// <summary>The bearer token of the request, if any.</summary>
    public static string? Bearer(HttpRequest request)
    {
        var header = request.Headers.Authorization.ToString();
        return header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? header[7..].Trim() : null;
    }

    /// <summary>A readable, unexpired token with a subject, as this stand-in issues them.</summary>
    public static bool HasValidBearer(HttpRequest request) =>
        UnsignedJwt.Read(Bearer(request)) is { } claims && !UnsignedJwt.IsExpired(claims)
        && !string.IsNullOrWhiteSpace(UnsignedJwt.Field(claims, "sub"));

    /// <summary>Records a call from a machine; new the first time this run sees its id. A bearer's
    /// subject is kept as the user id of a machine unknown to this run (the stand-in restarted).</summary>
    public (Machine Machine, bool IsNew) SeeMachine(string machineId, string? machineGuid, string? userIdFromToken)
    {
        lock (_lock)
        {
            var isNew = !_machines.TryGetValue(machineId, out var machine);
            if (machine is null)
            {
                machine = new Machine(
                    string.IsNullOrWhiteSpace(userIdFromToken) ? "u-" + Guid.NewGuid().ToString("N")[..12] : userIdFromToken,
                    string.IsNullOrWhiteSpace(machineGuid) ? Guid.NewGuid().ToString() : machineGuid,
                    DateTimeOffset.UtcNow);
                _machines[machineId] = machine;
            }
            machine.Calls++;
            return (machine, isNew);
        }
    }

    /// <summary>An unsigned token whose claims give the free tier: no licence (lic), no feature
    /// grants (feat), no trial end (tend); fut is when this run first saw the machine.</summary>
    public string FreeTierToken(Machine machine, string machineId)
    {
        var now = DateTimeOffset.UtcNow;
        return UnsignedJwt.Write(new Dictionary<string, object>
        {
            ["sub"] = machine.UserId,
            ["mid"] = machineId,
            ["tier"] = "free",
            ["fut"] = machine.FirstSeen.ToUnixTimeSeconds(),
            ["iat"] = now.ToUnixTimeSeconds(),
            ["exp"] = now.Add(TokenLifetime).ToUnixTimeSeconds(),
        });
    }

    /// <summary>The notices created after <paramref name="sinceUtc"/>, oldest first, in the
    /// language asked for (English when the stand-in has no text in it).</summary>
    public IReadOnlyList<object> Notices(DateTime? sinceUtc, string? lang)
    {
        lock (_lock)
        {
            return _notices
                .Where(n => sinceUtc is null || n.CreatedUtc > sinceUtc.Value)
                .OrderBy(n => n.CreatedUtc)
                .Select(n =>
                {
                    var (title, body) = n.Texts.TryGetValue(lang ?? "", out var text) ? text : n.Texts["en"];
                    return (object)new { id = n.Id, kind = n.Kind, title, body, createdUtc = n.CreatedUtc.ToString("o"), actionUrl = (string?)null };
                })
                .ToList();
        }
    }

    public object AddNotice(string? kind, string title, string body)
    {
        var notice = new Notice("standin-" + Guid.NewGuid().ToString("N")[..8], kind,
            new() { ["en"] = (title, body) }, DateTime.UtcNow);
        lock (_lock) _notices.Add(notice);
        return new { id = notice.Id, createdUtc = notice.CreatedUtc.ToString("o") };
    }

    public int AddSignup(string email)
    {
        lock (_lock)
        {
            _signups.Add(email);
            return _signups.Count;
        }
    }

    /// <summary>Two sample offers in the language asked for; their expiry follows the request
    /// time. No details link: the program keeps https links only, and the stand-in serves http.</summary>
    public static IReadOnlyList<object> Offers(string? lang, DateTimeOffset now)
    {
        var fr = string.Equals(lang, "fr", StringComparison.OrdinalIgnoreCase);
        return
        [
            new
            {
                id = "pro-sample", targetTier = "pro", priceAmount = 2900L, currency = "eur",
                title = fr ? "Pro — offre d'exemple (stand-in)" : "Pro — sample offer (stand-in)",
                description = fr ? "Offre fictive servie par le stand-in local." : "Made-up offer served by the local stand-in.",
                discountPercent = (int?)null, promoCode = (string?)null, detailsUrl = (string?)null,
                expiresUtc = now.AddDays(30), appliedAtCheckout = false,
            },
            new
            {
                id = "expert-sample", targetTier = "expert", priceAmount = 4900L, currency = "eur",
                title = fr ? "Expert — offre d'exemple (stand-in)" : "Expert — sample offer (stand-in)",
                description = fr ? "Remise fictive, appliquée au paiement." : "Made-up discount, applied at checkout.",
                discountPercent = (int?)20, promoCode = (string?)"STANDIN", detailsUrl = (string?)null,
                expiresUtc = now.AddDays(7), appliedAtCheckout = true,
            },
        ];
    }
}
