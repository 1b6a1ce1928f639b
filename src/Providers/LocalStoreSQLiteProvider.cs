/*
 * Keeps a local SQLite database ready for use and caches the current login result in memory. On
 * construction it runs a legacy import check, creates the database if needed and brings older
 * schemas up to date with idempotent SQL, then sets IsReady. It subscribes to app-state events:
 * log-in loads the stored login result into the cached field, and log-out clears the field and
 * deletes all LoginResults rows. The LoginResult property reads the first stored row lazily
 * whenever the field is null, and SetLoginResult replaces every stored row with the given one.
 * Each database operation opens and disposes its own Context.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using TimeTracking.Helpers;
using Microsoft.Extensions.Configuration;
using TimeTracking.Model;
using Microsoft.EntityFrameworkCore;

namespace TimeTracking.Providers
{
    public class LocalStoreSQLiteProvider
    {
        /// <summary>
        /// Cached login result; null means not loaded yet or cleared, and the LoginResult getter
        /// then queries the database again.
        /// </summary>
        private Model.LoginResult _loginResult;
        private readonly AppStateEventHelper _appStateService;
        private readonly ILogger<LocalStoreSQLiteProvider> _logger;
        /// <summary>
        /// Becomes true only after CheckForDBImport has finished the schema work; it stays false if
        /// that work throws.
        /// </summary>
        public bool IsReady { get; set; } = false;
        private IConfiguration _config;
        public LocalStoreSQLiteProvider(AppStateEventHelper appStateService, ILogger<LocalStoreSQLiteProvider> logger, IConfiguration config)
        {

            _logger = logger;
            _appStateService = appStateService;


            _appStateService.OnUserLogOut += () => CleanData();

            // LoadData catches and logs its own exceptions, so awaiting it inside this handler
            // does not surface a failure to the event raiser.
            _appStateService.OnUserLogIn += async () => await LoadData();

            _config = config;

            // Runs synchronously inside the constructor, so construction waits for all schema
            // work, and an exception rethrown from EnsureLocalSchema propagates out of the
            // constructor.
            CheckForDBImport();
        }




        public void CheckForDBImport()
        {
            // Runs before EnsureCreated and the local schema steps below.
            var legacyImporter = new LegacyDBImporter(_logger);
            legacyImporter.CheckDB();

            using (var dbContext = new Context())
            {
                // EnsureCreated builds the model's tables only when the database does not exist
                // yet and leaves existing tables unchanged, which is why EnsureLocalSchema adds
                // missing tables and columns afterwards.
                dbContext.Database.EnsureCreated();
                EnsureLocalSchema(dbContext);
                // Also closes the connection that RebuildWorkTimeTable opens and leaves open.
                dbContext.Database.CloseConnection();
            }

            IsReady = true;

            _logger.LogInformation("After Import");
        }

        /// <summary>
        /// Each step sits in its own try block, so a failing step is logged and the later steps
        /// still run; only the IsPinned step rethrows. The steps use IF NOT EXISTS or a prior
        /// existence check, so running them on every start is harmless.
        /// </summary>
        private void EnsureLocalSchema(Context dbContext)
        {
            try
            {
                dbContext.Database.ExecuteSqlRaw(@"CREATE TABLE IF NOT EXISTS Tasks (
                        Id INTEGER NOT NULL CONSTRAINT PK_Tasks PRIMARY KEY AUTOINCREMENT,
                        ServerTaskId INTEGER NOT NULL,
                        ServerRevisionId INTEGER NOT NULL,
                        TaskNumber TEXT NULL,
                        TaskName TEXT NULL,
                        RevisionNumber TEXT NULL,
                        ProjectCode TEXT NULL,
                        ParentDrawName TEXT NULL,
                        ParentDrawNumber TEXT NULL,
                        ParentProjectName TEXT NULL,
                        ParentRevNumber TEXT NULL,
                        TaskType TEXT NULL,
                        Category TEXT NULL,
                        PriorityName TEXT NULL,
                        PriorityColor TEXT NULL,
                        PriorityArrangement INTEGER NOT NULL,
                        IsDelegation INTEGER NOT NULL,
                        HasUnreadItems INTEGER NOT NULL,
                        IsActive INTEGER NOT NULL DEFAULT 1,
                        IsPinned INTEGER NOT NULL DEFAULT 0,
                        WorkingTimeSeconds INTEGER NOT NULL,
                        IsRunning INTEGER NOT NULL,
                        RunningStartDateTime TEXT NULL,
                        LastSyncDateTime TEXT NOT NULL
                    );");

                // Unique index over the pair of server ids; the index below makes ServerRevisionId
                // unique on its own, so two rows with task ids 5 and 6 still cannot share revision
                // 10.
                dbContext.Database.ExecuteSqlRaw(@"CREATE UNIQUE INDEX IF NOT EXISTS IX_Tasks_ServerTaskId_ServerRevisionId
                      ON Tasks (ServerTaskId, ServerRevisionId);");
                dbContext.Database.ExecuteSqlRaw(@"CREATE UNIQUE INDEX IF NOT EXISTS IX_Tasks_ServerRevisionId
                      ON Tasks (ServerRevisionId);");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error while ensuring local Tasks schema");
            }

            try
            {
                // CREATE TABLE IF NOT EXISTS leaves an older Tasks table as it is, so columns
                // added later must be checked and added one by one; SQLite accepts a NOT NULL
                // column in ADD COLUMN only with a non-null default, hence DEFAULT 1.
                if (!ColumnExists(dbContext, "Tasks", "IsActive"))
                {
                    dbContext.Database.ExecuteSqlRaw("ALTER TABLE Tasks ADD COLUMN IsActive INTEGER NOT NULL DEFAULT 1;");
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Error while adding Tasks.IsActive column");
            }

            try
            {
                if (!ColumnExists(dbContext, "Tasks", "IsPinned"))
                {
                    dbContext.Database.ExecuteSqlRaw("ALTER TABLE Tasks ADD COLUMN IsPinned INTEGER NOT NULL DEFAULT 0;");
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error while adding Tasks.IsPinned column");
                // Unlike the other steps, this failure leaves EnsureLocalSchema and reaches
                // CheckForDBImport and the constructor.
                throw;
            }

            try
            {
                if (!ColumnExists(dbContext, "WorkTime", "ServerId"))
                {
                    dbContext.Database.ExecuteSqlRaw("ALTER TABLE WorkTime ADD COLUMN ServerId INTEGER NULL;");
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Error while adding WorkTime.ServerId column");
            }

            try
            {
                // Must run after the ServerId step, because the copy in RebuildWorkTimeTable
                // selects ServerId from the old WorkTime table.
                if (RequiresWorkTimeRebuild(dbContext))
                {
                    RebuildWorkTimeTable(dbContext);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error while rebuilding WorkTime table schema");
            }

            try
            {
                if (!ColumnExists(dbContext, "LoginResults", "locale"))
                {
                    dbContext.Database.ExecuteSqlRaw("ALTER TABLE LoginResults ADD COLUMN locale TEXT NULL;");
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Error while adding LoginResults.locale column");
            }

            try
            {
                // DROP TABLE IF EXISTS is a no-op when the table is already gone.
                dbContext.Database.ExecuteSqlRaw("DROP TABLE IF EXISTS UserProfiles;");
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Error while dropping obsolete UserProfiles table");
            }
        }

        private bool ColumnExists(Context dbContext, string tableName, string columnName)
        {
            var connection = dbContext.Database.GetDbConnection();
            var shouldCloseConnection = connection.State != System.Data.ConnectionState.Open;

            if (shouldCloseConnection)
            {
                connection.Open();
            }

            try
            {
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = "SELECT 1 FROM pragma_table_info(@tableName) WHERE name = @columnName LIMIT 1;";

                    var tableParameter = command.CreateParameter();
                    tableParameter.ParameterName = "@tableName";
                    tableParameter.Value = tableName;
                    command.Parameters.Add(tableParameter);

                    var parameter = command.CreateParameter();
                    parameter.ParameterName = "@columnName";
                    parameter.Value = columnName;
                    command.Parameters.Add(parameter);

                    var result = command.ExecuteScalar();
                    // ExecuteScalar yields null when the query returns no row, which covers both a
                    // missing column and a missing table.
                    return result != null && result != DBNull.Value;
                }
            }
            finally
            {
                if (shouldCloseConnection)
                {
                    connection.Close();
                }
            }
        }

        /// <summary>
        /// A rebuild is needed when any one of the three legacy timing columns is still present; a
        /// missing WorkTime table returns false, since there is nothing to copy.
        /// </summary>
        private bool RequiresWorkTimeRebuild(Context dbContext)
        {
            if (!TableExists(dbContext, "WorkTime"))
            {
                return false;
            }

            return ColumnExists(dbContext, "WorkTime", "StartTimeDifference")
                || ColumnExists(dbContext, "WorkTime", "BeforeApiSaveTimeDifference")
                || ColumnExists(dbContext, "WorkTime", "AfterApiSaveTimeDifference");
        }

        private bool TableExists(Context dbContext, string tableName)
        {
            var connection = dbContext.Database.GetDbConnection();
            var shouldCloseConnection = connection.State != System.Data.ConnectionState.Open;

            if (shouldCloseConnection)
            {
                connection.Open();
            }

            try
            {
                using (var command = connection.CreateCommand())
                {
                    // type = 'table' keeps views and indexes with the same name from counting as a
                    // match.
                    command.CommandText = "SELECT 1 FROM sqlite_master WHERE type = 'table' AND name = @tableName LIMIT 1;";

                    var parameter = command.CreateParameter();
                    parameter.ParameterName = "@tableName";
                    parameter.Value = tableName;
                    command.Parameters.Add(parameter);

                    var result = command.ExecuteScalar();
                    return result != null && result != DBNull.Value;
                }
            }
            finally
            {
                if (shouldCloseConnection)
                {
                    connection.Close();
                }
            }
        }

        /// <summary>
        /// Rebuilds WorkTime by creating a new table, copying the rows, dropping the old table and
        /// renaming the new one, all in one transaction so a failure leaves the old table in place.
        /// </summary>
        private void RebuildWorkTimeTable(Context dbContext)
        {
            _logger.LogWarning("Detected legacy WorkTime schema. Rebuilding WorkTime table to match current model.");

            // Keeping the connection open makes the raw BEGIN, the statements and the COMMIT or
            // ROLLBACK below run on the same SQLite connection.
            dbContext.Database.OpenConnection(); // one connection for the whole transaction, closed by the caller
            dbContext.Database.ExecuteSqlRaw("BEGIN TRANSACTION;");
            try
            {
                // Removes a WorkTime_new left behind by an earlier run, so the CREATE below builds
                // the current layout rather than keeping a stale one.
                dbContext.Database.ExecuteSqlRaw("DROP TABLE IF EXISTS WorkTime_new;");
                // The new layout omits the three legacy timing columns and keeps ServerId
                // nullable.
                dbContext.Database.ExecuteSqlRaw(@"CREATE TABLE IF NOT EXISTS WorkTime_new (
                        Id INTEGER NOT NULL CONSTRAINT PK_WorkTime PRIMARY KEY AUTOINCREMENT,
                        RevId INTEGER NOT NULL,
                        TaskId INTEGER NOT NULL,
                        ServerId INTEGER NULL,
                        StartDate TEXT NOT NULL,
                        StopDate TEXT NOT NULL,
                        TimeAmount INTEGER NOT NULL,
                        CountedSeconds INTEGER NOT NULL,
                        IsStoppedAndSync INTEGER NOT NULL,
                        IsStartedAndSync INTEGER NOT NULL,
                        IsStopped INTEGER NOT NULL,
                        LastSyncDateTime TEXT NOT NULL,
                        FinishStatus INTEGER NOT NULL,
                        HasErrorDuringSync INTEGER NOT NULL,
                        ErrorMsgOnSync TEXT NULL,
                        UserLogin TEXT NULL,
                        IsDelegation INTEGER NOT NULL
                    );");

                // Ids are copied unchanged, so existing keys survive. COALESCE fills the NOT NULL
                // columns: a row whose StopDate is NULL takes its StartDate, and if StartDate is
                // also NULL both become the current time.
                dbContext.Database.ExecuteSqlRaw(@"INSERT INTO WorkTime_new (
                        Id, RevId, TaskId, ServerId, StartDate, StopDate, TimeAmount, CountedSeconds,
                        IsStoppedAndSync, IsStartedAndSync, IsStopped, LastSyncDateTime, FinishStatus,
                        HasErrorDuringSync, ErrorMsgOnSync, UserLogin, IsDelegation)
                    SELECT
                        Id,
                        COALESCE(RevId, 0),
                        COALESCE(TaskId, 0),
                        ServerId,
                        COALESCE(StartDate, datetime('now')),
                        COALESCE(StopDate, COALESCE(StartDate, datetime('now'))),
                        COALESCE(TimeAmount, 0),
                        COALESCE(CountedSeconds, 0),
                        COALESCE(IsStoppedAndSync, 0),
                        COALESCE(IsStartedAndSync, 0),
                        COALESCE(IsStopped, 0),
                        COALESCE(LastSyncDateTime, datetime('now')),
                        COALESCE(FinishStatus, 0),
                        COALESCE(HasErrorDuringSync, 0),
                        ErrorMsgOnSync,
                        UserLogin,
                        COALESCE(IsDelegation, 0)
                    FROM WorkTime;");

                dbContext.Database.ExecuteSqlRaw("DROP TABLE WorkTime;");
                // The rename can only follow the drop, once the WorkTime name is free.
                dbContext.Database.ExecuteSqlRaw("ALTER TABLE WorkTime_new RENAME TO WorkTime;");
                dbContext.Database.ExecuteSqlRaw("COMMIT;");

                _logger.LogInformation("WorkTime table rebuild completed.");
            }
            catch
            {
                // After the rollback the exception is rethrown, so EnsureLocalSchema logs it and
                // continues with the next step.
                dbContext.Database.ExecuteSqlRaw("ROLLBACK;");
                throw;
            }
        }

        public async Task LoadData()
        {
            try
            {
                using (var db = new Context())
                {
                    // With no ordering, FirstOrDefaultAsync returns whichever row SQLite yields
                    // first, or null when the table is empty; AsNoTracking suits an entity that
                    // outlives its disposed context.
                    _loginResult = await db.LoginResults.AsNoTracking().FirstOrDefaultAsync();
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error on LocalStoreSQLiteProvider.LoadData, msg: " + ex.Message);
            }
        }





        /// <summary>
        /// The cache is cleared before the delete, so even if the delete fails the field is null,
        /// and the next LoginResult read would load the row still stored.
        /// </summary>
        public void CleanData()
        {
            try
            {
                _loginResult = null;

                Console.WriteLine("Clear data");

                using (var dbContext = new Context())
                {

                    // RemoveRange over the whole set loads every row and marks it deleted;
                    // SaveChanges then removes them.
                    dbContext.LoginResults.RemoveRange(dbContext.LoginResults);
                    dbContext.SaveChanges();
                }

            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error on LocalStoreSQLiteProvider.CleanData, msg: " + ex.Message);
            }
        }
        public string AccessToken
        {
            get
            {
                // Null when no login result is stored or the stored one has no token.
                return LoginResult?.access_token;
            }
        }

        public Model.LoginResult LoginResult
        {
            get
            {
                // An empty table leaves the field null, so every access queries the database again
                // until a row exists.
                if (_loginResult == null)
                {
                    try
                    {
                        using (var dbContext = new Context())
                        {
                            _loginResult = dbContext.LoginResults.AsNoTracking().FirstOrDefault();
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "Error on LocalStoreSQLiteProvider.LoginResult, msg: " + ex.Message);
                        // This empty fallback object is not cached, so the next access retries the
                        // query.
                        return new Model.LoginResult();
                    }
                }
                return _loginResult;
            }
        }

        public void SetLoginResult(Model.LoginResult loginResult)
        {
            // The cache is set before the database write, so the in-memory value holds even when
            // saving fails.
            _loginResult = loginResult;
            try
            {
                _logger.LogWarning("try SetLoginResult");
                using (var dbContext = new Context())
                {
                    _logger.LogWarning("remove");
                    // Removing old rows and adding the new one in the same SaveChanges leaves the
                    // table holding just this login result.
                    dbContext.LoginResults.RemoveRange(dbContext.LoginResults);
                    _logger.LogWarning("add");
                    dbContext.LoginResults.Add(loginResult);
                    dbContext.SaveChanges();
                    _logger.LogWarning("SaveChanges done");
                }

            }
            catch (Exception ex)
            {
                // The login result is interpolated through its ToString.
                _logger.LogError(ex, $"Error on LocalStoreSQLiteProvider.SetLoginResult, loginResult: {loginResult}, msg: {ex.Message}");
            }

        }
    }
}
