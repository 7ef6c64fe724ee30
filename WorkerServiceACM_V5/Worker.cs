/*
 * Runs a hosted background service that, on a fixed interval, pulls users, group memberships,
 * groups and card credentials from a remote access-control API and mirrors them into SQL Server
 * tables. Each pass of ExecuteAsync re-reads appsettings.json beside the executable, decrypts the
 * stored passwords with machine-scoped Windows data protection, builds the shared connection
 * string and checks a signed license to set the user limit. A PeriodicTimer then requests a bearer
 * token on each tick and hands it to DoWork, DoWork_Credentials and FetchGroups, which run as
 * fire-and-forget pool tasks that read the settings held in the instance properties. Those jobs
 * parse each response into a DataTable and replace the matching table with a truncate plus bulk
 * copy inside one transaction, and progress and errors go to LogService.txt through the
 * lock-guarded LogError.
 */
using System;
using System.Data;
using Microsoft.Data.SqlClient;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System.Net.Http;
using System.Xml.Linq;
using System.Linq;
using Microsoft.Extensions.Configuration;
using System.Security.Cryptography;

namespace WorkerServiceACM_V5
{
    /// <summary>
    /// Derives from BackgroundService, so the host calls ExecuteAsync once and expects it to run
    /// until the stopping token fires; all syncing happens inside that call and in the tasks it
    /// queues on the thread pool.
    /// </summary>
    public class Worker : BackgroundService
    {
        private readonly IHostEnvironment _environment;
        private System.Threading.Timer _timer;
        private System.Threading.Timer _timer2;
        private System.Threading.Timer _timer3;
        /// <summary>
        /// Static, so every Worker instance in the process serializes its log writes through the
        /// same lock, and tasks running in parallel never interleave lines in the file.
        /// </summary>
        private static readonly object logLock = new object();
        /// <summary>
        /// Assigned at the start of each outer pass in ExecuteAsync and read by LogError; until the
        /// first assignment it is null, so an early log call would fail to open a file and fall
        /// back to the injected logger.
        /// </summary>
        private string logFilePath;
        private readonly ILogger<Worker> _logger;
        /// <summary>
        /// These settings are overwritten from appsettings.json on every outer pass of
        /// ExecuteAsync; the background jobs read them when they run, not when they are queued, so
        /// they see whatever values the latest pass stored.
        /// </summary>
        public string? host { get; set; }
        public string? AvigilonUsr { get; set; }
        public string? AvigilonPwd { get; set; }
        public string? Org_Num { get; set; }
        public string? SqlServer { get; set; }
        public string? SqlDatabase { get; set; }
        public string? SqlUsr { get; set; }
        public string? SqlPwd { get; set; }
        /// <summary>
        /// Seconds between timer ticks; it must be positive, because PeriodicTimer rejects a zero
        /// or negative period and that exception is thrown outside the try block in ExecuteAsync.
        /// </summary>
        public int Interval { get; set; }
        /// <summary>
        /// Built by UpdateConnectionString from the Sql settings and used by every database method,
        /// each of which opens its own connection from it.
        /// </summary>
        public string stringCon { get; set; }
        /// <summary>
        /// Compared with the exact text "True" everywhere, so "true" or "TRUE" in the settings
        /// leaves the extra logging off.
        /// </summary>
        public string DebugApp { get; set; }
        /// <summary>
        /// Chooses Windows authentication in UpdateConnectionString; bool.Parse accepts "True" or
        /// "false" in any letter case but throws on a missing or other value.
        /// </summary>
        public bool Trusted_Connection { get; set; }

        public int Control1 = 1;
        public int Control2 = 1;
        public int Control3 = 1;
        public int contador = 0;

        /// <summary>
        /// Only the logger comes from dependency injection; every other setting is read from the
        /// JSON file inside ExecuteAsync.
        /// </summary>
        public Worker(ILogger<Worker> logger)
        {
            _logger = logger;
        }


        /// <summary>
        /// Runs two nested loops: the outer one rebuilds settings, connection string and license
        /// limit, and the inner timer loop does the syncing. The outer loop only repeats after the
        /// inner loop is left through one of its catch blocks.
        /// </summary>
        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            // Every pass rebuilds the configuration from disk, so edits to appsettings.json take
            // effect after the inner loop ends, not on the next tick.
            while (!stoppingToken.IsCancellationRequested)
            {
                string executablePath = AppDomain.CurrentDomain.BaseDirectory;
                logFilePath = Path.Combine(executablePath, "LogService.txt");
               

                // AddJsonFile is not marked optional, so a missing appsettings.json throws here,
                // outside any try block, and ends ExecuteAsync.
                var configuration = new ConfigurationBuilder()
                      .SetBasePath(executablePath)
                      .AddJsonFile("appsettings.json")
                      .Build();

                SqlServer = configuration["Sql_Server"];
                SqlDatabase = configuration["Sql_Database"];
                SqlUsr = configuration["Sql_Usr"];
                // DecryptString expects Base64 text protected for this machine; a missing value or
                // one protected elsewhere throws here without a surrounding catch.
                SqlPwd = DecryptString(configuration["Sql_Pwd"]); // Desencriptar la contraseña SQL

                host = configuration["Avigilon_Srv"];
                AvigilonUsr = configuration["Avigilon_Usr"];
                Org_Num = configuration["Org_Num"];
                AvigilonPwd = DecryptString(configuration["Avigilon_Pwd"]); // Desencriptar la contraseña Avigilon
                // int.Parse throws on a missing or non-numeric Interval, which also ends
                // ExecuteAsync since no try block covers this line.
                Interval = int.Parse(configuration["Interval"]);
                DebugApp = configuration["Debug"];
                Trusted_Connection = bool.Parse(configuration["Trusted_Connection"]);
                // Must run after the four Sql settings and Trusted_Connection are assigned above,
                // because it copies their current values into stringCon.
                UpdateConnectionString();

                // Obtener la licencia
                string licenseData = configuration["LicenseData"];
                string licenseSignature = configuration["LicenseSignature"];
                string publicKey = configuration["PublicKey"];
                // All four values below must be non-empty before the license is checked; if any is
                // missing the message is logged and the limit stays at 15.
                string deviceId = DeviceIdentifier.GetDeviceIdentifier();

                // Upper bound on how many users DoWork stores per run; it is replaced only when
                // the license check succeeds.
                int nodeCount = 15; // Valor por defecto

                if (!string.IsNullOrEmpty(licenseData) && !string.IsNullOrEmpty(licenseSignature) && !string.IsNullOrEmpty(publicKey) && !string.IsNullOrEmpty(deviceId))
                {
                    try
                    {
                        // Only a passing check reads the count from the license text; a failing
                        // one keeps 15 and logs the reason.
                        if (LicenseValidator.ValidateLicense(licenseData, licenseSignature, publicKey, deviceId))
                        {

                            // Example: license text ending in "0050" sets the limit to 50, while
                            // text ending in letters or "0000" keeps 15.
                            nodeCount = GetNodeCountFromLicense(licenseData);

                        }
                        else
                        {
                            LogError("Invalid license key or device.");
                        }
                    }
                    catch (CryptographicException ex)
                    {
                        // Exceptions from the check are logged and the pass continues with the
                        // current limit, so a bad license never stops the service.
                        LogError("Cryptographic error: " + ex.Message);
                    }
                    catch (Exception ex)
                    {
                        LogError("Unexpected error: " + ex.Message);
                    }
                }
                else
                {
                    LogError("No license found. Please upload a valid license.");
                }

                // Logs the server, database and user name only; the password part of the
                // connection is left out of this line.
                if (DebugApp == "True") LogError($"Data Source={SqlServer};Database={SqlDatabase};User ID={SqlUsr}");

                // Use PeriodicTimer for asynchronous interval handling
                using (var timer = new PeriodicTimer(TimeSpan.FromSeconds(Interval)))
                {
                    try
                    {
                        // The first tick arrives one full Interval after the timer is created, not
                        // at once. Cancelling stoppingToken makes the wait throw
                        // OperationCanceledException, which the first catch below handles.
                        while (await timer.WaitForNextTickAsync(stoppingToken))
                        {
                            // obtenemos el token
                            AuthService authService = new AuthService(host, AvigilonUsr, AvigilonPwd);
                            // A new token is requested on every tick and shared by the three jobs
                            // started below; if the request throws, the second catch below takes
                            // over.
                            string token = await authService.GetTokenAsync();

                            // Each of these three calls returns as soon as its work is queued, so
                            // the tick does not wait for them; jobs from one tick may still be
                            // running when the next tick queues another set against the same
                            // tables.
                            DoWork(nodeCount, token);
                            DoWork_Credentials(token);
                            FetchGroups(token);


                        }
                    }
                    catch (OperationCanceledException)
                    {
                        // Reached on shutdown; execution then falls through to the delay below
                        // with a cancelled token.
                        LogError("Timed Hosted Service is stopping.");
                    }
                    catch (Exception ex)
                    {
                        // A failed sign-in ends this timer loop, not the service: the outer loop
                        // reads the settings again and the next tick signs in anew.
                        LogError("Error getting the token: " + ex.Message);
                    }

                    // After either catch the outer loop waits one second before rebuilding the
                    // settings; with stoppingToken already cancelled this delay throws
                    // TaskCanceledException, which ends ExecuteAsync.
                    await Task.Delay(1000, stoppingToken);

                }

            }
        }

