/*
 * Integration tests that start the worker host, wait until its jobs have written to a local
 * PostgreSQL database, then read the tables back. WorkerRun is a collection fixture that runs once
 * for the collection: it empties the tables, seeds a stale group 99, runs the host until Landed
 * holds, then stops it. Every test in the "database" collection then sees that same settled state.
 * Execute and Rows open a fresh connection on every call. The last test edits appsettings.json and
 * starts the host again, so it shares state with the fixture through both the database and that
 * file.
 */
using Microsoft.Extensions.Hosting;
using Npgsql;
using Xunit;

namespace WorkerServiceACM_V5.Tests
{
    /// <summary>
    /// Runs the worker as Program builds it, on this folder's appsettings.json (Interval 1), against
    /// the stand-ins that stubs/setup.sh brings up, until one tick's three jobs have landed.
    /// </summary>
    public class WorkerRun : IAsyncLifetime
    {
        public const string Database = "Host=localhost;Database=acm;Username=acm;Password=backend";

        public async Task InitializeAsync()
        {
            // Group 99 is seeded so Landed can tell when the groups job has replaced GROUPS, and
            // the truncate clears rows left by an earlier run.
            Execute("TRUNCATE TABLE IDENTITIES, GRUPOSUSERS, CREDENTIALS, GROUPS, USERS; INSERT INTO GROUPS VALUES (99, 'Old')");
            using IHost host = Program.CreateHost(Array.Empty<string>());
            await host.StartAsync();
            // Waits at most 60 × 500 ms = 30 s, and Until returns without failing if Landed never
            // holds, so the tests then fail on their own asserts.
            await Until(Landed, 500);
            // Stopping the host before any test runs keeps later ticks from changing the tables
            // while tests read them.
            await host.StopAsync();
        }

        /// <summary>Checks done every pause milliseconds until it holds, 60 times at most.</summary>
        public static async Task Until(Func<bool> done, int pause)
        {
            // done is checked before each pause, so a condition that already holds returns at
            // once; after 60 failed checks the loop ends silently.
            for (int wait = 0; wait < 60 && !done(); wait++)
            {
                await Task.Delay(pause);
            }
        }

        /// <summary>
        /// All three must hold, 15 users, at least one credential and group 99 gone, which shows
        /// that each job of one tick has written.
        /// </summary>
        private static bool Landed() =>
            Rows("SELECT ID FROM USERS").Count == 15 && Rows("SELECT id FROM CREDENTIALS").Count > 0
            && !Rows("SELECT GroupID FROM GROUPS").Contains("99");

        public Task DisposeAsync() => Task.CompletedTask;

        public static void Execute(string sql)
        {
            using var conn = new NpgsqlConnection(Database);
            conn.Open();
            new NpgsqlCommand(sql, conn).ExecuteNonQuery();
        }

        /// <summary>Each row's columns joined by '|'.</summary>
        public static List<string> Rows(string sql)
        {
            using var conn = new NpgsqlConnection(Database);
            conn.Open();
            using var reader = new NpgsqlCommand(sql, conn).ExecuteReader();
            var rows = new List<string>();
            while (reader.Read())
            {
                // Each column index maps to its value through GetValue, and string.Join turns
                // those values into text, so a row (10, 'Staff') becomes "10|Staff".
                rows.Add(string.Join("|", Enumerable.Range(0, reader.FieldCount).Select(reader.GetValue)));
            }
            return rows;
        }
    }

    /// <summary>
    /// xUnit creates one WorkerRun for every class in the "database" collection and does not run
    /// that collection's tests in parallel.
    /// </summary>
    [CollectionDefinition("database")]
    public class DatabaseCollection : ICollectionFixture<WorkerRun>
    {
    }

