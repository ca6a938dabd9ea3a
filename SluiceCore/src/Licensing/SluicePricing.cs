/*
 * Holds the yearly and lifetime prices, formats amounts in rand, and turns an online pricing reply
 * into prices. FetchPricesAsync downloads the reply within six seconds and hands it to
 * ParsePrices. Either method returns null on failure, so the caller can keep SluicePrices.Default.
 * Checkout links are the product page plus a plan query.
 */
namespace Sluice.Core.Licensing;

using System.Globalization;
using System.Net.Http;
using System.Text;
using System.Text.Json;

/// <summary>
///     One price point per plan: the yearly subscription and the lifetime licence.
/// </summary>
public sealed record SluicePrices(decimal Yearly, decimal Lifetime)
{
    /// <summary>
    /// Fallback prices. For these values YearlyPerMonth gives 588 / 12 = 49.
    /// </summary>
    public static SluicePrices Default { get; } = new(
        Yearly: 588m,
        Lifetime: 999m);

    /// <summary>Annual price spread over the twelve months it covers, for comparing plans.</summary>
    public decimal YearlyPerMonth => decimal.Round(this.Yearly / 12m, 2);

    /// <summary>
    ///     "R588", "R999.99", with thousands grouped by spaces ("R48 000").
    /// </summary>
    public static string Rand(decimal amount)
    {
        // The invariant format is cloned because the shared instance is read-only. Only the group
        // separator changes, so the decimal point stays a dot.
        var fmt = (NumberFormatInfo)CultureInfo.InvariantCulture.NumberFormat.Clone();
        fmt.NumberGroupSeparator = " ";
        // Whole amounts drop the cents: 48000 gives "R48 000", while 999.5 gives "R999.50".
        return "R" + amount.ToString(amount == decimal.Floor(amount) ? "#,0" : "#,0.00", fmt);
    }
}

/// <summary>Where a sanctioned install takes the buyer to pay, and the live-price fetch.</summary>
public static class SluicePurchase
{
    public const string PageUrl = "https://selronix.example/software/sluice.html";
    public const string PricingUrl = "https://selronix.example/api/products/sluice/pricing";

    public static string PlansUrl => PageUrl + "#plan";
    /// <summary>
    /// Any plan other than Yearly maps to the lifetime query value.
    /// </summary>
    public static string CheckoutUrl(SluicePlan plan) => $"{PageUrl}?buy={(plan == SluicePlan.Yearly ? "yearly" : "lifetime")}";

    /// <summary>{"plans":[{"id":"yearly","price":588},{"id":"lifetime","price":999}]}</summary>
    public static SluicePrices? ParsePrices(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            // A reply without a plans array is rejected outright rather than partly used.
            if (!doc.RootElement.TryGetProperty("plans", out var plans) || plans.ValueKind != JsonValueKind.Array)
            {
                return null;
            }

            decimal? yearly = null, lifetime = null;
            foreach (var p in plans.EnumerateArray())
            {
                // Entries lacking an id or a price, or with a zero or negative price, are skipped.
                if (!p.TryGetProperty("id", out var id)
                    || !p.TryGetProperty("price", out var price) || !price.TryGetDecimal(out var v) || v <= 0)
                {
                    continue;
                }

                // If the same id appears twice, the later entry wins.
                var key = id.GetString();
                if (key == "yearly")
                {
                    yearly = v;
                }
                else if (key == "lifetime")
                {
                    lifetime = v;
                }
            }

            // Both plans must be present. A reply with only a yearly price gives null, not half
            // the prices.
            return yearly == null || lifetime == null ? null : new SluicePrices(yearly.Value, lifetime.Value);
        }
        catch (JsonException)
        {
            return null; // unreadable reply: keep the fallback prices
        }
    }

    /// <summary>Fetch the sanctioned prices. Null if the fetch or parse fails (the caller keeps the fallback).</summary>
    public static async Task<SluicePrices?> FetchPricesAsync(HttpClient http, CancellationToken ct = default, string url = PricingUrl)
    {
        try
        {
            // Linking to the caller's token means either the caller or the six-second timer can
            // cancel the request.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(TimeSpan.FromSeconds(6));
            // ParsePrices also returns null on a bad reply. Network failure, timeout and an
            // unreadable reply therefore all come back as null.
            return ParsePrices(await http.GetStringAsync(url, timeout.Token));
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return null; // offline / slow: the caller keeps the fallback
        }
    }
}