        /// <summary>
        /// Compares the newest modifyTimestamp the server reports with the newest one stored in
        /// Identities and, when they differ, queues the identity, role and token jobs. The work
        /// runs on a pool task, so the log line at the end is written before that task has
        /// finished.
        /// </summary>
        private void diff(int nodeCount)
        {
            Task.Run(() =>
            {
                // The body runs exactly once: the catch handles every exception and both paths
                // reach the break after it.
                while (true)
                {
                    string responseBody;
                    string cn = "";
                    // Returns 2000-01-01 when the table is empty or the query fails, so the first
                    // request then asks for every identity changed from that point on.
                    DateTime maxModifyTimestamp = GetMaxModifyTimestamp();
                    cn = ConvertToString(maxModifyTimestamp);

                    try
                    {
                        // Configurar el HttpClient con el manejador HTTP
                        var httpClientHandler = new HttpClientHandler();

                        using (HttpClient client = new HttpClient(httpClientHandler))
                        {
                            string username = AvigilonUsr;
                            string password = AvigilonPwd;
                            // Example: a stored maximum of 2000-01-01 becomes "20000101000000Z",
                            // so the query filter reads modifyTimestamp>=20000101000000Z.
                            string url = $"https://{host}/identities.xml?filter=(modifyTimestamp>={cn})"; //obtener los registros a partir fecha específica

                            LogError("Last modifyTimestamp>=" + cn);
                            // Autenticación básica
                            string authheader = Convert.ToBase64String(Encoding.ASCII.GetBytes($"{username}:{password}"));
                            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", authheader);

                            // Blocks the pool thread until the response arrives; the status code
                            // is not checked, so an error page that is not valid XML makes
                            // XDocument.Parse throw into the catch below.
                            HttpResponseMessage response = client.GetAsync(url).Result;
                            responseBody = response.Content.ReadAsStringAsync().Result;
                        }

                        // Extraer todos los campos en XML
                        string? dn = "";
                        string? cn2 = "";
                        string? plasecFname = "";
                        string? plasecMI = "";
                        string? plasecLname= "";
                        string? plasecIdstatus = "";
                        string? modifyTimestamp = "";


                        var doc = XDocument.Parse(responseBody);
                        // Descendants finds identity elements at any depth of the document, not
                        // only direct children of the root.
                        var nodes = doc.Descendants("identity");


                        // modifyTimestamp is typed DateTime so GetMaxModifyTimestampFromDataTable
                        // can read it with Field<DateTime> and take the maximum.
                        DataTable dataTable = new DataTable();
                        dataTable.Columns.Add("cn", typeof(string));
                        dataTable.Columns.Add("plasecFname", typeof(string));
                        dataTable.Columns.Add("plasecMI", typeof(string));
                        dataTable.Columns.Add("plasecLname", typeof(string));
                        dataTable.Columns.Add("plasecIdstatus", typeof(string));
                        dataTable.Columns.Add("modifyTimestamp", typeof(DateTime));

                        // i counts added rows starting from 1, and the limit is checked before
                        // each node. Example with nodeCount 15: after the fifteenth added row i is
                        // 16, so the next node breaks the loop; skipped nodes never count toward
                        // the limit.
                        int i = 1;
                        int d = 0;

                        foreach (var node in nodes)
                        {
                            if (i > nodeCount)
                            {
                                break; // Salir del bucle si se alcanza el límite
                            }

                            // A node without a dn element gives null here, and ExtractValueFromDn
                            // then throws, abandoning the whole pass through the outer catch.
                            dn = node.Element("dn")?.Value;
                            cn2 = ExtractValueFromDn(dn, "cn");
                            plasecFname = node.Element("plasecFname")?.Value;
                            plasecMI = node.Element("plasecMI")?.Value;
                            plasecLname = node.Element("plasecLname")?.Value;
                            plasecIdstatus = node.Element("plasecIdstatus")?.Value;
                            modifyTimestamp = node.Element("modifyTimestamp")?.Value;

                            if (DebugApp == "True") LogError(plasecFname + ' ' + plasecLname + " last modifyTimestamp: " + modifyTimestamp);

                            var roleDNs = node.Descendants("plasecidentityRoleDN").Select(node => ExtractValueFromDn(node.Value, "cn")).ToList();


                            // Records lacking a first or last name are logged and skipped, never
                            // added to the table.
                            if (string.IsNullOrEmpty(plasecFname) || string.IsNullOrEmpty(plasecLname))
                            {
                                d = d + 1;
                                LogError("Record with null or empty values ​​found: plasecFname = " + plasecFname + ", plasecLname = " + plasecLname);
                                continue; // Si alguno de los campos es nulo, salta al siguiente registro sin hacer nada.
                            }
                            else if (int.Parse(plasecIdstatus) == 1)
                            {
                                // Only status 1 rows are added; int.Parse throws on a missing or
                                // non-numeric status, which abandons the whole pass through the
                                // outer catch.
                                dataTable.Rows.Add(cn2, plasecFname, plasecMI, plasecLname, plasecIdstatus, ConvertToDateTime(modifyTimestamp));
                                i = i + 1;
                            }
                        }

                        // An empty table yields 2000-01-01, the same fallback
                        // GetMaxModifyTimestamp uses, so an empty response against an empty
                        // Identities table compares equal.
                        DateTime maxModifyTimestampFromDataTable = GetMaxModifyTimestampFromDataTable(dataTable);
                        LogError("Max modifyTimestamp NEW: " + ConvertToString(maxModifyTimestampFromDataTable));
                        LogError("Max modifyTimestamp DB: " + cn);

                        // Because the filter uses >=, the record holding the stored maximum comes
                        // back again; equal strings at one-second precision therefore mean nothing
                        // newer exists, and only a different value queues the three jobs.
                        if (ConvertToString(maxModifyTimestampFromDataTable) == cn)
                        {                           
                        }
                        else {                       
                            DoWork(nodeCount, "token");
                            DoWork_Groups();
                            DoWork_tokens();
                        }
                                    



                    


                        // Holds this pool task for a minute before it reaches the break, delaying
                        // only this task, not the caller.
                        Thread.Sleep(60 * 1000);
                    }
                    catch (Exception ex)
                    {
                        LogError("Error accessing the database: " + ex.Message);
                    }
                    break;
                }
            });
            // Written as soon as the task is queued, before the request above has completed.
            LogError("Searching New Identities job executed successfully at: " + DateTime.Now.ToString());
        }


