/*
 * Prepares the local SQLite database at startup. If the current-version file is missing, it
 * creates the file, then looks for an older versioned file and copies its work times and login
 * results across. The copy also writes a version row. CheckDB sets _dbPath to the found legacy
 * file before it calls TryImport, and TryImport points the static LegacyContext connection string
 * at that path. Failures are logged and swallowed, so startup goes on with whatever database state
 * results.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using TimeTracking.Model;
using TimeTracking.Model.Legacy;
using TimeTracking.Providers;
using TimeTracking.Services;

namespace TimeTracking.Model
{
    internal class LegacyDBImporter
    {
        /// <summary>
        /// Path of the legacy file chosen by CheckDB; TryImport reads it.
        /// </summary>
        private string _dbPath;

        /// <summary>
        /// Created and disposed inside TryImport, on both the success and failure paths.
        /// </summary>
        private Context _dbContext;
        private ILogger<LocalStoreSQLiteProvider> _logger;

        /// <summary>
        /// Only logged; the version row actually written uses DB.DBPathProvider.dbVer.
        /// </summary>
        private string _newDBVersion = "0";

        public LegacyDBImporter(ILogger<LocalStoreSQLiteProvider> logger)
        {
            _logger = logger;
        }

        internal void CheckDB()
        {
            _logger.LogInformation("CheckDB");
            _logger.LogInformation("Default db path " + DB.DBPathProvider.DBFullPath);
            try
            {
                // When the current file already exists, nothing is imported; EnsureCreated only
                // adds tables to a database that has none.
                if (File.Exists(DB.DBPathProvider.DBFullPath))
                {
                    using (Context c = new Context())
                    {
                        c.Database.EnsureCreated();
                        c.Database.CloseConnection();
                    }
                    _logger.LogInformation($"DB exist, ver {DB.DBPathProvider.dbVer}");
                }
                else
                {
                    // Creating the current file first means later runs take the branch above, so
                    // an import is attempted only on the run where the file was absent.
                    using (Context c = new Context())
                    {
                        c.Database.EnsureCreated();
                        c.Database.CloseConnection();
                    }
                    // The search starts one version below the current one, newest first. For
                    // example, with dbVer 5 it tries versions 4, 3, 2, 1 and finally 0.
                    var testVer = DB.DBPathProvider.dbVer - 1;
                    var testPath = DB.DBPathProvider.DBFullPathWithVer(testVer);


                    // The loop stops at the first existing file or when testVer reaches 0. Path 0
                    // is then tested by the check below, not inside the loop.
                    while (!File.Exists(testPath) && testVer > 0)
                    {
                        _logger.LogInformation("Check " + testPath);
                        testVer--;
                        testPath = DB.DBPathProvider.DBFullPathWithVer(testVer);
                        
                    }
                    // If no older file exists, the freshly created database stays empty.
                    if (File.Exists(testPath))
                    {
                        _logger.LogInformation("Legacy db path " + testPath);
                        _dbPath = testPath;                        
                        TryImport();
                    }
                }
                _logger.LogInformation("DB is ready!");
            }
            catch(Exception ex)
            {
                // Any exception is logged here and not rethrown, so callers can't tell a failed
                // check from a successful one.
                _logger.LogError(ex, ex.Message);
            }
        }

        /// <summary>
        /// Deletes a file if it exists; a failed delete is logged at information level and not
        /// rethrown.
        /// </summary>
        private void TryDelete(string path)
        {
            if (File.Exists(path))
            {
                try
                {
                    File.Delete(path);
                } catch (Exception ex)
                {
                    _logger.LogInformation(ex, ex.Message);
                }
            }
        }


        private bool TryImport()
        {
            // Static, so the connection string is set before the legacy context is built and stays
            // set after this method returns.
            LegacyContext.cs = "Data Source=" + _dbPath + ";Cache=Shared";

            LegacyContext legacyContext = new LegacyContext();
            try
            {
                // If the legacy file can't be opened, the method returns false without touching
                // the new database.
                if (!legacyContext.Database.CanConnect())
                {
                    _logger.LogError("Can not conect to legacyDB " + _dbPath);
                    legacyContext.Dispose();
                    return false;
                }
                // Opening explicitly keeps one connection for both enumerations below.
                legacyContext.Database.OpenConnection();
                _dbContext = new Context();
                _dbContext.Database.EnsureCreated();
                _logger.LogInformation("Start migration working time, legacy db path " + legacyContext.Database.GetConnectionString());
                // Ids are not copied, so the new database assigns fresh keys. FinishStatus is
                // forced to NotFinished, and the empty login passed to the constructor is replaced
                // by the legacy UserLogin.
                foreach (TimeTracking.Model.Legacy.WorkTime w in legacyContext.WorkTime) //Migracja wyników pomiaru czasu.
                {
                    _dbContext.WorkTime.Add(new WorkTime(userLogin : "")
                    {
                        CountedSeconds = w.CountedSeconds,
                        FinishStatus = (int)FinishStatus.NotFinished,
                        StartDate = w.StartDate,
                        StopDate = w.StopDate,
                        RevId = w.RevId,
                        TaskId = w.TaskId,
                        TimeAmount = w.TimeAmount,
                        IsStartedAndSync = w.IsStartedAndSync,
                        IsStoppedAndSync = w.IsStoppedAndSync,
                        IsStopped = w.IsStopped, 
                        ErrorMsgOnSync = w.ErrorMsgOnSync,
                        HasErrorDuringSync = w.HasErrorDuringSync,
                        LastSyncDateTime = w.LastSyncDateTime,
                        UserLogin = w.UserLogin, 
                        IsDelegation = false //Tego nie mogę zrobić, bo musiałbym łączyć z w NedContext, a po co mi tyle detali
                    });
                    _logger.LogInformation($"Add wt {w.Id}");
                }


                // Rows are copied field by field; locale is not copied and stays null. A repeated
                // access token fails at SaveChanges and lands in the catch.
                foreach (LoginResult w in legacyContext.LoginResults) //Logowanie.
                {
                    _dbContext.LoginResults.Add(new LoginResult()
                    {
                        Successful = w.Successful,
                        error_description = w.error_description,
                        expires_in = w.expires_in,
                        access_token = w.access_token,
                        token_type = w.token_type,
                        scope = w.scope,
                        refresh_token = w.refresh_token,
                        user_email = w.user_email,
                        user_pasword = w.user_pasword,
                        ExpireOn = w.ExpireOn
                    });
                    _logger.LogInformation("Add user login " + w.user_email);
                }

                // Work times and logins are committed together, before the version row. A failure
                // here leaves no version row.
                _dbContext.SaveChanges();

                _logger.LogInformation("Add new DB version " + _newDBVersion);
                // Records the current dbVer, not an old version, as the version of the imported
                // data.
                _dbContext.DBVersion.Add(new DBVersion()
                {
                    Version = DB.DBPathProvider.dbVer.ToString()
                });
                
                _dbContext.SaveChanges();
                _dbContext.Dispose();

                legacyContext.Database.CloseConnection();
                legacyContext.Dispose();
            }
            catch(Exception ex)
            {
                // If the second save fails, the data from the first save stays committed. Both
                // contexts are disposed and false is returned.
                _logger.LogError(ex, "Error durring import legacy DB, on data import, " + ex.Message);
                if(ex.InnerException != null)
                    _logger.LogError(ex.InnerException, "Error durring import legacy DB, on data import, " + ex.InnerException.Message);
                _dbContext?.Dispose();
                legacyContext.Database.CloseConnection();
                legacyContext.Dispose();

                return false;
            }


            return true;
        }
    }
}
