// Stand-in for the hatchery backend: the HTTP endpoints the app's client (AuthService, PhotoService) calls.
//
// In-process use (e.g. from an xunit test that references Server.csproj):
//   var app = StubServer.Create(["--urls", "http://127.0.0.1:0"]);   // optional: "--seed", "path/to/seed.json"
//   await app.StartAsync();
//   var baseAddress = app.Urls.First();   // the real bound address, e.g. "http://127.0.0.1:41234"
//                                          // (app.Urls reads IServerAddressesFeature, which Kestrel fills in on start)
//   var state = app.Services.GetRequiredService<ServerState>();   // the data, to inspect what was stored
//   ...
//   await app.StopAsync(); await app.DisposeAsync();
// Every Create() loads the seed afresh, so servers in one process share nothing.
using System.Globalization;
using System.Security.Cryptography;

namespace VELVELIA.StubServer;

public record Credentials(string? Username, string? Password);
public record PasswordChange(string? CurrentPassword, string? NewPassword);
public record WaterSourceBody(string? WaterSource);
public record SpeciesBody(List<int>? SpeciesIds);
public record CoordinatesBody(decimal? Latitude, decimal? Longitude);
public record PriceBody(int PriceId, int SpeciesId, string? Stage, decimal RatePerUnitCount, int UnitCount, DateTime EffectiveFrom, bool IsActive);
public record ReceivePaymentBody(int FarmerId, string? PaymentMode, string? ReferenceNumber, decimal Amount, string? Remarks);

public static class StubServer
{
    private static readonly string[] PaymentModes = ["Cash", "UPI", "BankTransfer", "Cheque"];
    private const StringComparison NoCase = StringComparison.OrdinalIgnoreCase;

    /// <summary>Builds the server (not started). Args: --urls (default http://127.0.0.1:5080, loopback 127.0.0.1 only), --seed.</summary>
    public static WebApplication Create(string[] args)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
        var urls = builder.Configuration["urls"];
        if (string.IsNullOrWhiteSpace(urls)) urls = "http://127.0.0.1:5080";
        foreach (var url in urls.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            if (!Uri.TryCreate(url, UriKind.Absolute, out var u) || u.Host != "127.0.0.1")
                throw new ArgumentException($"The stand-in server binds to 127.0.0.1 only, not '{url}'.");
        builder.WebHost.UseUrls(urls);
        var state = ServerState.Load(builder.Configuration["seed"] ?? Path.Combine(AppContext.BaseDirectory, "seed.json"));
        builder.Services.AddSingleton(state);
        builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);   // keep "Now listening on", drop per-request lines

        var app = builder.Build();

        // One request at a time, and every api/ call but login needs a bearer token from login.
        app.Use(async (ctx, next) =>
        {
            await state.Gate.WaitAsync();
            try
            {
                if (!ctx.Request.Path.StartsWithSegments("/api/Auth/login", NoCase))
                {
                    var auth = ctx.Request.Headers.Authorization.ToString();
                    if (!auth.StartsWith("Bearer ", NoCase) || !state.Tokens.TryGetValue(auth[7..].Trim(), out var user))
                    {
                        ctx.Response.StatusCode = StatusCodes.Status401Unauthorized;
                        return;
                    }
                    ctx.Items[typeof(User)] = user;
                }
                await next(ctx);
            }
            finally { state.Gate.Release(); }
        });

        User Me(HttpContext c) => (User)c.Items[typeof(User)]!;
        Hatchery Hat(HttpContext c) => state.Hatcheries.First(h => h.HatcheryId == Me(c).HatcheryId);
        Farmer? FarmerOf(HttpContext c, int id) => state.Farmers.FirstOrDefault(f => f.FarmerId == id && f.HatcheryId == Me(c).HatcheryId);
        static IResult Fail(string message) => Results.BadRequest(new { success = false, message });
        static IResult Done(string message = "Saved.") => Results.Ok(new { success = true, message });