        /// <summary>
        /// Fetches the organisation's users with the per-tick bearer token, keeps at most nodeCount
        /// of them plus their group memberships, replaces IDENTITIES and GRUPOSUSERS, then runs
        /// SYNCUSERS; all of it runs on one pool task.
        /// </summary>
        private void DoWork(int nodeCount, string token)
        {
            Task.Run(() =>
            {
                // Runs once: both the success path and the catch reach the break at the end.
                while (true)
                {
                    // Counts processed users from 1; checked after each user is added so the limit
                    // is reached exactly.
                    int i = 1;
                    try
                    {
                        var httpClientHandler = new HttpClientHandler();

                        string url = $"https://{host}/orgs/{Org_Num}/users";

                        // DataTable para los datos de usuarios
                        DataTable dataTableUsers = new DataTable();
                        // Column order has to match the IDENTITIES table, because SqlBulkCopy with
                        // no column mappings pairs columns by position; start and end dates are
                        // kept as the API's text.
                        dataTableUsers.Columns.Add("ID", typeof(int));
                        dataTableUsers.Columns.Add("Status", typeof(string));
                        dataTableUsers.Columns.Add("StartDate", typeof(string));
                        dataTableUsers.Columns.Add("EndDate", typeof(string));
                        dataTableUsers.Columns.Add("Department", typeof(string));
                        dataTableUsers.Columns.Add("FirstName", typeof(string));
                        dataTableUsers.Columns.Add("MiddleName", typeof(string));
                        dataTableUsers.Columns.Add("LastName", typeof(string));
                        dataTableUsers.Columns.Add("Email", typeof(string));

                        // DataTable para la relación Users-Groups
                        DataTable dataTableUserGroup = new DataTable();
                        // One row per user-group pair, so a user in three groups adds three rows
                        // and a user with none adds nothing.
                        dataTableUserGroup.Columns.Add("UserID", typeof(int));
                        dataTableUserGroup.Columns.Add("GroupID", typeof(int));
                        dataTableUserGroup.Columns.Add("GroupName", typeof(string));

                        using (HttpClient client = new HttpClient(httpClientHandler))
                        {
                            client.DefaultRequestHeaders.Authorization =
                                new AuthenticationHeaderValue("Bearer", token);
                            client.DefaultRequestHeaders.Accept.Add(
                                new MediaTypeWithQualityHeaderValue("application/json"));

                            // GetAwaiter().GetResult() blocks the pool thread until the response
                            // arrives; EnsureSuccessStatusCode throws on a non-success status,
                            // which skips every database step below.
                            HttpResponseMessage response = client.GetAsync(url).GetAwaiter().GetResult();
                            response.EnsureSuccessStatusCode();

                            string json = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();

                            // Disposed when the enclosing using block ends, after every value
                            // needed has been copied into the DataTables.
                            using var jsonDoc = System.Text.Json.JsonDocument.Parse(json);

                            // The response root must hold a data array; otherwise GetProperty
                            // throws KeyNotFoundException and nothing is written.
                            foreach (var item in jsonDoc.RootElement.GetProperty("data").EnumerateArray())
                            {
                                // id and status are required: a user without either throws and
                                // abandons the whole pass, not only that user.
                                int id = item.GetProperty("id").GetInt32();
                                string? status = item.GetProperty("status").GetString();
                                // Optional fields that are absent or JSON null become null, which
                                // the DataTable stores as DBNull.
                                string? startDate = item.TryGetProperty("startDate", out var sd) && sd.ValueKind != System.Text.Json.JsonValueKind.Null
                                    ? sd.GetString() : null;
                                string? endDate = item.TryGetProperty("endDate", out var ed) && ed.ValueKind != System.Text.Json.JsonValueKind.Null
                                    ? ed.GetString() : null;
                                string? department = item.TryGetProperty("department", out var dep) && dep.ValueKind != System.Text.Json.JsonValueKind.Null
                                    ? dep.GetString() : null;

                                // Información de la identidad del usuario
                                var identity = item.GetProperty("identity");
                                // The identity object itself is required, while its name and email
                                // fields may be absent or null.
                                string? firstName = identity.TryGetProperty("firstName", out var fn) && fn.ValueKind != System.Text.Json.JsonValueKind.Null
                                    ? fn.GetString() : null;
                                string? middleName = identity.TryGetProperty("middleName", out var mn) && mn.ValueKind != System.Text.Json.JsonValueKind.Null
                                    ? mn.GetString() : null;
                                string? lastName = identity.TryGetProperty("lastName", out var ln) && ln.ValueKind != System.Text.Json.JsonValueKind.Null
                                    ? ln.GetString() : null;
                                string? email = identity.TryGetProperty("email", out var em) && em.ValueKind != System.Text.Json.JsonValueKind.Null
                                    ? em.GetString() : null;

                                // Blank names are replaced so the name columns always hold text;
                                // an email or middle name may still stay null.
                                if (string.IsNullOrWhiteSpace(firstName))
                                {
                                    firstName = "NoName";
                                }
                                if (string.IsNullOrWhiteSpace(lastName))
                                {
                                    lastName = "NoLastName";
                                }

                                // Agregar fila a la tabla de usuarios
                                dataTableUsers.Rows.Add(id, status, startDate, endDate, department, firstName, middleName, lastName, email);

                                // Procesar grupos asignados
                                if (item.TryGetProperty("groups", out var groups) && groups.ValueKind == System.Text.Json.JsonValueKind.Array)
                                {
                                    // Each group must carry an id and a name; a missing one throws
                                    // and abandons the pass.
                                    foreach (var group in groups.EnumerateArray())
                                    {
                                        int groupId = group.GetProperty("id").GetInt32();
                                        string? groupName = group.GetProperty("name").GetString();
                                        dataTableUserGroup.Rows.Add(id, groupId, groupName);
                                    }
                                }

                                // Example with nodeCount 3: after the third user i becomes 4, the
                                // limit message is logged and the loop stops, so three users and
                                // all their groups are kept.
                                i = i + 1;
                                if (i > nodeCount)
                                {
                                    LogError("The user limit in the demo version has been reached");
                                    break; // Salir del bucle si se alcanza el límite
                                }
                            }

                            // Mostrar en logs (opcional)
                            foreach (DataRow row in dataTableUsers.Rows)
                            {
                                // Written only when DebugApp is exactly "True"; the rows
                                // themselves are inserted either way.
                                if (DebugApp == "True") LogError(
                                    $" [Identities] ID: {row["ID"]}, Status: {row["Status"]}, " +
                                    $"Department: {row["Department"]}, " +
                                    $"FirstName: {row["FirstName"]}, MiddleName: {row["MiddleName"]}, " +
                                    $"LastName: {row["LastName"]}");
                            }
                        }

                        // Each call runs its own transaction and catches its own errors, so a
                        // failed identity insert does not stop the membership insert or SYNCUSERS
                        // from running afterwards.
                        BulkInsertData_Identities(dataTableUsers);
                        BulkInsertData_GruposUsers(dataTableUserGroup);
                        SyncUsers();

                        // Holds this pool task for a minute before the loop's break.
                        Thread.Sleep(60 * 1000);
                    }
                    catch (Exception ex)
                    {
                        LogError("Error accessing the database: " + ex.Message);
                    }
                    break;
                }
            });
            // Written when the task is queued, not when it completes, so it appears even if the
            // work later fails.
            LogError("Identities job executed successfully at: " + DateTime.Now.ToString());
        }





