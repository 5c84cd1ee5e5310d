using DocImageSort.Api.Data;
using DocImageSort.Api.Middleware;
using DocImageSort.Api.Models;
using DocImageSort.Api.Services;
using DocImageSort.Api.Services.Auth;
using DocImageSort.Api.Services.Interfaces;
using Microsoft.EntityFrameworkCore;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.IdentityModel.Tokens;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using BCrypt.Net;

var builder = WebApplication.CreateBuilder(args);

// PropertyNameCaseInsensitive  so the React camelCase body binds to C#
// PascalCase parameter names. Without this, optional fields like
// customBoundaries silently come through as null.
builder.Services.AddControllers()
    .AddJsonOptions(o => o.JsonSerializerOptions.PropertyNameCaseInsensitive = true);
builder.Services.AddOpenApi();

builder.Services.AddDbContext<AppDbContext>(options =>
    options.UseSqlite(builder.Configuration.GetConnectionString("DefaultConnection")));

// JWT signing key: read from config; if missing, generate one ephemerally and
// log a warning. Tokens minted on this instance won't survive a restart until
// the key is persisted to config. Prevents the app from refusing to boot when
// this is a fresh dev checkout.
var jwtKey = builder.Configuration["Jwt:Key"];
var ephemeralKey = false;
if (string.IsNullOrWhiteSpace(jwtKey))
{
    // A 32-byte random key encodes to a 44-character Base64 string. The signing key is the UTF-8
    // bytes of that string, so it is well over the 256 bits HMAC-SHA256 signing needs.
    var bytes = new byte[32];
    RandomNumberGenerator.Fill(bytes);
    jwtKey = Convert.ToBase64String(bytes);
    ephemeralKey = true;
    // The generated key is written back into configuration so anything that later reads Jwt:Key,
    // such as token minting, signs with the same key this validator checks.
    builder.Configuration["Jwt:Key"] = jwtKey;
}

builder.Services
    .AddAuthentication(JwtBearerDefaults.AuthenticationScheme)
    .AddJwtBearer(options =>
    {
        options.TokenValidationParameters = new TokenValidationParameters
        {
            ValidateIssuer = true,
            ValidateAudience = true,
            ValidateLifetime = true,
            ValidateIssuerSigningKey = true,
            ValidIssuer = builder.Configuration["Jwt:Issuer"],
            ValidAudience = builder.Configuration["Jwt:Audience"],
            IssuerSigningKey = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(jwtKey!))
        };
    });

builder.Services.AddAuthorization();
builder.Services.AddHostedService<DropFolderWatcherService>();
builder.Services.AddScoped<IDocumentPipelineService,  DocumentPipelineService>();
builder.Services.AddScoped<IClassificationService,     ClassificationService>();
builder.Services.AddScoped<IHeicConversionService,     HeicConversionService>();
builder.Services.AddScoped<IRenameService,             RenameService>();
builder.Services.AddScoped<IRoutingService,            RoutingService>();
builder.Services.AddScoped<IDocumentReviewService,     DocumentReviewService>();
builder.Services.AddScoped<IDuplicateDetectionService, DuplicateDetectionService>();
builder.Services.AddScoped<IMergeService,              MergeService>();
builder.Services.AddScoped<IAutoCropService,           AutoCropService>();
builder.Services.AddScoped<IAuthService,               AuthService>();

// Email service: SMTP if configured, stub otherwise (dev)
var smtpHost = builder.Configuration["Email:SmtpHost"];
// The email implementation is chosen once at startup. Changing Email:SmtpHost later requires a
// restart.
if (!string.IsNullOrWhiteSpace(smtpHost))
    builder.Services.AddScoped<IEmailService, SmtpEmailService>();
else
    builder.Services.AddScoped<IEmailService, StubEmailService>();

// Blob storage service: Azure if configured, local stub otherwise (dev)
var blobConnStr = builder.Configuration["AzureBlob:ConnectionString"];
// The storage implementation is chosen once at startup and held as a singleton for the process
// lifetime.
if (!string.IsNullOrWhiteSpace(blobConnStr))
    builder.Services.AddSingleton<IAzureBlobService, AzureBlobService>();