        // ---- Auth ----
        app.MapPost("/api/Auth/login", (Credentials b) =>
        {
            var user = state.Users.FirstOrDefault(u => string.Equals(u.Username, b.Username, NoCase) && u.Password == b.Password);
            if (user == null) return Results.Json(new { success = false, message = "Invalid username or password." }, statusCode: 401);
            var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
            state.Tokens[token] = user;
            var h = state.Hatcheries.First(x => x.HatcheryId == user.HatcheryId);
            return Results.Ok(new { success = true, message = "Login successful",
                data = new { token, h.HatcheryId, h.HatcheryName, user.Username, user.IsTempPassword } });
        });

        app.MapPost("/api/Auth/change-password", (HttpContext c, PasswordChange b) =>
        {
            var user = Me(c);
            if (user.Password != b.CurrentPassword) return Fail("Current password is incorrect.");
            if (string.IsNullOrWhiteSpace(b.NewPassword)) return Fail("New password is required.");
            (user.Password, user.IsTempPassword) = (b.NewPassword, false);
            return Done("Password changed successfully.");
        });

        // ---- Hatchery profile ----
        app.MapGet("/api/Hatchery/profile", (HttpContext c) =>
        {
            var h = Hat(c);
            return new { h.HatcheryId, h.HatcheryName, h.Address, h.Latitude, h.Longitude, h.WaterSource, HatcheryInfrastructure = h.Infrastructure };
        });

        app.MapGet("/api/Hatchery/full-details", (HttpContext c) =>
        {
            var h = Hat(c);
            return new { h.HatcheryId, h.SpeciesIds, Species = h.SpeciesIds.Select(state.SpeciesName).ToList(), h.EnergySources };
        });

        app.MapGet("/api/Hatchery/profile-status", (HttpContext c) =>
        {
            var h = Hat(c);
            return new
            {
                IsInfrastructureCompleted = h.Infrastructure != null,
                IsEnergySourceCompleted = h.EnergySources.Count > 0,
                IsWaterSourceCompleted = !string.IsNullOrWhiteSpace(h.WaterSource),
                IsSpeciesMappingCompleted = h.SpeciesIds.Count > 0,
                IsCoordinatesFilled = h.Latitude.HasValue && h.Longitude.HasValue,
            };
        });

        app.MapPut("/api/Hatchery/infrastructure", (HttpContext c, Infrastructure b) =>
        {
            int?[] counts = [b.OverheadTankCapacityLitres, b.NoOfBreedingTanks, b.NoOfIncubationTanks, b.NoOfNurseryPonds, b.NoOfBroodstockPonds, b.NoOfAirBlowers];
            if (counts.Any(n => n < 0)) return Fail("Numbers cannot be negative.");
            b.AerationSystemAvailable ??= false; b.LaboratoryAvailable ??= false; b.QuarantineFacilityAvailable ??= false;
            Hat(c).Infrastructure = b;
            return Done();
        });

        app.MapPost("/api/Hatchery/energy", (HttpContext c, Energy b) =>
        {
            if (string.IsNullOrWhiteSpace(b.EnergyType)) return Fail("Energy type is required.");
            if (b.PumpCount < 0) return Fail("Pump count cannot be negative.");
            var sources = Hat(c).EnergySources;
            sources.RemoveAll(e => string.Equals(e.EnergyType, b.EnergyType.Trim(), NoCase));
            sources.Add(b with { EnergyType = b.EnergyType.Trim() });
            return Done();
        });

        app.MapPut("/api/Hatchery/water-source", (HttpContext c, WaterSourceBody b) =>
        {
            if (string.IsNullOrWhiteSpace(b.WaterSource)) return Fail("Water source is required.");
            Hat(c).WaterSource = b.WaterSource.Trim();
            return Done();
        });

        app.MapPut("/api/Hatchery/species", (HttpContext c, SpeciesBody b) =>
        {
            if (b.SpeciesIds is not { Count: > 0 }) return Fail("Select at least one species.");
            if (b.SpeciesIds.Any(id => state.Species.All(s => s.SpeciesId != id))) return Fail("Unknown species.");
            Hat(c).SpeciesIds = b.SpeciesIds.Distinct().ToList();
            return Done();
        });