        /// <summary>
        /// Same shape as DoWork_Credentials, but every column is kept as text and the request uses
        /// its own fixed URL and token.
        /// </summary>
        private void DoWork_Groups_Alta()
        {
            Task.Run(() =>
            {
                while (true)
                {
                    try
                    {
                        var httpClientHandler = new HttpClientHandler();

                        string token = @"YOUR_API_TOKEN";
                        string url = "https://api.openpath.com/orgs/ORG_ID/credentials";


                        DataTable selectedData = new DataTable();
                        // Every column is text here, so the bulk copy into CREDENTIALS leaves each
                        // value's conversion to SQL Server.
                        selectedData.Columns.Add("id", typeof(string));
                        selectedData.Columns.Add("startDate", typeof(string));
                        selectedData.Columns.Add("endDate", typeof(string));
                        selectedData.Columns.Add("credentialType_id", typeof(string));
                        selectedData.Columns.Add("user_id", typeof(string));
                        selectedData.Columns.Add("card_id", typeof(string));

                        using (HttpClient client = new HttpClient(httpClientHandler))
                        {
                            client.DefaultRequestHeaders.Authorization =
                                new AuthenticationHeaderValue("Bearer", token);
                            client.DefaultRequestHeaders.Accept.Add(
                                new MediaTypeWithQualityHeaderValue("application/json"));

                            HttpResponseMessage response = client.GetAsync(url).GetAwaiter().GetResult();
                            response.EnsureSuccessStatusCode();

                            string json = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();

                            using var jsonDoc = System.Text.Json.JsonDocument.Parse(json);
                            foreach (var element in jsonDoc.RootElement.GetProperty("data").EnumerateArray())
                            {
                                // Obtener datos del usuario
                                string id = element.GetProperty("id").GetRawText();
                                // Absent or null dates become null, stored as DBNull.
                                string? startDate = element.TryGetProperty("startDate", out var sd) && sd.ValueKind != System.Text.Json.JsonValueKind.Null
                                    ? sd.GetString() : null;
                                string? endDate = element.TryGetProperty("endDate", out var ed) && ed.ValueKind != System.Text.Json.JsonValueKind.Null
                                    ? ed.GetString() : null;

                                // Stays null unless credentialType and its id are both present and
                                // non-null.
                                string? credentialType_id = null;
                                if (element.TryGetProperty("credentialType", out var credentialTypeProp) 
                                    && credentialTypeProp.ValueKind != System.Text.Json.JsonValueKind.Null)
                                {
                                    if (credentialTypeProp.TryGetProperty("id", out var cardTypeIdProp) 
                                        && cardTypeIdProp.ValueKind != System.Text.Json.JsonValueKind.Null)
                                    {
                                        credentialType_id = cardTypeIdProp.GetInt32().ToString();
                                        // Logs every credential type seen, whatever its value.
                                        LogError("grupo: " + credentialType_id);
                                    }
                                }

                                // int.Parse throws on a null type, so a single credential without
                                // one abandons the whole pass through the catch below.
                                if (int.Parse(credentialType_id) == 2)
                                {
                                    // Obtener el ID de credentialType
                                    string credentialTypeId = credentialTypeProp.GetProperty("id").GetRawText();

                                    // Obtener el ID de user
                                    string userId = element.GetProperty("user").GetProperty("id").GetRawText();

                                    // Obtener el cardId de card
                                    string cardId = element.GetProperty("card").GetProperty("cardId").GetRawText();

                                    LogError("grupo: " + credentialTypeId);

                                    // Agregar datos a la DataTable
                                    selectedData.Rows.Add(id, startDate, endDate, credentialTypeId, userId, cardId);
                                }
                            }
                        }

                        // Mostrar los datos en los logs (opcional, para depuración)
                        foreach (DataRow row in selectedData.Rows)
                        {
                            LogError($"[Data to Insert] id: {row["id"]}, startDate: {row["startDate"]}, endDate: {row["endDate"]}, " +
                                      $"credentialType_id: {row["credentialType_id"]}, user_id: {row["user_id"]}, card_id: {row["card_id"]}");
                        }

                        // With no matching rows the call is skipped, so CREDENTIALS keeps its
                        // previous contents instead of being truncated.
                        if (selectedData.Rows.Count > 0)
                        {
                            BulkInsertData_Credentials(selectedData);
                        }




                        // Holds the pool task for a minute before the break ends the single pass.
                        Thread.Sleep(60 * 1000);
                    }
                    catch (Exception ex)
                    {
                        // Logs the message, any inner exception and the stack trace, so failures
                        // deep inside the HTTP or SQL calls stay traceable.
                        LogError($"[Error] {DateTime.Now}: Error al acceder a la base de datos: {ex.Message}");
                        if (ex.InnerException != null)
                        {
                            LogError($"[InnerException] {ex.InnerException.Message}");
                        }
                        LogError($"[StackTrace] {ex.StackTrace}");
                    }
                    break;
                }
            });
            // Written when the task is queued, before the request has finished.
            LogError("Proceso Work Credentials ejecutado correctamente en: " + DateTime.Now.ToString());
        }


        /// <summary>
        /// Fetches credentials with the per-tick bearer token, keeps type 2 entries that have a
        /// user and a numeric card id, and replaces CREDENTIALS with them. Runs once per call on a
        /// pool task, with no loop or sleep.
        /// </summary>
        private void DoWork_Credentials(string token)
        {
            Task.Run(() =>
            {
                try
                {
                    var httpClientHandler = new HttpClientHandler();

                    // Built from host and Org_Num as they stood when the task started running.
                    string url = $"https://{host}/orgs/{Org_Num}/credentials";

                    DataTable selectedData = new DataTable();
                    // Typed columns let SqlBulkCopy send ints and dates directly, in the position
                    // order the CREDENTIALS table expects.
                    selectedData.Columns.Add("id", typeof(int));
                    selectedData.Columns.Add("startDate", typeof(DateTime));
                    selectedData.Columns.Add("endDate", typeof(DateTime));
                    selectedData.Columns.Add("credentialType_id", typeof(int));
                    selectedData.Columns.Add("user_id", typeof(int));
                    selectedData.Columns.Add("card_id", typeof(int));

                    using (HttpClient client = new HttpClient(httpClientHandler))
                    {
                        client.DefaultRequestHeaders.Authorization =
                            new AuthenticationHeaderValue("Bearer", token);
                        client.DefaultRequestHeaders.Accept.Add(
                            new MediaTypeWithQualityHeaderValue("application/json"));

                        HttpResponseMessage response = client.GetAsync(url).GetAwaiter().GetResult();
                        response.EnsureSuccessStatusCode();

                        string json = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();

                        using var jsonDoc = System.Text.Json.JsonDocument.Parse(json);
                        foreach (var element in jsonDoc.RootElement.GetProperty("data").EnumerateArray())
                        {
                            int id = element.GetProperty("id").GetInt32();
                            // Missing or null dates become 1753-01-01, the earliest value SQL
                            // Server's datetime type accepts, so the bulk copy does not reject
                            // them; GetDateTime throws on text that is not ISO 8601, abandoning
                            // the pass.
                            DateTime startDate = element.TryGetProperty("startDate", out var sd) && sd.ValueKind != System.Text.Json.JsonValueKind.Null
                                ? sd.GetDateTime() : new DateTime(1753, 1, 1);
                            DateTime endDate = element.TryGetProperty("endDate", out var ed) && ed.ValueKind != System.Text.Json.JsonValueKind.Null
                                ? ed.GetDateTime() : new DateTime(1753, 1, 1);

                            // All four checks must pass before the type is read, so credentials
                            // with no type or a null type id are skipped without error.
                            if (element.TryGetProperty("credentialType", out var ct) 
                                && ct.ValueKind != System.Text.Json.JsonValueKind.Null
                                && ct.TryGetProperty("id", out var cid) 
                                && cid.ValueKind != System.Text.Json.JsonValueKind.Null)
                            {
                                // Convertimos el valor a int
                                int credentialTypeId = cid.GetInt32();

                                // Solo agregamos datos si el valor es 2
                                if (credentialTypeId == 2)
                                {
                                    // Once the type is 2, a user object with an id is required; if
                                    // it is missing, the throw abandons the whole pass.
                                    int userId = element.GetProperty("user").GetProperty("id").GetInt32();

                                    // Verificamos si el campo 'card' está presente y no es null
                                    if (element.TryGetProperty("card", out var card) 
                                        && card.ValueKind != System.Text.Json.JsonValueKind.Null
                                        && card.TryGetProperty("cardId", out var cardIdProp) 
                                        && cardIdProp.ValueKind != System.Text.Json.JsonValueKind.Null)
                                    {
                                        // Convertimos el cardId a int y manejamos la conversión
                                        string? cardIdString = cardIdProp.GetString();
                                        
                                        // Usamos TryParse para convertir el cardId con manejo de error
                                        if (int.TryParse(cardIdString, out var cardId))
                                        {
                                            // GetString above throws if cardId is a JSON number
                                            // rather than text. Example: "0042" parses to 42 and
                                            // is added, while "A1" fails TryParse and is only
                                            // logged.
                                            selectedData.Rows.Add(id, startDate, endDate, credentialTypeId, userId, cardId);
                                        }
                                        else
                                        {
                                            // Only this credential is skipped; the loop continues
                                            // with the next element.
                                            LogError("cardId is not a valid number: " + cardIdString);
                                        }
                                    }
                                }
                            }
                        }
                    }

                    // Written per row only when DebugApp is exactly "True".
                    foreach (DataRow row in selectedData.Rows)
                    {
                        if (DebugApp == "True") LogError($"[Credentials]:  credentialType_id: {row["credentialType_id"]}, user_id: {row["user_id"]}, card_id: {row["card_id"]}");
                    }

                    // With no matching rows the table is not truncated, so an empty response keeps
                    // the previous credentials.
                    if (selectedData.Rows.Count > 0)
                    {
                        BulkInsertData_Credentials(selectedData);
                    }

                    // Unlike the other jobs, this message is logged inside the task, after the
                    // insert has returned.
                    LogError("Work Credentials process executed successfully on: " + DateTime.Now.ToString());
                }
                catch (Exception ex)
                {
                    // Logs the message, any inner exception and the stack trace for failures in
                    // the request, parsing or insert.
                    LogError($"[Error] {DateTime.Now}: Error accessing database: {ex.Message}");
                    if (ex.InnerException != null)
                    {
                        LogError($"[InnerException] {ex.InnerException.Message}");
                    }
                    LogError($"[StackTrace] {ex.StackTrace}");
                }
            });
        }


