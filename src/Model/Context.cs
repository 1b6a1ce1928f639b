/*
 * Sets up an Entity Framework Core context over a SQLite file whose path comes from
 * DB.DBPathProvider.DBFullPath. It maps login results, work times, tasks and version rows, and
 * sets their keys and unique indexes. DBVersion rows record which database version the data
 * belongs to.
 */
using Microsoft.EntityFrameworkCore;
using TimeTracking.Model.Legacy;
using TimeTracking.Providers;

namespace TimeTracking.Model
{
    public class Context : DbContext
    {
        /// <summary>
        /// Static fields are set before any instance exists, so each new context builds this string
        /// from whatever dbPath holds when it is constructed.
        /// </summary>
        public string cs = "Data Source=" + dbPath + ";Cache=Shared";

        public static string dbPath = DB.DBPathProvider.DBFullPath;

        public Context ()
        {

        }

        public DbSet<LoginResult> LoginResults { get; set; }

        public DbSet<WorkTime> WorkTime { get; set; }

        public DbSet<WorkingTaskBase> Tasks { get; set; }

        public DbSet<DBVersion> DBVersion { get; set; }

        protected override void OnConfiguring(DbContextOptionsBuilder options)
        => options.UseSqlite(cs);

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            base.OnModelCreating(modelBuilder);

            // Login rows are keyed by access token, so two rows with the same token can't be
            // saved.
            modelBuilder.Entity<LoginResult>()
                .HasKey(l=>l.access_token);

            modelBuilder.Entity<WorkTime>()
                .HasKey(l => l.Id);

            modelBuilder.Entity<WorkingTaskBase>()
                .HasKey(l => l.Id);

            modelBuilder.Entity<WorkingTaskBase>()
                .HasIndex(t => new { t.ServerTaskId, t.ServerRevisionId })
                .IsUnique();

            // ServerRevisionId is also unique on its own, so two tasks can never share a revision
            // id, even with different task ids.
            modelBuilder.Entity<WorkingTaskBase>()
                .HasIndex(t => t.ServerRevisionId)
                .IsUnique();

            modelBuilder.Entity<DBVersion>()
                .HasKey(l => l.Id);
        }

    }

    public class DBVersion
    {
        public int Id { get; set; }

        public string Version { get; set; }

        public DBVersion()
        {

        }
    }
}