        app.MapPut("/api/Hatchery/coordinates", (HttpContext c, CoordinatesBody b) =>
        {
            if (b.Latitude is not { } lat || b.Longitude is not { } lon) return Fail("Latitude and longitude are required.");
            if (lat is < -90 or > 90 || lon is < -180 or > 180) return Fail("Coordinates out of range.");
            var h = Hat(c);
            (h.Latitude, h.Longitude) = (lat, lon);
            return Done();
        });

        // ---- Masters ----
        app.MapGet("/api/Masters/species", () => state.Species);
        app.MapGet("/api/Masters/production-stages", () => state.Stages);
        app.MapGet("/api/Masters/remarks", () => state.Remarks);
        app.MapGet("/api/Masters/energy-sources", () => state.EnergySources);

        // ---- Broodstock and seed production: GET the hatchery's rows, push = validate all, then upsert by id ----
        bool KnownSpecies(int id) => state.Species.Any(s => s.SpeciesId == id);
        string? CheckRow(Row r, int hatcheryId, IEnumerable<Row> store) =>
            r.Id == Guid.Empty ? "Id is required."
            : store.Any(x => x.Id == r.Id && x.HatcheryId != hatcheryId) ? $"Id {r.Id} belongs to another hatchery."
            : !KnownSpecies(r.SpeciesId) ? $"Unknown species {r.SpeciesId}."
            : r.AddRemove is not (1 or 2) ? "AddRemove must be 1 or 2."
            : r.ProductionMonth is < 1 or > 12 ? "Production month must be 1 to 12."
            : null;

        IResult Push<T>(HttpContext c, List<T> items, List<T> store, Func<T, string?> check) where T : Row
        {
            var hatcheryId = Me(c).HatcheryId;
            if (items.Any(i => i is null)) return Fail("The batch holds an empty item.");
            var error = items.Select(i => CheckRow(i, hatcheryId, store) ?? check(i)).FirstOrDefault(e => e != null);
            if (error != null) return Fail(error);
            var now = DateTime.UtcNow;
            foreach (var item in items)
            {
                var at = store.FindIndex(x => x.Id == item.Id);
                (item.HatcheryId, item.LastModifiedOn, item.CreatedOn) = (hatcheryId, now, at >= 0 ? store[at].CreatedOn : now);
                if (at >= 0) store[at] = item; else store.Add(item);
            }
            return Results.Ok(new { success = true, count = items.Count });
        }

        app.MapGet("/api/Broodstock", (HttpContext c) => state.Broodstock.Where(r => r.HatcheryId == Me(c).HatcheryId).ToList());
        app.MapPost("/api/Broodstock/push", (HttpContext c, List<Broodstock> items) => Push(c, items, state.Broodstock,
            r => r.MaleCount < 0 || r.FemaleCount < 0 ? "Counts cannot be negative."
               : r.AvgMaleWeightKg < 0 || r.AvgFemaleWeightKg < 0 ? "Weights cannot be negative." : null));

        app.MapGet("/api/SeedProduction", (HttpContext c) => state.SeedProduction.Where(r => r.HatcheryId == Me(c).HatcheryId).ToList());
        app.MapPost("/api/SeedProduction/push", (HttpContext c, List<SeedProduction> items) => Push(c, items, state.SeedProduction,
            r => state.Stages.All(s => s.StageId != r.StageId) ? $"Unknown stage {r.StageId}."
               : r.Quantity <= 0 ? "Quantity must be greater than zero." : null));

        // ---- Pricing: the POST upserts a batch; a row leaves the list only as IsActive false ----
        app.MapGet("/api/Pricing", (HttpContext c) => state.Prices.Where(p => p.HatcheryId == Me(c).HatcheryId)
            .Select(p => new { p.PriceId, p.SpeciesId, SpeciesName = state.SpeciesName(p.SpeciesId), p.Stage, p.RatePerUnitCount, p.UnitCount, p.IsActive })
            .ToList());