        /// <summary>
        /// Replaces GROUPS with every group the organisation returns, with no limit and no filter;
        /// runs once on a pool task.
        /// </summary>
        private void FetchGroups(string token)
        {
            Task.Run(() =>
            {
                try
                {
                    var httpClientHandler = new HttpClientHandler();

                    // Uses the same host and Org_Num settings as the user and credential jobs.
                    string url = $"https://{host}/orgs/{Org_Num}/groups";

                    DataTable groupsTable = new DataTable();
                    // Column order must match the GROUPS table, since the bulk copy maps columns
                    // by position.
                    groupsTable.Columns.Add("GroupID", typeof(int));
                    groupsTable.Columns.Add("GroupName", typeof(string));

                    using (HttpClient client = new HttpClient(httpClientHandler))
                    {
                        client.DefaultRequestHeaders.Authorization =
                            new AuthenticationHeaderValue("Bearer", token);
                        client.DefaultRequestHeaders.Accept.Add(
                            new MediaTypeWithQualityHeaderValue("application/json"));

                        HttpResponseMessage response = client.GetAsync(url).GetAwaiter().GetResult();
                        response.EnsureSuccessStatusCode();

                        string json = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();

                        using var jsonDoc = System.Text.Json.JsonDocument.Parse(json);
                        foreach (var element in jsonDoc.RootElement.GetProperty("data").EnumerateArray())
                        {
                            // Both id and name are required; a group missing either throws and
                            // nothing is written.
                            int groupId = element.GetProperty("id").GetInt32();
                            string? groupName = element.GetProperty("name").GetString();
                            groupsTable.Rows.Add(groupId, groupName);
                        }
                    }

                    // Called even with zero rows, so an empty data array leaves GROUPS empty after
                    // the truncate.
                    BulkInsertData_Groups(groupsTable);
                }
                catch (Exception ex)
                {
                    // A failed request or parse leaves GROUPS as it was, because the insert is
                    // never reached.
                    LogError("Error accessing groups endpoint: " + ex.Message);
                }
            });
            // Written when the task is queued, so it does not prove the fetch succeeded.
            LogError("Group process executed correctly on: " + DateTime.Now.ToString());
        }

        /// <summary>
        /// Same filtering as DoWork_Credentials, applied to the response of its own fixed URL and
        /// token.
        /// </summary>
        private void DoWork_Groups_Alta3()
        {
            Task.Run(() =>
            {
                try
                {
                    var httpClientHandler = new HttpClientHandler();

                    string token = "YOUR_API_TOKEN";
                    string url = "https://api.openpath.com/orgs/ORG_ID/groups+";

                    // Typed like DoWork_Credentials so the rows match the same CREDENTIALS insert.
                    DataTable selectedData = new DataTable();
                    selectedData.Columns.Add("id", typeof(int));
                    selectedData.Columns.Add("startDate", typeof(DateTime));
                    selectedData.Columns.Add("endDate", typeof(DateTime));
                    selectedData.Columns.Add("credentialType_id", typeof(int));
                    selectedData.Columns.Add("user_id", typeof(int));
                    selectedData.Columns.Add("card_id", typeof(int));

                    using (HttpClient client = new HttpClient(httpClientHandler))
                    {
                        client.DefaultRequestHeaders.Authorization =
                            new AuthenticationHeaderValue("Bearer", token);
                        client.DefaultRequestHeaders.Accept.Add(
                            new MediaTypeWithQualityHeaderValue("application/json"));

                        HttpResponseMessage response = client.GetAsync(url).GetAwaiter().GetResult();
                        response.EnsureSuccessStatusCode();

                        string json = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();

                        using var jsonDoc = System.Text.Json.JsonDocument.Parse(json);
                        foreach (var element in jsonDoc.RootElement.GetProperty("data").EnumerateArray())
                        {
                            // Obtener el ID y las fechas
                            int id = element.GetProperty("id").GetInt32();
                            // Absent or null dates fall back to 1753-01-01, the lowest date SQL
                            // Server's datetime type stores.
                            DateTime startDate = element.TryGetProperty("startDate", out var sd) && sd.ValueKind != System.Text.Json.JsonValueKind.Null
                                ? sd.GetDateTime() : new DateTime(1753, 1, 1);
                            DateTime endDate = element.TryGetProperty("endDate", out var ed) && ed.ValueKind != System.Text.Json.JsonValueKind.Null
                                ? ed.GetDateTime() : new DateTime(1753, 1, 1);

                            // Solicitar credentialType como JsonElement y verificar si es null
                            if (element.TryGetProperty("credentialType", out var ct) 
                                && ct.ValueKind != System.Text.Json.JsonValueKind.Null
                                && ct.TryGetProperty("id", out var cid) 
                                && cid.ValueKind != System.Text.Json.JsonValueKind.Null)
                            {
                                // Convertimos el valor a int
                                int credentialTypeId = cid.GetInt32();

                                // Solo agregamos datos si el valor es 2
                                if (credentialTypeId == 2)
                                {
                                    int userId = element.GetProperty("user").GetProperty("id").GetInt32();

                                    // Verificamos si el campo 'card' está presente y no es null
                                    if (element.TryGetProperty("card", out var card) 
                                        && card.ValueKind != System.Text.Json.JsonValueKind.Null
                                        && card.TryGetProperty("cardId", out var cardIdProp) 
                                        && cardIdProp.ValueKind != System.Text.Json.JsonValueKind.Null)
                                    {
                                        // Convertimos el cardId a int y manejamos la conversión
                                        string? cardIdString = cardIdProp.GetString();
                                        
                                        // Usamos TryParse para convertir el cardId con manejo de error
                                        if (int.TryParse(cardIdString, out var cardId))
                                        {
                                            // Only type 2 credentials with a user and a numeric
                                            // card id reach the table.
                                            selectedData.Rows.Add(id, startDate, endDate, credentialTypeId, userId, cardId);
                                        }
                                        else
                                        {
                                            LogError("cardId no es un número válido: " + cardIdString);
                                        }
                                    }
                                }
                            }
                        }
                    }

                    // Mostrar los datos en los logs (opcional, para depuración)
                    foreach (DataRow row in selectedData.Rows)
                    {
                        LogError($"[Data to Insert] id: {row["id"]}, startDate: {row["startDate"]}, endDate: {row["endDate"]}, " +
                                  $"credentialType_id: {row["credentialType_id"]}, user_id: {row["user_id"]}, card_id: {row["card_id"]}");
                    }

                    // Skipping the insert on zero rows keeps the existing CREDENTIALS contents.
                    if (selectedData.Rows.Count > 0)
                    {
                        BulkInsertData_Credentials(selectedData);
                    }

                    // Logged inside the task after the insert, so it follows the actual work.
                    LogError("Proceso Work Credentials ejecutado correctamente en: " + DateTime.Now.ToString());
                }
                catch (Exception ex)
                {
                    LogError($"[Error] {DateTime.Now}: Error al acceder a la base de datos: {ex.Message}");
                    if (ex.InnerException != null)
                    {
                        LogError($"[InnerException] {ex.InnerException.Message}");
                    }
                    LogError($"[StackTrace] {ex.StackTrace}");
                }
            });
        }

        /// <summary>
        /// Reads roles.xml from the host with Basic credentials and collects each role's cn and
        /// plasecName into a table; runs once on a pool task.
        /// </summary>
        private void DoWork_Groups()
        {
            Task.Run(() =>
            {
                while (true)
                {
                    try
                    {
                        // Configurar el HttpClient con el manejador HTTP
                        var httpClientHandler = new HttpClientHandler();

                        string responseBody;
                        using (HttpClient httpClient = new HttpClient(httpClientHandler))
                        {
                            string username = AvigilonUsr;
                            string password = AvigilonPwd;
                            // Built from the host setting at the moment the task runs.
                            string url = "https://" + host + "/roles.xml";

                            // Autenticación básica
                            string authheader =
                                Convert.ToBase64String(Encoding.ASCII.GetBytes(username + ":" + password));
                            httpClient.DefaultRequestHeaders.Authorization =
                                new AuthenticationHeaderValue("Basic", authheader);

                            // Blocks the pool thread; a non-XML error body makes the parse below
                            // throw into the catch.
                            HttpResponseMessage response = httpClient.GetAsync(url).Result;
                            responseBody = response.Content.ReadAsStringAsync().Result;
                        }

                        // Extraer todos los campos en XML
                        string? dn = "";
                        string? cn2 = "";
                        string? plasecName = "";


                        var doc = XDocument.Parse(responseBody);
                        // Finds role elements at any depth of the document.
                        var nodes = doc.Descendants("role");

                        DataTable dataTable = new DataTable();
                        dataTable.Columns.Add("cn", typeof(string));
                        dataTable.Columns.Add("plasecName", typeof(string));


                        foreach (var node in nodes)
                        {
                            dn = node.Element("dn")?.Value;
                            // A role without a dn makes ExtractValueFromDn throw on null,
                            // abandoning the pass.
                            cn2 = ExtractValueFromDn(dn, "cn");
                            plasecName = node.Element("plasecName")?.Value;


                            // A row is added only when DebugApp is exactly "True" and the role has
                            // a non-empty plasecName.
                            if (DebugApp == "True") if (!string.IsNullOrEmpty(plasecName))
                                {
                                    dataTable.Rows.Add(cn2, plasecName);
                                }
                        }

                        // Holds the pool task for a minute before the break.
                        Thread.Sleep(60 * 1000);
                    }
                    catch (Exception ex)
                    {
                        LogError("Error accessing the database: " + ex.Message);
                    }

                    break;
                }
            });

            // Written when the task is queued, before the request finishes.
            LogError("Groups job executed successfully at: " + DateTime.Now.ToString());
        }

