/*
 * EF Core context over the application's tables. Each DbSet property calls Set<T>() on every
 * access instead of holding a field. OnModelCreating adds two rules on top of EF's conventions:
 * subscription status stored as its name in a text column, and a one-to-one link from user to
 * subscription.
 */
using DocImageSort.Api.Models;
using Microsoft.EntityFrameworkCore;

namespace DocImageSort.Api.Data;

public class AppDbContext : DbContext
{
    public AppDbContext(DbContextOptions<AppDbContext> options) : base(options) { }

    public DbSet<User>          Users          => Set<User>();
    public DbSet<Subscription>  Subscriptions  => Set<Subscription>();
    public DbSet<Tier>          Tiers          => Set<Tier>();
    public DbSet<DocType>       DocTypes       => Set<DocType>();
    public DbSet<Document>      Documents      => Set<Document>();
    public DbSet<Borrower>      Borrowers      => Set<Borrower>();
    public DbSet<LoanFile>      LoanFiles      => Set<LoanFile>();
    public DbSet<ProcessingLog> ProcessingLogs => Set<ProcessingLog>();

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // Stored by name, as the Subscriptions table's TEXT default 'Trial' expects.
        modelBuilder.Entity<Subscription>()
            .Property(s => s.Status)
            .HasConversion<string>();

        // One subscription per user, keyed by Subscription.UserId.
        modelBuilder.Entity<User>()
            .HasOne(u => u.Subscription)
            .WithOne(s => s.User)
            .HasForeignKey<Subscription>(s => s.UserId);
    }
}