        app.MapPost("/api/Pricing", (HttpContext c, List<PriceBody> items) =>
        {
            var h = Hat(c);
            if (items.Any(i => i is null)) return Fail("The batch holds an empty item.");
            string? StageName(string? stage) => state.Stages.Select(s => s.StageName).Append("Broodstock").FirstOrDefault(n => string.Equals(n, stage?.Trim(), NoCase));
            var error = items.Select(p =>
                    p.RatePerUnitCount <= 0 ? "Rate must be greater than zero."
                    : p.UnitCount <= 0 ? "Unit count must be greater than zero."
                    : !h.SpeciesIds.Contains(p.SpeciesId) ? $"Species {p.SpeciesId} is not mapped to this hatchery."
                    : StageName(p.Stage) == null ? $"Unknown stage '{p.Stage}'." : null)
                .FirstOrDefault(e => e != null)
                ?? (items.GroupBy(p => (p.SpeciesId, StageName(p.Stage))).Any(g => g.Count() > 1) ? "A species and stage appear twice." : null);
            if (error != null) return Fail(error);

            var mine = state.Prices.Where(p => p.HatcheryId == h.HatcheryId).ToList();
            var matched = items.Select(p => (Body: p, Row: mine.FirstOrDefault(r => p.PriceId != 0 && r.PriceId == p.PriceId))).ToList();
            var kept = matched.Where(m => m.Row != null).Select(m => m.Row!).ToHashSet();
            foreach (var (p, byId) in matched)
            {
                var stage = StageName(p.Stage)!;
                var row = byId ?? mine.FirstOrDefault(r => !kept.Contains(r) && r.SpeciesId == p.SpeciesId && string.Equals(r.Stage, stage, NoCase));
                if (row == null)
                    state.Prices.Add(row = new Price { PriceId = state.NextId(state.Prices, x => x.PriceId), HatcheryId = h.HatcheryId });
                kept.Add(row);
                (row.SpeciesId, row.Stage, row.RatePerUnitCount, row.UnitCount, row.EffectiveFrom, row.IsActive) =
                    (p.SpeciesId, stage, p.RatePerUnitCount, p.UnitCount, p.EffectiveFrom, p.IsActive);
            }
            return Results.Ok(new { success = true, count = kept.Count });
        });

        // ---- Farmers, their orders and payments ----
        app.MapGet("/api/Farmers", (HttpContext c) => state.Farmers.Where(f => f.HatcheryId == Me(c).HatcheryId)
            .Select(f => new { f.FarmerId, f.FarmerCode, f.FarmerName, f.Mobile }).ToList());

        object PaymentDto(Payment p) => new { p.TransactionDate, p.Amount, p.PaymentMode, p.ReferenceNumber, p.SaleOrderId };
        // from/to are yyyy-MM-dd days, both inclusive; missing or empty means unbounded. Null when a date does not parse.
        static (DateTime Start, DateTime End)? Range(string? from, string? to)
        {
            static bool Day(string? s, out DateTime? day)
            {
                day = null;
                if (string.IsNullOrWhiteSpace(s)) return true;
                if (!DateTime.TryParseExact(s, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var d)) return false;
                day = d;
                return true;
            }
            if (!Day(from, out var start) || !Day(to, out var end)) return null;
            return (start ?? DateTime.MinValue, end?.AddDays(1).AddTicks(-1) ?? DateTime.MaxValue);
        }

        app.MapGet("/api/Farmers/{id:int}/summary", (HttpContext c, int id) =>
        {
            if (FarmerOf(c, id) == null) return Results.NotFound();
            var last = state.Payments.Where(p => p.FarmerId == id).OrderBy(p => p.TransactionDate).ThenBy(p => p.TransactionId).LastOrDefault();
            return Results.Ok(new { OutstandingBalance = state.Balance(id), LastTransactionDateUtc = last?.TransactionDate, LastTransactionAmount = last?.Amount });
        });

        app.MapGet("/api/Farmers/{id:int}/orders", (HttpContext c, int id, string? from, string? to) =>
        {
            if (FarmerOf(c, id) == null) return Results.NotFound();
            if (Range(from, to) is not (var start, var end)) return Fail("Dates must be yyyy-MM-dd.");
            return Results.Ok(state.Orders
                .Where(o => o.FarmerId == id && o.SaleDate >= start && o.SaleDate <= end)
                .OrderByDescending(o => o.SaleDate)
                .Select(o =>
                {
                    var paid = state.Payments.Where(p => p.SaleOrderId == o.SaleOrderId).OrderBy(p => p.TransactionDate).ToList();
                    var modes = paid.Select(p => p.PaymentMode).Distinct().ToList();
                    return new
                    {
                        o.SaleOrderId, o.SaleDate, TotalAmount = o.Total,
                        PaymentMode = modes.Count > 0 ? string.Join(", ", modes) : null,
                        Items = o.Items.Select(i => new { SpeciesName = state.SpeciesName(i.SpeciesId), i.Stage, i.Quantity, i.Rate, Amount = i.Quantity * i.Rate }),
                        Payments = paid.Select(PaymentDto),
                    };
                }).ToList());
        });