        /// <summary>
        /// Reads tokens.xml for identity -1 with Basic credentials, keeps tokens with status 1 and
        /// an internal number, and replaces CREDENTIALS with them; runs once on a pool task.
        /// </summary>
        private void DoWork_tokens()
        {
            Task.Run(() =>
            {
                while (true)
                {
                    try
                    {
                        // Configurar el HttpClient con el manejador HTTP
                        var httpClientHandler = new HttpClientHandler();

                        string responseBody;
                        using (HttpClient httpClient = new HttpClient(httpClientHandler))
                        {
                            string username = AvigilonUsr;
                            string password = AvigilonPwd;
                            // The path is fixed to identity -1 and is otherwise built from the
                            // host setting.
                            string url = "https://" + host + "/identities/-1/tokens.xml";

                            // Autenticación básica
                            string authheader =
                                Convert.ToBase64String(Encoding.ASCII.GetBytes(username + ":" + password));
                            httpClient.DefaultRequestHeaders.Authorization =
                                new AuthenticationHeaderValue("Basic", authheader);

                            HttpResponseMessage response = httpClient.GetAsync(url).Result;
                            responseBody = response.Content.ReadAsStringAsync().Result;
                        }

                        // Extraer todos los campos en XML
                        string? dn = "";
                        string? cn2 = "";
                        string? plasecInternalnumber = "";
                        string? plasecTokenstatus = "";


                        var doc = XDocument.Parse(responseBody);
                        // Finds token elements at any depth of the document.
                        var nodes = doc.Descendants("token");

                        DataTable dataTable = new DataTable();
                        dataTable.Columns.Add("cn", typeof(string));
                        dataTable.Columns.Add("plasecInternalnumber", typeof(string));
                        dataTable.Columns.Add("plasecTokenstatus", typeof(string));


                        foreach (var node in nodes)
                        {
                            dn = node.Element("dn")?.Value;
                            if (!string.IsNullOrEmpty(dn))
                            {
                                // Takes the second cn part of the dn. Example: "cn=5,cn=12,ou=x"
                                // gives "12".
                                cn2 = ExtractSecondCnValue(dn);
                               
                            }
                            plasecInternalnumber = node.Element("plasecInternalnumber")?.Value;
                            plasecTokenstatus = node.Element("plasecTokenstatus")?.Value;

                            if (!string.IsNullOrEmpty(plasecInternalnumber))
                            {
                                // Tokens without an internal number are skipped; for the rest
                                // int.Parse throws on a missing or non-numeric status, abandoning
                                // the pass.
                                if (int.Parse(plasecTokenstatus) == 1)
                                {
                                    dataTable.Rows.Add(cn2, plasecInternalnumber, plasecTokenstatus);
                                }
                            }
                        }

                        // Called even with zero rows, so CREDENTIALS is truncated anyway; the
                        // three string columns map by position onto the first three CREDENTIALS
                        // columns.
                        BulkInsertData_Credentials(dataTable);

                        // Holds the pool task for a minute before the break.
                        Thread.Sleep(60 * 1000);
                    }
                    catch (Exception ex)
                    {
                        LogError("Error accessing the database: " + ex.Message);
                    }

                    break;
                }
            });

            LogError("Tokens job executed successfully at: " + DateTime.Now.ToString());
        }

        /// <summary>
        /// Returns the value of the second comma-separated part that starts with "cn=", or an empty
        /// string if there are fewer than two such parts.
        /// </summary>
        private string ExtractSecondCnValue(string dn)
        {
            // Dividir el string usando la coma como separador  
            string[] parts = dn.Split(',');

            // Counts only parts that start with "cn=" once trimmed; other parts are passed over.
            int cnCount = 0;

            // Recorrer cada parte para buscar 'cn='  
            foreach (var part in parts)
            {
                // The check is case-sensitive, unlike ExtractValueFromDn, so "CN=" parts do not
                // count.
                if (part.Trim().StartsWith("cn="))
                {
                    cnCount++;

                    // Si encontramos el segundo 'cn=', devolvemos su valor  
                    if (cnCount == 2)
                    {
                        // Splitting on '=' keeps only the text between the first and second '='
                        // signs. Example: " cn=12" gives "12".
                        return part.Split('=')[1]; // Retorna el valor después de 'cn='
                    }
                }
            }

            // Si no se encuentra un segundo 'cn', devolvemos un string vacío
            return string.Empty;
        }
        /// <summary>
        /// Replaces all rows of IDENTITIES with the table. The truncate and the bulk copy share one
        /// transaction, so after a failure the rollback brings the old rows back instead of leaving
        /// the table empty.
        /// </summary>
        private void BulkInsertData_Identities(DataTable dataTable)
        {
            // Insertar en la base de datos
            try
            {
                using (SqlConnection conn = new SqlConnection(stringCon))
                {
                    conn.Open();
                    // The truncate command and the bulk copy must both join this transaction for
                    // the rollback to undo both.
                    SqlTransaction transaction = conn.BeginTransaction();
                    try 
                    {

                        // TRUNCATE takes part in the transaction in SQL Server, which lets the
                        // rollback below restore the removed rows.
                        SqlCommand truncateCommand = new SqlCommand("TRUNCATE TABLE IDENTITIES", conn, transaction);

                        truncateCommand.ExecuteNonQuery();

                        using (SqlBulkCopy bulkCopy = new SqlBulkCopy(conn, SqlBulkCopyOptions.Default, transaction))
                        {
                            bulkCopy.DestinationTableName = "IDENTITIES"; // Nombre de la tabla destino
                            // Sends rows to the server in batches of 100 within the same
                            // transaction.
                            bulkCopy.BatchSize = 100;
                            // Allows up to 600 seconds for the whole copy before it times out and
                            // throws.
                            bulkCopy.BulkCopyTimeout = 600;

                            // No column mappings are set, so DataTable columns go to IDENTITIES
                            // columns by position: ID first, Email ninth.
                            bulkCopy.WriteToServer(dataTable); // Insertar datos masivamente

                        }
                        // Only here do the truncate and the new rows become visible together.
                        transaction.Commit();
                    }
                    catch (Exception ex)
                    {

                        // Undoes the truncate and any copied batches; if the rollback itself
                        // throws, the outer catch logs it.
                        transaction.Rollback();
                        LogError("Error accessing the database: " + ex.Message);

                    }
                }
            }
            catch (Exception ex)
            {
                // Catches failures to open the connection or begin the transaction, and a throwing
                // rollback.
                LogError("Error accessing the database: " + ex.Message);
            }
        }


