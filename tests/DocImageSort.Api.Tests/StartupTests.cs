/*
 * Integration tests that start the API through ApiFactory on a temporary root folder and check
 * what startup does. The first test starts the host twice over the same root to show that seeding
 * the tier, doc types, users and subscriptions happens only once. The second test drops files into
 * the drop folder and polls until HEIC files turn into JPEGs while other files stay untouched.
 * Reading Server makes the host start before any assertion runs.
 */
using DocImageSort.Api.Models;
using Microsoft.EntityFrameworkCore;

namespace DocImageSort.Api.Tests;

public class StartupTests
{
    /// <summary>
    /// The first email has spaces and capitals, so the test expects it trimmed and lowercased; it
    /// then matches AdminEmails and gets the Admin role, and TrialDays of 10 sets when the trial
    /// ends.
    /// </summary>
    private static readonly Dictionary<string, string?> Seeds = new()
    {
        ["DevSeedUsers:0:Email"] = " Boss@Example.com ", ["DevSeedUsers:0:FirstName"] = "Bo",
        ["DevSeedUsers:0:LastName"] = "Ss", ["DevSeedUsers:0:Password"] = "Passw0rd!",
        ["DevSeedUsers:1:Email"] = "clerk@example.com", ["DevSeedUsers:1:FirstName"] = "Cy",
        ["DevSeedUsers:1:LastName"] = "Lk", ["DevSeedUsers:1:Password"] = "Passw0rd!",
        ["AdminEmails:0"] = "boss@example.com",
        ["Licensing:TrialDays"] = "10",
    };

    [Fact]
    public void Start_creates_folders_and_seeds_tier_doc_types_and_users_once()
    {
        string root;
        using (var factory = new ApiFactory(Seeds))
        {
            // Root is kept so the second factory reuses the same folder and the data stored there.
            root = factory.Root;
            _ = factory.Server;
            Assert.True(Directory.Exists(Path.Combine(root, "drop")));
            Assert.True(Directory.Exists(Path.Combine(root, "files")));
            Assert.Equal("Basic", factory.Db(db => db.Tiers.Single().TierName));
            Assert.Equal(46, factory.Db(db => db.DocTypes.Count()));

            var users = factory.Db(db => db.Users.Include(u => u.Subscription).OrderBy(u => u.Email).ToList());
            Assert.Equal(["boss@example.com", "clerk@example.com"], users.Select(u => u.Email));
            Assert.Equal(["Admin", "User"], users.Select(u => u.Role));
            Assert.All(users, u =>
            {
                Assert.True(u.IsEmailVerified);
                Assert.Equal(SubscriptionStatus.Trial, u.Subscription!.Status);
                // The five-minute window covers the time between seeding and this check.
                Assert.InRange(u.Subscription.TrialEndsAt!.Value, DateTime.UtcNow.AddDays(10).AddMinutes(-5), DateTime.UtcNow.AddDays(10));
                Assert.True(BCrypt.Net.BCrypt.Verify("Passw0rd!", u.PasswordHash));
            });
        }

        // A second start over the same root must add nothing, so every count matches the first
        // run.
        using var again = new ApiFactory(Seeds, root);
        _ = again.Server;
        Assert.Equal(1, again.Db(db => db.Tiers.Count()));
        Assert.Equal(46, again.Db(db => db.DocTypes.Count()));
        Assert.Equal(2, again.Db(db => db.Users.Count()));
        Assert.Equal(2, again.Db(db => db.Subscriptions.Count()));
    }

    [Fact]
    public async Task Dropped_heic_becomes_jpeg_and_other_files_stay()
    {
        using var factory = new ApiFactory();
        _ = factory.Server;
        var drop = Path.Combine(factory.Root, "drop");
        File.WriteAllText(Path.Combine(drop, "note.txt"), "keep me");
        // Same-named JPEGs of the user's stay, whether the conversion works or fails.
        File.WriteAllText(Path.Combine(drop, "mine.jpg"), "my own photo");
        File.WriteAllText(Path.Combine(drop, "broken.jpg"), "mine too");
        // This file is not an image, so its conversion fails and both it and broken.jpg stay.
        File.WriteAllText(Path.Combine(drop, "broken.heic"), "not a photo");
        var heic = Path.Combine(AppContext.BaseDirectory, "TestData", "photo.heic");
        File.Copy(heic, Path.Combine(drop, "photo.heic"));
        File.Copy(heic, Path.Combine(drop, "mine.heic"));

        var jpeg = Path.Combine(drop, "photo.jpg");
        // Because mine.jpg already exists, the converted mine.heic is expected under this numbered
        // name instead of replacing the user's file.
        var mine = Path.Combine(drop, "mine (1).jpg");
        // A conversion counts as done only once the JPEG exists and the source HEIC is gone.
        bool Converted(string heicName, string jpegPath) => File.Exists(jpegPath) && !File.Exists(Path.Combine(drop, heicName));
        // The conversion runs in the background, so this polls up to 60 times at 250 ms, about 15
        // seconds.
        for (var i = 0; i < 60 && !(Converted("photo.heic", jpeg) && Converted("mine.heic", mine)); i++)
            await Task.Delay(250);

        Assert.False(File.Exists(Path.Combine(drop, "photo.heic")));
        // Opening the output with ImageMagick checks that it is really JPEG data and not just a
        // renamed file.
        using (var image = new ImageMagick.MagickImage(jpeg))
            Assert.Equal(ImageMagick.MagickFormat.Jpeg, image.Format);
        Assert.Equal("keep me", File.ReadAllText(Path.Combine(drop, "note.txt")));
        Assert.Equal("my own photo", File.ReadAllText(Path.Combine(drop, "mine.jpg")));
        Assert.Equal("mine too", File.ReadAllText(Path.Combine(drop, "broken.jpg")));
        Assert.True(File.Exists(Path.Combine(drop, "broken.heic")));
        Assert.False(File.Exists(Path.Combine(drop, "mine.heic")));
        using (var image = new ImageMagick.MagickImage(mine))
            Assert.Equal(ImageMagick.MagickFormat.Jpeg, image.Format);
    }
}