        app.MapGet("/api/Farmers/{id:int}/ledger", (HttpContext c, int id, string? from, string? to) =>
        {
            if (FarmerOf(c, id) == null) return Results.NotFound();
            if (Range(from, to) is not (var start, var end)) return Fail("Dates must be yyyy-MM-dd.");
            var payments = state.Payments.Where(p => p.FarmerId == id && p.TransactionDate >= start && p.TransactionDate <= end)
                .OrderByDescending(p => p.TransactionDate).ThenByDescending(p => p.TransactionId).Select(PaymentDto).ToList();
            return Results.Ok(new { OutstandingBalance = state.Balance(id), Payments = payments });
        });

        app.MapPost("/api/Payments/receive", (HttpContext c, ReceivePaymentBody b) =>
        {
            if (FarmerOf(c, b.FarmerId) == null) return Results.NotFound();
            var balance = state.Balance(b.FarmerId);
            var mode = PaymentModes.FirstOrDefault(m => string.Equals(m, b.PaymentMode?.Trim(), NoCase));
            if (b.Amount <= 0) return Fail("Amount must be greater than zero.");
            if (b.Amount > balance) return Fail($"Amount exceeds the outstanding balance of {balance}.");
            if (mode == null) return Fail("Payment mode must be Cash, UPI, BankTransfer or Cheque.");
            if (mode != "Cash" && string.IsNullOrWhiteSpace(b.ReferenceNumber)) return Fail("A reference number is required for this payment mode.");
            var payment = new Payment(state.NextId(state.Payments, p => p.TransactionId), b.FarmerId, null, DateTime.UtcNow, b.Amount, mode,
                string.IsNullOrWhiteSpace(b.ReferenceNumber) ? null : b.ReferenceNumber.Trim(), b.Remarks);
            state.Payments.Add(payment);
            return Results.Ok(new { payment.TransactionId, NewBalance = state.Balance(b.FarmerId) });
        });

        // ---- Photos ----
        app.MapGet("/api/Photos/categories", () => state.PhotoCategories);

        // The form is read by hand (no IFormFile parameter), so no antiforgery check applies.
        app.MapPost("/api/Photos/upload", async (HttpContext c) =>
        {
            if (!c.Request.HasFormContentType) return Fail("Expected multipart/form-data.");
            var form = await c.Request.ReadFormAsync();
            var category = int.TryParse(form["categoryId"], out var cid) ? state.PhotoCategories.FirstOrDefault(x => x.Id == cid) : null;
            if (category == null) return Fail("Unknown photo category.");
            if (!DateOnly.TryParseExact(form["takenDate"].ToString(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var taken))
                return Fail("takenDate must be yyyy-MM-dd.");
            var file = form.Files["photo"];
            if (file == null || file.Length == 0) return Fail("The photo is missing or empty.");
            using var buffer = new MemoryStream();
            await file.CopyToAsync(buffer);
            var bytes = buffer.ToArray();
            if (bytes.Length < 3 || bytes[0] != 0xFF || bytes[1] != 0xD8 || bytes[2] != 0xFF) return Fail("The photo must be a JPEG.");
            var remarks = string.IsNullOrWhiteSpace(form["remarks"]) ? null : form["remarks"].ToString();
            var photo = new Photo(state.NextId(state.Photos, p => p.PhotoId), Me(c).HatcheryId, cid, taken, remarks, file.FileName, bytes.Length, bytes);
            state.Photos.Add(photo);
            return Results.Ok(new { photo.PhotoId, photo.CategoryId, CategoryName = category.Name, photo.TakenDate, photo.Remarks, FileSizeKb = (int)((photo.Size + 1023) / 1024) });
        });

        return app;
    }
}