        /// <summary>
        /// Same truncate-and-copy pattern for CREDENTIALS, logging inner exceptions and stack
        /// traces as well. Callers pass tables with different column types; mapping is by position,
        /// so SQL Server converts each value, and one value that fails conversion throws and rolls
        /// back the truncate.
        /// </summary>
        private void BulkInsertData_Credentials(DataTable dataTable)
        {
            // Insertar en la base de datos
            try
            {
                using (SqlConnection conn = new SqlConnection(stringCon))
                {
                    conn.Open();
                    SqlTransaction transaction = conn.BeginTransaction();
                    try
                    {

                    // Runs inside the transaction, so a failed copy brings the previous
                    // credentials back.
                    SqlCommand truncateCommand = new SqlCommand("TRUNCATE TABLE CREDENTIALS", conn, transaction);
                    truncateCommand.ExecuteNonQuery();

                        using (SqlBulkCopy bulkCopy = new SqlBulkCopy(conn, SqlBulkCopyOptions.Default, transaction))
                        {
                            // Destination columns are filled in position order, whatever the
                            // source column names.
                            bulkCopy.DestinationTableName = "CREDENTIALS"; // Nombre de la tabla destino
                            // Batches of 100 rows with a 600 second limit, as in the other bulk
                            // inserts.
                            bulkCopy.BatchSize = 100;
                            bulkCopy.BulkCopyTimeout = 600;

                            bulkCopy.WriteToServer(dataTable); // Insertar datos masivamente

                        }
                        transaction.Commit();
                    }
                    catch (Exception ex)
                    {

                        // Restores the truncated rows before the error details are logged.
                        transaction.Rollback();
                        LogError("Error accessing the database: " + ex.Message); // Muestra el mensaje de la excepción
                        if (ex.InnerException != null)
                        {
                            LogError($"[InnerException] {ex.InnerException.Message}");
                        }
                        LogError($"[StackTrace] {ex.StackTrace}"); // Registra el StackTrace

                    }
                }
            }
            catch (Exception ex)
            {
                // Covers connection failures and a rollback that throws.
                LogError($"[Error] {DateTime.Now}: Error accessing the database {ex.Message}");
                if (ex.InnerException != null)
                {
                    LogError($"[InnerException] {ex.InnerException.Message}");
                }
                LogError($"[StackTrace] {ex.StackTrace}");
            }
        }
        /// <summary>
        /// Replaces GRUPOSUSERS with the user-group pairs from DoWork in one transaction, mapping
        /// UserID, GroupID and GroupName by position.
        /// </summary>
        private void BulkInsertData_GruposUsers(DataTable dataTable)
        {
            // Insertar en la base de datos
            try
            {
                using (SqlConnection conn = new SqlConnection(stringCon))
                {
                    conn.Open();
                    SqlTransaction transaction = conn.BeginTransaction();
                    try
                    {

                        // Truncated inside the transaction so a failed copy restores the previous
                        // memberships.
                        SqlCommand truncateCommand = new SqlCommand("TRUNCATE TABLE GRUPOSUSERS", conn, transaction);
                        truncateCommand.ExecuteNonQuery();

                        using (SqlBulkCopy bulkCopy = new SqlBulkCopy(conn, SqlBulkCopyOptions.Default, transaction))
                        {
                            // No mappings are set, so column order in the DataTable decides where
                            // each value lands.
                            bulkCopy.DestinationTableName = "GRUPOSUSERS"; // Nombre de la tabla destino
                            bulkCopy.BatchSize = 100;
                            bulkCopy.BulkCopyTimeout = 600;

                            bulkCopy.WriteToServer(dataTable); // Insertar datos masivamente

                        }
                        transaction.Commit();
                    }
                    catch (Exception ex)
                    {

                        // Undoes the truncate, then logs the message, inner exception and stack
                        // trace.
                        transaction.Rollback();
                        LogError("Error accessing the database: " + ex.Message);
                        if (ex.InnerException != null)
                        {
                            LogError($"[InnerException] {ex.InnerException.Message}");
                        }
                        LogError($"[StackTrace] {ex.StackTrace}");

                    }
                }
            }
            catch (Exception ex)
            {
                // Covers connection failures and a rollback that throws.
                LogError($"[Error] {DateTime.Now}: Error accessing the database: {ex.Message}");
                if (ex.InnerException != null)
                {
                    LogError($"[InnerException] {ex.InnerException.Message}");
                }
                LogError($"[StackTrace] {ex.StackTrace}");

            }
        }
        /// <summary>
        /// Replaces GROUPS with the groups from FetchGroups in one transaction, mapping GroupID and
        /// GroupName by position.
        /// </summary>
        private void BulkInsertData_Groups(DataTable dataTable)
        {
            // Insertar en la base de datos
            try
            {
                using (SqlConnection conn = new SqlConnection(stringCon))
                {
                    conn.Open();
                    SqlTransaction transaction = conn.BeginTransaction();
                    try
                    {

                    // Part of the transaction, so a failed copy brings the previous groups back.
                    SqlCommand truncateCommand = new SqlCommand("TRUNCATE TABLE GROUPS", conn, transaction);
                    truncateCommand.ExecuteNonQuery();

                        using (SqlBulkCopy bulkCopy = new SqlBulkCopy(conn, SqlBulkCopyOptions.Default, transaction))
                        {
                            // Columns go to GROUPS in position order because no mappings are set.
                            bulkCopy.DestinationTableName = "GROUPS"; // Nombre de la tabla destino
                            bulkCopy.BatchSize = 100;
                            bulkCopy.BulkCopyTimeout = 600;

                            bulkCopy.WriteToServer(dataTable); // Insertar datos masivamente

                        }
                        transaction.Commit();
                    }
                    catch (Exception ex)
                    {

                        // Undoes the truncate; only the message is logged, without inner exception
                        // or stack trace.
                        transaction.Rollback();
                        LogError("Error accessing the database: " + ex.Message);


                    }
                }
            }
            catch (Exception ex)
            {
                // Covers connection failures and a rollback that throws.
                LogError("Error accessing the database: " + ex.Message);
            }
        }

        /// <summary>
        /// Replaces Identities_Groups with the given table using the same truncate-and-copy
        /// transaction as the other bulk inserts.
        /// </summary>
        private void BulkInsertData_Identities_Group(DataTable dataTable)
        {
            // Insertar en la base de datos
            try
            {
                using (SqlConnection conn = new SqlConnection(stringCon))
                {
                    conn.Open();
                    SqlTransaction transaction = conn.BeginTransaction();
                    try
                    {

                    // Truncated inside the transaction, so the rollback restores it on failure.
                    SqlCommand truncateCommand = new SqlCommand("TRUNCATE TABLE Identities_Groups", conn, transaction);
                    truncateCommand.ExecuteNonQuery();

                        using (SqlBulkCopy bulkCopy = new SqlBulkCopy(conn, SqlBulkCopyOptions.Default, transaction))
                        {
                            // Columns are matched by position, since no mappings are set.
                            bulkCopy.DestinationTableName = "Identities_Groups"; // Nombre de la tabla destino
                            bulkCopy.BatchSize = 100;
                            bulkCopy.BulkCopyTimeout = 600;

                            bulkCopy.WriteToServer(dataTable); // Insertar datos masivamente

                        }
                        transaction.Commit();
                    }
                    catch (Exception ex)
                    {

                        // Undoes the truncate before logging the message.
                        transaction.Rollback();
                        LogError("Error accessing the database: " + ex.Message);


                    }
                }
            }
            catch (Exception ex)
            {
                // Covers connection failures and a rollback that throws.
                LogError("Error accessing the database: " + ex.Message);
            }
        }


        /// <summary>
        /// Runs the SYNCUSERS stored procedure in its own transaction after DoWork has replaced
        /// IDENTITIES and GRUPOSUSERS; whatever the procedure changes is committed only if it
        /// returns without error.
        /// </summary>
        private void SyncUsers()
        {
            // Insertar en la base de datos
            try
            {
                using (SqlConnection conn = new SqlConnection(stringCon))
                {
                    conn.Open();
                    SqlTransaction transaction = conn.BeginTransaction();
                    try
                    {
                        // Sent as command text, so SQL Server runs it as an EXEC batch inside the
                        // transaction.
                        SqlCommand cmd = new SqlCommand("EXEC SYNCUSERS", conn, transaction);
                        cmd.ExecuteNonQuery();
                        // Logged before the commit, so a failing commit would follow this message.
                        LogError("The SyncUsers process was executed successfully");

                        transaction.Commit();
                    }
                    catch (Exception ex)
                    {
                        // Undoes anything the procedure changed before the error is logged.
                        transaction.Rollback();
                        LogError("Error accessing the database: " + ex.Message);
                    }
                }
            }
            catch (Exception ex)
            {
                LogError("Error accessing the database: " + ex.Message);
            }
        }


        /// <summary>
        /// Returns the trimmed text after the first case-insensitive match of key plus '=' up to
        /// the next comma, or an empty string when the key is absent; a null dn throws
        /// NullReferenceException.
        /// </summary>
        public static string ExtractValueFromDn(string dn, string key)
        {
            // Busca la posición de 'clave='
            int startIndex = dn.IndexOf(key + "=", StringComparison.OrdinalIgnoreCase);

            // Si no se encuentra, retorna una cadena vacía
            if (startIndex == -1)
            {
                // The caller then stores an empty string instead of a cn value.
                return string.Empty;
            }

            // Encuentra la posición de la siguiente ',' después del valor
            int endIndex = dn.IndexOf(",", startIndex);
            // Example: dn "cn=7,ou=x" with key "cn" gives startIndex 0 and endIndex 4, so
            // Substring(3, 1) returns "7"; with "cn=7" alone endIndex becomes the length 4 and the
            // result is the same.
            if (endIndex == -1)
            {
                // Si no hay más ',', el valor es hasta el final de la cadena
                endIndex = dn.Length;
            }

            // Extrae el valor entre 'clave=' y ',', eliminando espacios en blanco adicionales
            return dn.Substring(startIndex + key.Length + 1, endIndex - (startIndex + key.Length + 1)).Trim();
        }




