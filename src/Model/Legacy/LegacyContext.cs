/*
 * Entity Framework Core context over an older SQLite file holding work times, user profiles and
 * login results. Keys are set explicitly, with LoginResult keyed by its access_token string.
 */
using Microsoft.EntityFrameworkCore;

namespace TimeTracking.Model.Legacy
{

    public class LegacyContext : DbContext
    {
        /// <summary>
        /// A relative data source, so the file is found relative to the process's current
        /// directory; being a mutable static, it is read in OnConfiguring each time a context is
        /// configured.
        /// </summary>
        public static string cs = "Data Source=SqLite.db";

        public DbSet<WorkTime> WorkTime { get; set; }
        public DbSet<UserProfile> UserProfiles { get; set; }
        public DbSet<LoginResult> LoginResults { get; set; } 
        protected override void OnConfiguring(DbContextOptionsBuilder options)
            => options.UseSqlite(cs);

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            base.OnModelCreating(modelBuilder);

            modelBuilder.Entity<WorkTime>().HasKey(l => l.Id);
            modelBuilder.Entity<UserProfile>().HasKey(p => p.Id);
            // Each access token string identifies one row, so saving a duplicate token conflicts.
            modelBuilder.Entity<LoginResult>().HasKey(l => l.access_token);
        }
    }
}