else
    builder.Services.AddSingleton<IAzureBlobService, StubBlobService>();

builder.Services.AddCors(options => options.AddPolicy("AllowReact",
    policy => policy
        .WithOrigins("http://localhost:5173")
        .AllowAnyHeader()
        .AllowAnyMethod()));

var app = builder.Build();

// The warning is logged here because app.Logger only exists after Build. The flag carries the
// decision across from the configuration phase.
if (ephemeralKey)
    app.Logger.LogWarning(
        "Jwt:Key is not configured — using an ephemeral key. Tokens will not " +
        "survive restarts. Set Jwt:Key before production.");

// Configure Stripe SDK — key comes from config (or dotnet user-secrets in dev)
var stripeKey = app.Configuration["Stripe:SecretKey"];
if (!string.IsNullOrWhiteSpace(stripeKey))
    Stripe.StripeConfiguration.ApiKey = stripeKey;
else
    app.Logger.LogWarning("Stripe:SecretKey is not configured — Stripe endpoints will not function.");
// Stripe:ApiBase sends the SDK's requests to another host, such as the stand-in in stubs/
var stripeApiBase = app.Configuration["Stripe:ApiBase"];
if (!string.IsNullOrWhiteSpace(stripeApiBase))
    Stripe.StripeConfiguration.StripeClient = new Stripe.StripeClient(stripeKey, apiBase: stripeApiBase);

if (app.Environment.IsDevelopment())
    app.MapOpenApi();

// Ensure drop folder and files storage folder exist
var dropPath  = app.Configuration["DropFolder:Path"]  ?? @"C:\DocImageSort\Drop";
var filesPath = app.Configuration["FilesFolder:Path"] ?? @"C:\DocImageSort\Files";
// CreateDirectory also creates any missing parent folders, so a fresh machine needs no manual
// setup.
if (!Directory.Exists(dropPath))  Directory.CreateDirectory(dropPath);
if (!Directory.Exists(filesPath)) Directory.CreateDirectory(filesPath);