        /// <summary>
        /// Stops _timer if it was created; the PeriodicTimer in ExecuteAsync ends through the
        /// stopping token instead.
        /// </summary>
        public Task StopAsync(CancellationToken cancellationToken)
        {
            _timer?.Change(Timeout.Infinite, 0);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Disposes _timer when it is set; the null-conditional call does nothing otherwise.
        /// </summary>
        public void Dispose()
        {
            _timer?.Dispose();
        }

        /// <summary>
        /// Appends one timestamped line to logFilePath for every message, whatever its severity,
        /// always with the "[Info]" prefix.
        /// </summary>
        public void LogError(string errorMessage)
        {
            try
            {
                // Sincronizar el acceso al archivo de log
                lock (logLock)
                {
                    // Opens, appends and closes the file for each entry, so the file is never held
                    // open between messages.
                    using var writer = new StreamWriter(logFilePath, append: true);
                    // DateTime.Now is formatted with the current culture, so the timestamp layout
                    // follows the machine's regional settings.
                    string logEntry = $"[Info] {DateTime.Now}: {errorMessage}";
                    writer.WriteLine(logEntry);
                }
            }

            catch (Exception ex)
            {
                // A failed file write goes to the injected logger and is never rethrown, so
                // logging cannot stop a job.
                _logger?.LogError("Error to write LogService File: " + ex.Message);
            }
        }
        /// <summary>
        /// Turns a Base64 string protected with Windows data protection at machine scope back into
        /// UTF-8 text; it works only on the machine that protected it and throws on null, invalid
        /// Base64 or data from elsewhere.
        /// </summary>
        public static string DecryptString(string encryptedInput)
        {
            byte[] encryptedBytes = Convert.FromBase64String(encryptedInput);
            // No extra entropy is passed, so the value must also have been protected without any.
            byte[] decryptedBytes = ProtectedData.Unprotect(encryptedBytes, null, DataProtectionScope.LocalMachine);
            return Encoding.UTF8.GetString(decryptedBytes);
        }

        /// <summary>
        /// Rebuilds stringCon from the current Sql settings; Trusted_Connection picks Windows
        /// authentication and drops the user and password, and both forms turn off connection
        /// encryption.
        /// </summary>
        private void UpdateConnectionString()
        {
            if (Trusted_Connection)
            {
                stringCon = $"Server={SqlServer};Database={SqlDatabase};Trusted_Connection=True;Encrypt=False;";
            }
            else
            {
                stringCon = $"Server={SqlServer};Database={SqlDatabase};User Id={SqlUsr};Password={SqlPwd};Encrypt=False;";
            }
        }

        /// <summary>
        /// Checks that licenseSignature is a valid RSA PKCS#1 signature over the SHA-256 hash of
        /// licenseData's UTF-8 bytes, using a Base64 SubjectPublicKeyInfo public key; any failure
        /// returns false.
        /// </summary>
        private bool ValidateLicense(string licenseData, string licenseSignature, string publicKey)
        {
            // A missing signature or key fails at once without touching the crypto code.
            if (string.IsNullOrEmpty(licenseSignature) || string.IsNullOrEmpty(publicKey))
            {
                LogError("License signature or public key is missing.");
                return false;
            }

            try
            {
                // The license text is hashed exactly as given, so any change to it, even
                // whitespace, fails the check.
                byte[] licenseDataBytes = Encoding.UTF8.GetBytes(licenseData);
                byte[] licenseSignatureBytes = Convert.FromBase64String(licenseSignature);
                byte[] publicKeyBytes = Convert.FromBase64String(publicKey);

                using (RSA rsa = RSA.Create())
                {
                    // Expects the key as DER-encoded SubjectPublicKeyInfo after Base64 decoding;
                    // other key formats throw and are logged below.
                    rsa.ImportSubjectPublicKeyInfo(publicKeyBytes, out _);
                    RSAPKCS1SignatureDeformatter rsaDeformatter = new RSAPKCS1SignatureDeformatter(rsa);
                    // The deformatter must know the hash algorithm to match the hash length below.
                    rsaDeformatter.SetHashAlgorithm("SHA256");

                    using (SHA256 sha256 = SHA256.Create())
                    {
                        byte[] licenseDataHash = sha256.ComputeHash(licenseDataBytes);
                        // Returns true only when the signature matches the hash; bad Base64 or key
                        // data throws instead and lands in the catch.
                        return rsaDeformatter.VerifySignature(licenseDataHash, licenseSignatureBytes);
                    }
                }
            }
            catch (Exception ex)
            {
                // Every exception becomes a false result, so callers see no difference between a
                // wrong signature and malformed input.
                LogError("License validation failed: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Reads the user limit from the last four characters of the license text, falling back to
        /// 15 when they are not a positive integer.
        /// </summary>
        private int GetNodeCountFromLicense(string licenseData)
        {
            // Example: text ending in "0120" gives "0120", parsed as 120; text shorter than four
            // characters gives "0", which leads to 15.
            string lastFourDigits = licenseData.Length >= 4 ? licenseData.Substring(licenseData.Length - 4) : "0";
            if (int.TryParse(lastFourDigits, out int nodeCount))
            {
                // Examples: "0000" parses to 0 and "x-12" to -12, so both return 15.
                return nodeCount > 0 ? nodeCount: 15; // Non-positive values also default to 15
            }
            else return 15;
        }


        /// <summary>
        /// Parses generalized-time text in the yyyyMMddHHmmss layout, ignoring a trailing Z; the
        /// result has an unspecified Kind and falls back to DateTime.MinValue on text that does not
        /// match. Example: "20000101000000Z" becomes 2000-01-01 00:00:00.
        /// </summary>
        public static DateTime ConvertToDateTime(string utcDateString)
        {
            // Eliminar la 'Z' final
            utcDateString = utcDateString.TrimEnd('Z');

            // Definir el formato de la cadena
            string format = "yyyyMMddHHmmss";

            // Intentar convertir la cadena a DateTime
            if (DateTime.TryParseExact(utcDateString, format, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out DateTime utcDateTime))
            {
                // Retornar el DateTime generado
                return utcDateTime;
            }
            else
            {
                // Si no se puede convertir, retornar DateTime.MinValue
                return DateTime.MinValue;
            }
        }

        /// <summary>
        /// Inverse of ConvertToDateTime at one-second precision. Example: 2000-01-01 gives
        /// "20000101000000Z"; fractions of a second are dropped.
        /// </summary>
        public static string ConvertToString(DateTime dateTime)
        {
            return dateTime.ToString("yyyyMMddHHmmss") + "Z";
        }

        /// <summary>
        /// Returns the largest modifyTimestamp stored in Identities, or 2000-01-01 when the table
        /// is empty or the query fails.
        /// </summary>
        public DateTime GetMaxModifyTimestamp()
        {
            DateTime baseDate = new DateTime(2000, 1, 1);
            DateTime maxDate = baseDate;
            // ISNULL turns an empty table's null maximum into 2000-01-01, matching the C# fallback
            // below.
            string query = "SELECT ISNULL(MAX(modifyTimestamp), '2000-01-01') FROM [Identities];";

            try
            {
                using (SqlConnection conn = new SqlConnection(stringCon))
                {
                    conn.Open();
                    using (SqlCommand cmd = new SqlCommand(query, conn))
                    {
                        var result = cmd.ExecuteScalar();
                        // Guards against a null or DBNull result, keeping the base date in that
                        // case.
                        if (result != null && result != DBNull.Value)
                        {
                            maxDate = Convert.ToDateTime(result);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogError("Error accessing the database: " + ex.Message);
            }

            return maxDate;
        }
        /// <summary>
        /// Returns the latest modifyTimestamp in the table, or 2000-01-01 for an empty one; rows
        /// must not hold DBNull in that column, since Field&lt;DateTime&gt; would throw.
        /// </summary>
        public static DateTime GetMaxModifyTimestampFromDataTable(DataTable dataTable)
        {
            // Checked first because Max on an empty sequence of DateTime throws
            // InvalidOperationException.
            if (dataTable.Rows.Count == 0)
            {
                return new DateTime(2000, 1, 1); // Retornar 2000-01-01 si el DataTable está vacío
            }

            // Obtener la fecha máxima de la columna 'modifyTimestamp'
            return dataTable.AsEnumerable()
                            .Max(row => row.Field<DateTime>("modifyTimestamp"));
        }


    }
}
