using Microsoft.Data.Sqlite;
using TimeTracking.Model;
using TimeTracking.Model.Legacy;
using Xunit;

namespace TimeTracking.Tests;

public class LegacyImportTests
{
    [Fact]
    public void AnOlderDatabaseInUserDataIsImportedOnFirstStart()
    {
        var userData = StandIns.NewUserDataDir();
        var legacyPath = Path.Combine(userData, "SqLite0.db");
        // Pooling=False keeps no pooled connection holding the file once the context is disposed,
        // so its bytes can be read now and compared at the end.
        LegacyContext.cs = $"Data Source={legacyPath};Pooling=False";
        using (var legacy = new LegacyContext())
        {
            legacy.Database.EnsureCreated();
            var day = DateTime.Today.AddDays(-2).AddHours(9);
            legacy.WorkTime.Add(new Model.Legacy.WorkTime { RevId = 3001, TaskId = 30, StartDate = day, StopDate = day.AddHours(1), TimeAmount = 3600, IsStopped = true, IsStartedAndSync = true, IsStoppedAndSync = true, UserLogin = "legacy@rennetia.local" });
            legacy.WorkTime.Add(new Model.Legacy.WorkTime { RevId = 3002, TaskId = 31, StartDate = day.AddHours(2), StopDate = day.AddHours(3), TimeAmount = 3600, IsStopped = true, IsStartedAndSync = true, IsStoppedAndSync = true, UserLogin = "legacy@rennetia.local" });
            legacy.LoginResults.Add(new LoginResult { access_token = "legacy-token", refresh_token = "legacy-refresh", user_email = "legacy@rennetia.local", ExpireOn = DateTime.Now.AddDays(-1) });
            legacy.SaveChanges();
        }
        var legacyBytes = File.ReadAllBytes(legacyPath);

        using (var host = StandIns.StartHost(userData, launchApp: true, "http://127.0.0.1:1/"))
        {
            host.WaitForLine("window 1 opened");
        }

        using var db = new SqliteConnection($"Data Source={Path.Combine(userData, "SqLite1.db")};Pooling=False");
        db.Open();
        List<string> Query(string sql)
        {
            using var command = db.CreateCommand();
            command.CommandText = sql;
            using var reader = command.ExecuteReader();
            var values = new List<string>();
            while (reader.Read()) values.Add(reader.GetValue(0).ToString());
            return values;
        }
        Assert.Equal(new[] { "3001", "3002" }, Query("SELECT RevId FROM WorkTime ORDER BY RevId"));
        Assert.Equal(new[] { "legacy@rennetia.local" }, Query("SELECT user_email FROM LoginResults"));
        Assert.Equal(new[] { "1" }, Query("SELECT Version FROM DBVersion"));
        Assert.Equal(legacyBytes, File.ReadAllBytes(legacyPath));
    }
}