    [Collection("database")]
    public class WorkerJobsTests
    {
        [Fact]
        public void UsersJobStoresTheUnlicensedCapOfUsersWithTheirGroupsThenRunsSyncUsers()
        {
            // The sample data holds 17 users; unlicensed, the first 15 are kept.
            Assert.Equal(Enumerable.Range(1, 15).Select(id => id.ToString()), WorkerRun.Rows("SELECT ID FROM IDENTITIES ORDER BY ID"));
            // The exact FirstName|LastName text is compared, so any change in how the users job
            // fills names shows here.
            Assert.Equal("NoName|Ruiz", Assert.Single(WorkerRun.Rows("SELECT FirstName, LastName FROM IDENTITIES WHERE ID = 2")));
            // User 15, the last one kept under the cap, must still have both of its group
            // memberships.
            Assert.Equal(new[] { "10|Staff", "20|Security" }, WorkerRun.Rows("SELECT GroupID, GroupName FROM GRUPOSUSERS WHERE UserID = 15 ORDER BY GroupID"));
            // Group rows must also be dropped for users beyond the cap.
            Assert.Empty(WorkerRun.Rows("SELECT UserID FROM GRUPOSUSERS WHERE UserID > 15"));
            Assert.Equal(15, WorkerRun.Rows("SELECT ID FROM USERS WHERE Active = 1").Count);
        }

        [Fact]
        public void CredentialsJobKeepsOnlyTypeTwoCredentialsWithANumericCardId()
        {
            Assert.Equal(new[] { "100|2|1|4001", "101|2|3|4003", "104|2|6|4006" },
                WorkerRun.Rows("SELECT id, credentialType_id, user_id, card_id FROM CREDENTIALS ORDER BY id"));
            Assert.Equal("1753-01-01", Assert.Single(WorkerRun.Rows("SELECT to_char(startDate, 'YYYY-MM-DD') FROM CREDENTIALS WHERE id = 101")));
        }

        [Fact]
        public void GroupsJobReplacesGroups()
        {
            Assert.Equal(new[] { "10|Staff", "20|Security", "30|Visitors" }, WorkerRun.Rows("SELECT GroupID, GroupName FROM GROUPS ORDER BY GroupID"));
        }

        [Fact]
        public async Task AuthServiceRefusesAWrongPasswordAndTheServiceSignsInAgainOnALaterTick()
        {
            // With a wrong password, a direct AuthService call must throw an HttpRequestException
            // that carries 401, not return a token.
            var exception = await Assert.ThrowsAsync<HttpRequestException>(
                () => new AuthService("localhost:5443", "admin@example.com", "wrong").GetTokenAsync());
            Assert.Equal(System.Net.HttpStatusCode.Unauthorized, exception.StatusCode);

            // The service outlives a refused sign-in: once the right password is back in the
            // settings, a later tick signs in and replaces GROUPS.
            string settings = Path.Combine(AppContext.BaseDirectory, "appsettings.json");
            string log = Path.Combine(AppContext.BaseDirectory, "LogService.txt");
            string shipped = File.ReadAllText(settings);
            // Only log text written after this length is searched, so error lines from earlier
            // runs cannot end the wait.
            int logged = File.ReadAllText(log).Length;
            // Group 99 is put back, so its removal can only come from a later tick that signed in
            // and ran the groups job.
            WorkerRun.Execute("INSERT INTO GROUPS VALUES (99, 'Old')");
            File.WriteAllText(settings, shipped.Replace("YXBpcGFzc3dvcmQ=", Convert.ToBase64String("wrong"u8.ToArray())));
            using IHost host = Program.CreateHost(Array.Empty<string>());
            try
            {
                await host.StartAsync();
                await WorkerRun.Until(() => File.ReadAllText(log).Substring(logged).Contains("Error getting the token"), 100);
                // The right settings are restored only after the error is logged, so at least one
                // refused sign-in happened while the host kept running.
                File.WriteAllText(settings, shipped);
                await WorkerRun.Until(() => !WorkerRun.Rows("SELECT GroupID FROM GROUPS").Contains("99"), 500);
                // Until does not fail on timeout, so this assert is what fails the test if group
                // 99 stays.
                Assert.DoesNotContain("99", WorkerRun.Rows("SELECT GroupID FROM GROUPS"));
            }
            finally
            {
                // Restoring the settings in finally, even when an assert throws, leaves the
                // shipped file for later runs.
                File.WriteAllText(settings, shipped);
                await host.StopAsync();
            }
        }
    }
}