// Ensure schema exists and tighten existing columns (dev convenience — replace with migrations in prod)
using (var scope = app.Services.CreateScope())
{
    var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
    // EnsureCreated() only creates the database if it doesn't exist at all —
    // it won't add columns to a database that already has tables, and it won't
    // create new tables (Tiers, Subscriptions, DocTypes) on an existing database.
    db.Database.EnsureCreated();

    // Add any new columns that exist on newer model versions but are missing
    // on older databases (safe to run repeatedly — fails silently on duplicate).
    try { db.Database.ExecuteSqlRaw("ALTER TABLE \"Documents\" ADD COLUMN \"FileHash\" TEXT NOT NULL DEFAULT ''"); }           catch { }
    try { db.Database.ExecuteSqlRaw("ALTER TABLE \"Documents\" ADD COLUMN \"DocumentQualifier\" TEXT NOT NULL DEFAULT ''"); }  catch { }
    try { db.Database.ExecuteSqlRaw("ALTER TABLE \"Documents\" ADD COLUMN \"DocumentEndDate\" TEXT NULL"); }          catch { }

    // Auth/licensing columns added after the initial schema — safe no-op on fresh databases created by EnsureCreated
    try { db.Database.ExecuteSqlRaw("ALTER TABLE \"Users\" ADD COLUMN \"Phone\" TEXT NULL"); }                    catch { }
    try { db.Database.ExecuteSqlRaw("ALTER TABLE \"Users\" ADD COLUMN \"IsEmailVerified\" INTEGER NOT NULL DEFAULT 0"); }    catch { }
    try { db.Database.ExecuteSqlRaw("ALTER TABLE \"Users\" ADD COLUMN \"LastLoginAt\" TEXT NULL"); }           catch { }
    try { db.Database.ExecuteSqlRaw("ALTER TABLE \"Users\" ADD COLUMN \"RememberMe\" INTEGER NOT NULL DEFAULT 0"); }      catch { }
    try { db.Database.ExecuteSqlRaw("ALTER TABLE \"Users\" ADD COLUMN \"EmailVerificationToken\" TEXT NULL"); }   catch { }
    try { db.Database.ExecuteSqlRaw("ALTER TABLE \"Users\" ADD COLUMN \"EmailVerificationExpiry\" TEXT NULL"); } catch { }
    try { db.Database.ExecuteSqlRaw("ALTER TABLE \"Users\" ADD COLUMN \"PasswordResetToken\" TEXT NULL"); }       catch { }
    try { db.Database.ExecuteSqlRaw("ALTER TABLE \"Users\" ADD COLUMN \"PasswordResetExpiry\" TEXT NULL"); }      catch { }
    try { db.Database.ExecuteSqlRaw("ALTER TABLE \"Users\" ADD COLUMN \"IsFirstLogin\" INTEGER NOT NULL DEFAULT 0"); }     catch { }

    // Create tables for new admin entities — IF NOT EXISTS is safe to run repeatedly
    // and also serves as the fallback if EnsureCreated() turns out to be a no-op on
    // this SQLite provider version (which some versions are — it returns false when
    // the database file already exists at all, even if the schema is incomplete).
    try
    {
        // The catch-all ignores any failure here too, including a malformed statement. Nothing is
        // logged if the table is not created.
        db.Database.ExecuteSqlRaw(@"
            CREATE TABLE IF NOT EXISTS ""Tiers"" (
                ""Id""          INTEGER NOT NULL CONSTRAINT ""PK_Tiers"" PRIMARY KEY AUTOINCREMENT,
                ""TierName""    TEXT NOT NULL DEFAULT '',
                ""StripePriceId"" TEXT NULL,
                ""Description"" TEXT NOT NULL DEFAULT '',
                ""IsActive""    INTEGER NOT NULL DEFAULT 1,
                ""CreatedBy""   TEXT NOT NULL DEFAULT '',
                ""CreatedDate"" TEXT NOT NULL DEFAULT '',
                ""UpdatedBy""   TEXT NOT NULL DEFAULT '',
                ""UpdatedDate"" TEXT NOT NULL DEFAULT ''
            )");
    }
    catch { }

    try
    {
        // Both foreign keys cascade. Deleting a user or a tier removes its subscriptions, provided
        // SQLite foreign key enforcement is on for the connection.
        db.Database.ExecuteSqlRaw(@"
            CREATE TABLE IF NOT EXISTS ""Subscriptions"" (
                ""Id""                   INTEGER NOT NULL CONSTRAINT ""PK_Subscriptions"" PRIMARY KEY AUTOINCREMENT,
                ""UserId""               INTEGER NOT NULL,
                ""TierId""               INTEGER NOT NULL,
                ""Status""               TEXT NOT NULL DEFAULT 'Trial',
                ""TrialEndsAt""          TEXT NULL,
                ""GracePeriodEndsAt""    TEXT NULL,
                ""StripeCustomerId""     TEXT NULL,
                ""StripeSubscriptionId"" TEXT NULL,
                ""StripePriceId""        TEXT NULL,
                ""CreatedBy""            TEXT NOT NULL DEFAULT '',
                ""CreatedDate""          TEXT NOT NULL DEFAULT '',
                ""UpdatedBy""            TEXT NOT NULL DEFAULT '',
                ""UpdatedDate""          TEXT NOT NULL DEFAULT '',
                CONSTRAINT ""FK_Subscriptions_Users_UserId"" FOREIGN KEY (""UserId"") REFERENCES ""Users"" (""Id"") ON DELETE CASCADE,
                CONSTRAINT ""FK_Subscriptions_Tiers_TierId"" FOREIGN KEY (""TierId"") REFERENCES ""Tiers"" (""Id"") ON DELETE CASCADE
            )");
    }
    catch { }

    try
    {
        db.Database.ExecuteSqlRaw(@"
            CREATE TABLE IF NOT EXISTS ""DocTypes"" (
                ""Id""          INTEGER NOT NULL CONSTRAINT ""PK_DocTypes"" PRIMARY KEY AUTOINCREMENT,
                ""Name""        TEXT NOT NULL DEFAULT '',
                ""Format""      TEXT NULL,
                ""IsActive""    INTEGER NOT NULL DEFAULT 1,
                ""CreatedBy""   TEXT NOT NULL DEFAULT '',
                ""CreatedDate"" TEXT NOT NULL DEFAULT '',
                ""UpdatedBy""   TEXT NOT NULL DEFAULT '',
                ""UpdatedDate"" TEXT NOT NULL DEFAULT ''
            )");
    }
    catch { }

    // Seed Default tier if none exist
    if (!db.Tiers.Any())
    {
        // This must run before user seeding, which takes the first tier as the default for every
        // trial subscription.
        db.Tiers.Add(new Tier
        {
            TierName    = "Basic",
            Description = "Standard monthly subscription",
            IsActive    = true,
            CreatedBy   = "system",
            UpdatedBy   = "system"
        });
        db.SaveChanges();
    }

    // Seed document types if empty
    if (!db.DocTypes.Any())
    {
        // The seed runs only when DocTypes is empty. Names added to this list later never reach an
        // existing database.
        var types = new[]
        {
            "Pay Stub", "Bank Statement", "W2", "Tax Return (1040)", "1003 Loan Application",
            "1099-INT", "1099-DIV", "1099-B", "1099-MISC", "1099-NEC", "1099 Composite",
            "Driver License", "Social Security Card", "Gift Letter", "Insurance Declaration",
            "Title Report", "Appraisal", "Purchase Contract", "Credit Report",
            "VOE (Verification of Employment)", "VOD (Verification of Deposits)",
            "Flood Certification", "HOA Documents", "Mortgage Statement", "Lease Agreement",
            "Award Letter", "Retirement Statement", "Investment Account Statement",
            "P&L Statement", "Schedule C", "Schedule E", "K-1", "SSA-89",
            "LOE (Letter of Explanation)", "Divorce Decree", "Bankruptcy (Chapter 7)",
            "Bankruptcy (Chapter 13)", "Child Support Order", "Alimony Agreement",
            "Business License", "Power of Attorney", "Death Certificate",
            "Quitclaim Deed", "Trust Document", "Earnest Money Check", "Unknown"
        };
        foreach (var t in types)
            db.DocTypes.Add(new DocType { Name = t, IsActive = true, CreatedBy = "seed", UpdatedBy = "seed" });
        db.SaveChanges();
    }

    // Seed API key from environment variable on first run (dev only — production users set it via Settings page)
    if (app.Environment.IsDevelopment())
    {
        var appSettingsPath = Path.Combine(app.Environment.ContentRootPath, "appsettings.json");
        try
        {
            // This rewrites the appsettings.json file in the content root. A missing or unparsable
            // file ends up in the catch below, and startup continues.
            var json = System.IO.File.ReadAllText(appSettingsPath);
            var root = System.Text.Json.Nodes.JsonNode.Parse(json)!;
            var existing = root["Anthropic"]?["ApiKey"]?.GetValue<string>() ?? string.Empty;
            var fromEnv  = app.Configuration["Anthropic:ApiKey"] ?? string.Empty;
            var changed  = false;

            if (string.IsNullOrWhiteSpace(existing) && !string.IsNullOrWhiteSpace(fromEnv))
            {
                // A section absent from the file is added.
                (root["Anthropic"] ??= new JsonObject())["ApiKey"] = fromEnv;
                changed = true;
            }

            var dropExisting  = root["DropFolder"]?["Path"]?.GetValue<string>() ?? string.Empty;
            var filesExisting = root["FilesFolder"]?["Path"]?.GetValue<string>() ?? string.Empty;

            if (string.IsNullOrWhiteSpace(dropExisting))
            {
                // These are the same paths used as fallbacks above. Persisting them keeps the file
                // and the runtime defaults in agreement.
                (root["DropFolder"] ??= new JsonObject())["Path"] = @"C:\DocImageSort\Drop";
                changed = true;
            }
            if (string.IsNullOrWhiteSpace(filesExisting))
            {
                (root["FilesFolder"] ??= new JsonObject())["Path"] = @"C:\DocImageSort\Files";
                changed = true;
            }

            // The file is written only when something was filled in, so an already complete file
            // is left untouched.
            if (changed)
            {
                var opts = new System.Text.Json.JsonSerializerOptions { WriteIndented = true };
                System.IO.File.WriteAllText(appSettingsPath, root.ToJsonString(opts));
                app.Logger.LogInformation("Dev: appsettings.json seeded with default paths and/or API key");
            }
        }
        catch (Exception ex)
        {
            app.Logger.LogWarning(ex, "Dev: Failed to seed Anthropic API key into appsettings.json");
        }
    }

    // Seed admin user and trial subscription on first run
    // Seed users from config  all verified, ready to log in
    if (!db.Users.Any())
    {
        var adminEmails = app.Configuration.GetSection("AdminEmails").Get<string[]>() ?? Array.Empty<string>();
        // First() cannot find an empty table here, because a tier is seeded above whenever none
        // exist.
        var defaultTier = db.Tiers.First();
        // When Licensing:TrialDays is not set, trials last 14 days. For example, a seed at 10:00
        // UTC on day 1 ends at 10:00 UTC on day 15.
        int trialDays   = app.Configuration.GetValue<int>("Licensing:TrialDays", 14);

        var seedUsers = app.Configuration.GetSection("DevSeedUsers").Get<List<DevSeedUser>>() ?? new();

        foreach (var seed in seedUsers)
        {
            var email = seed.Email.Trim().ToLowerInvariant();
            // The admin list is compared case-insensitively, so its casing need not match the seed
            // entry.
            var role  = adminEmails.Any(a => a.Equals(email, StringComparison.OrdinalIgnoreCase)) ? "Admin" : "User";

            var user = new User
            {
                FirstName       = seed.FirstName,
                LastName        = seed.LastName,
                Email           = email,
                PasswordHash    = BCrypt.Net.BCrypt.HashPassword(seed.Password),
                Role            = role,
                IsActive        = true,
                IsEmailVerified = true,
                CreatedBy       = "seed",
                UpdatedBy       = "seed"
            };
            db.Users.Add(user);
            // SaveChanges must run before the subscription is built, because user.Id is only
            // assigned by the database on insert. Without it, the subscription would point at user
            // 0.
            db.SaveChanges();

            db.Subscriptions.Add(new Subscription
            {
                UserId               = user.Id,
                TierId               = defaultTier.Id,
                Status               = SubscriptionStatus.Trial,
                TrialEndsAt          = DateTime.UtcNow.AddDays(trialDays),
                CreatedBy            = "seed",
                UpdatedBy            = "seed"
            });
            // Each user and its subscription are saved separately. A failure partway through
            // leaves earlier users in place, and because Users is then non-empty, the whole seed
            // block is skipped on the next start.
            db.SaveChanges();
        }
    }
}

// CORS runs before authentication so that preflight requests from the dev client get their headers
// without needing a token.
app.UseCors("AllowReact");
if (!app.Environment.IsDevelopment())
    app.UseHttpsRedirection();
app.UseAuthentication();
app.UseAuthorization();
// The subscription gate runs after authentication and authorization, so the request's user
// identity is already established when it checks the subscription.
app.UseMiddleware<SubscriptionGateMiddleware>();
// UseDefaultFiles only rewrites "/" to index.html. It has to come before UseStaticFiles, which
// actually serves the file.
app.UseDefaultFiles();
app.UseStaticFiles();
app.MapControllers();
// Any unmatched path returns index.html, so client-side routes survive a page reload. Mistyped API
// URLs also receive the HTML page instead of a 404.
app.MapFallbackToFile("index.html");

app.Run();
