namespace KBpHdicoBD.Tests
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Net;
    using System.Net.Sockets;
    using System.Reflection;
    using System.Runtime.InteropServices;
    using System.ServiceModel;
    using Xunit;

    /// <summary>
    /// Each test runs KBpHdico as the desktop client does, against the stand-in application server
    /// of stubs/ started as its own program on a free localhost port.
    /// </summary>
    public class KBpHdicoTests : IDisposable
    {
        /// <summary>
        /// Service name the server is hosted under, and the one Set_Appserver is given.
        /// </summary>
        private const string Name = "KBpHdico";
        /// <summary>
        /// Text the tests expect in a COMException when a lost session or a timed-out call is not
        /// retried.
        /// </summary>
        private const string Inactivity = "El tiempo de inactividad ha sido superado";
        /// <summary>
        /// Reads the private com field of KBpHdico by reflection, so tests can cast it to
        /// IContextChannel to shorten the timeout or to IClientChannel to read State.
        /// </summary>
        private static readonly FieldInfo com = typeof(KBpHdico).GetField("com", BindingFlags.NonPublic | BindingFlags.Instance);
        private readonly int port;
        private Process server;

        public KBpHdicoTests()
        {
            // Port 0 lets the OS choose a free port. The listener is stopped at once so the server
            // process can bind that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            // Every test starts against password secreto.
            server = Start("secreto");
        }

        public void Dispose()
        {
            // WaitForExit makes sure the old process is gone before Start launches another one on
            // the same port.
            server.Kill();
            server.WaitForExit();
        }

        private Process Start(string password)
        {
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AppServer.exe");
            // Arguments follow the server's PORT NAME USER PASSWORD order, and the user is always
            // admin. Standard output is redirected so Start can read the ready line.
            var process = Process.Start(new ProcessStartInfo("mono", exe + " " + port + " " + Name + " admin " + password) { UseShellExecute = false, RedirectStandardOutput = true });
            // Blocks until the server prints its Listening line, which it writes only after
            // host.Open. When Start returns, connections are therefore accepted.
            process.StandardOutput.ReadLine();
            return process;
        }

        private void Restart(string password)
        {
            // Dispose here only stops the server process; this test instance stays in use.
            Dispose();
            server = Start(password);
        }

        private KBpHdico SetAppserver()
        {
            var client = new KBpHdico();
            client.Set_Appserver("localhost:" + port, Name);
            return client;
        }

        private KBpHdico Connect()
        {
            var client = SetAppserver();
            object data;
            string error;
            Assert.Equal(0, client.ProgramLogin(new object[] { "admin", "secreto" }, out data, out error));
            return client;
        }

        /// <summary>
        /// The restart drops every session, because the server keeps its logged-in user per session
        /// instance. Each returned client then holds a session the new process does not know. A
        /// different password makes the clients' automatic re-login fail.
        /// </summary>
        private KBpHdico[] ConnectAndRestart(int count, string password)
        {
            var clients = new KBpHdico[count];
            for (int i = 0; i < count; i++)
            {
                clients[i] = Connect();
            }
            Restart(password);
            return clients;
        }

        /// <summary>
        /// The first element is the statement and the rest are its ? values. The helper asserts
        /// result 0, so any SQL error fails the test here.
        /// </summary>
        private static object[] Sql(KBpHdico client, params object[] statement)
        {
            object rows;
            string error;
            Assert.Equal(0, client.EjecutarSQL(statement, out rows, out error));
            return (object[])rows;
        }

        private static KBpHdico WithClients(KBpHdico client)
        {
            Sql(client, "CREATE TABLE clientes (codigo TEXT PRIMARY KEY, nombre TEXT)");
            // The second key is the empty string, and RequestsData relies on that row.
            Sql(client, "INSERT INTO clientes VALUES (?, ?), (?, ?)", "C1", "Ana", "", "Luis");
            return client;
        }

        [Fact]
        public void ConnectsAndLogsIn()
        {
            var client = SetAppserver();
            object data;
            string error;
            Assert.Equal(0, client.ProgramLogin(new object[] { "admin", "secreto" }, out data, out error));
            Assert.Equal("admin", ((object[])data)[0]);
            Assert.Equal("", error);
        }

        [Fact]
        public void LoginRefusedOrNotAnArray()
        {
            var client = SetAppserver();
            object data;
            string error;
            Assert.Equal(1, client.ProgramLogin(new object[] { "admin", "otra" }, out data, out error));
            Assert.Equal("Usuario o clave incorrectos", error);
            // A string where an object array is expected has to raise COMException rather than
            // return a code.
            Assert.Throws<COMException>(() => client.ProgramLogin("admin", out data, out error));
        }

        [Fact]
        public void LoginWithTheServerGoneReturnsZero()
        {
            var client = SetAppserver();
            Dispose();
            object data;
            string error;
            // Logging in to a stopped server is expected to return 0, with data 0, rather than
            // throw.
            Assert.Equal(0, client.ProgramLogin(new object[] { "admin", "secreto" }, out data, out error));
            Assert.Equal(0, data);
            // Mono words it by where the lost connection shows: the write or the preamble's answer.
            Assert.NotEmpty(error);
            // Starts a server again so that the fixture's Dispose after this test has a process to
            // kill.
            server = Start("secreto");
        }

        [Fact]
        public void ReadsRecords()
        {
            var client = WithClients(Connect());
            int recsOut;
            object parameters = DBNull.Value, ownerData = null;
            // With a null CommandText the whole table is read, giving both seeded rows in
            // insertion order.
            var rows = (object[])client.AS_GetRecords("clientes", -1, out recsOut, 0, null, ref parameters, ref ownerData);
            Assert.Equal(2, recsOut);
            Assert.Equal(new object[] { "C1", "Ana" }, rows[0]);

            // Params is passed by reference: it goes in as 5 and is expected back as an empty
            // string.
            parameters = 5;
            // With DESC, Luis sorts before Ana, and a Count of 1 keeps only that first row.
            rows = (object[])client.AS_GetRecords("clientes", 1, out recsOut, 0, "SELECT nombre FROM clientes ORDER BY nombre DESC", ref parameters, ref ownerData);
            Assert.Equal(new object[] { new object[] { "Luis" } }, rows);
            Assert.Equal(1, recsOut);
            Assert.Equal("", parameters);
        }

        [Fact]
        public void AppliesUpdates()
        {
            var client = WithClients(Connect());
            int errors;
            object ownerData = null;
            Assert.Equal(DBNull.Value, client.AS_ApplyUpdates("clientes", new object[] { new object[] { "C3", "Eva" } }, -1, out errors, ref ownerData));
            Assert.Equal(0, errors);

            // C3 already exists, so its insert breaks the primary key and counts as one error
            // while C4 still goes in. The table then holds C1, the empty key, C3 and C4, which
            // makes 4 rows.
            var result = (object[])client.AS_ApplyUpdates("clientes", new object[] { new object[] { "C3", "Otra" }, new object[] { "C4", "Juan" } }, -1, out errors, ref ownerData);
            Assert.Equal(1, errors);
            Assert.Contains("UNIQUE", (string)result[0]);
            Assert.Equal(4, Sql(client, "SELECT * FROM clientes").Length);
        }

        [Fact]
        public void RequestsData()
        {
            var client = WithClients(Connect());
            // DBNull.Value as Data is expected to select the row whose key is the empty string.
            Assert.Equal(new object[] { new object[] { "", "Luis" } }, client.AS_DataRequest("clientes", DBNull.Value));
            Assert.Equal(new object[] { new object[] { "C1", "Ana" } }, client.AS_DataRequest("clientes", new object[] { "C1" }));
        }

        [Fact]
        public void GivesProviderNames()
        {
            // clientes is the only table, so the comma-joined list is that single name.
            Assert.Equal("clientes", WithClients(Connect()).AS_GetProviderNames());
        }

        [Fact]
        public void GivesProviderParams()
        {
            object ownerData = null;
            // Column names come back in their declared order.
            Assert.Equal(new object[] { "codigo", "nombre" }, WithClients(Connect()).AS_GetParams("clientes", ref ownerData));
        }

        [Fact]
        public void RequestsARow()
        {
            object ownerData = null;
            // The row is looked up by the value of its first column.
            Assert.Equal(new object[] { "C1", "Ana" }, WithClients(Connect()).AS_RowRequest("clientes", "C1", 0, ref ownerData));
        }

        [Fact]
        public void ExecutesAProviderCommand()
        {
            var client = WithClients(Connect());
            object parameters = null, ownerData = null;
            client.AS_Execute("clientes", "DELETE FROM clientes WHERE codigo = 'C1'", ref parameters, ref ownerData);
            // Deleting C1 leaves only the row with the empty key.
            Assert.Single(Sql(client, "SELECT * FROM clientes"));
        }

        [Fact]
        public void AssignsTheCompanyThatGenericAndPathsSee()
        {
            var client = Connect();
            object data;
            Assert.Equal(1, client.Generic(DBNull.Value, out data));
            Assert.Equal(new object[] { "admin", "", "" }, data);

            // The company is kept per session, so the Generic and path calls that follow see E01.
            client.AsignaEmpresa(new object[] { "E01" });
            client.Generic(new object[] { "x", 2 }, out data);
            Assert.Equal(new object[] { "admin", "E01", "x", 2 }, data);
            client.BuscarPathProgramaArreglo(new object[] { "NOM01", "NOM02" }, "p=1", "A", "U7", out data);
            // Each path is built as /company/user type/user code/program code?params.
            Assert.Equal(new object[] { "/E01/A/U7/NOM01?p=1", "/E01/A/U7/NOM02?p=1" }, data);
        }

        [Fact]
        public void GivesTheServerDate()
        {
            // The server runs on the same machine, so its clock should be within a minute of the
            // test's.
            Assert.InRange(Connect().BuscarFechaServidor(), DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1));
        }

        [Fact]
        public void UpdatesProgramExitsAndGeneratesRmt()
        {
            var client = Connect();
            client.ActualizarSalidas("NOM01");
            Assert.Equal(3, client.GenerarRMT(new object[] { 1, 2, 3 }));
        }

        [Fact]
        public void ExecutesSql()
        {
            var client = WithClients(Connect());
            Assert.Equal(new object[] { new object[] { "Ana" } }, Sql(client, "SELECT nombre FROM clientes WHERE codigo = ?", "C1"));
            object rows;
            string error;
            // A failing statement is expected to give 1 and the SQLite message rather than throw.
            Assert.Equal(1, client.EjecutarSQL(new object[] { "SELECT * FROM nada" }, out rows, out error));
            Assert.Contains("no such table", error);
        }

        [Fact]
        public void FailuresAreComErrors()
        {
            var client = SetAppserver();
            // Without a login, the server's fault text should reach the caller as the COMException
            // message.
            Assert.Contains("no ha iniciado", Assert.Throws<COMException>(() => client.BuscarFechaServidor()).Message);

            client = Connect();
            Assert.Equal("Falta el código del programa", Assert.Throws<COMException>(() => client.ActualizarSalidas("")).Message);
            int recsOut;
            object parameters = null, ownerData = null;
            Assert.Contains("no such table", Assert.Throws<COMException>(() => client.AS_GetRecords("nada", -1, out recsOut, 0, "", ref parameters, ref ownerData)).Message);
            object data;
            string error;
            // A string where an array is expected should fail with a message that begins with the
            // exception's type name.
            Assert.StartsWith("System.InvalidCastException", Assert.Throws<COMException>(() => client.EjecutarSQL("SELECT 1", out data, out error)).Message);
        }

        [Fact]
        public void LostSessionLogsInAgainAndRetries()
        {
            // Seven clients lose their sessions at once, and a fresh client seeds the table on the
            // new server. Each call below is expected to log in again and succeed. The insert of
            // C3 at clients[1] is why clients[2] then counts 3 rows.
            var clients = ConnectAndRestart(7, "secreto");
            var client = WithClients(Connect());

            int count;
            object parameters = "", ownerData = null;
            Assert.Equal(2, ((object[])clients[0].AS_GetRecords("clientes", -1, out count, 0, "", ref parameters, ref ownerData)).Length);
            Assert.Equal(DBNull.Value, clients[1].AS_ApplyUpdates("clientes", new object[] { new object[] { "C3", "Eva" } }, -1, out count, ref ownerData));
            Assert.Equal(3, Sql(clients[2], "SELECT * FROM clientes").Length);
            Assert.Single((object[])clients[3].AS_DataRequest("clientes", new object[] { "C3" }));
            Assert.Equal("clientes", clients[4].AS_GetProviderNames());
            Assert.Equal(2, ((object[])clients[5].AS_GetParams("clientes", ref ownerData)).Length);
            Assert.Equal(new object[] { "C1", "Ana" }, clients[6].AS_RowRequest("clientes", "C1", 0, ref ownerData));
            // Closed only now: Mono's server can lose a connection that comes in while another one closes.
            client.Dispose();
        }

        [Fact]
        public void LostSessionWithALoginRefusedIsAComError()
        {
            // The server restarts with a new password, so the automatic re-login with secreto is
            // refused. The refusal text should surface as the COMException.
            var client = ConnectAndRestart(1, "nueva")[0];
            Assert.Equal("Usuario o clave incorrectos", Assert.Throws<COMException>(() => client.AS_GetProviderNames()).Message);
        }

        [Fact]
        public void LostSessionWithoutRetryReportsInactivity()
        {
            // These calls are expected not to log in again and retry, and to report inactivity
            // instead. AS_Execute is the exception and gives the plain timeout text.
            var clients = ConnectAndRestart(7, "secreto");

            object data;
            Assert.Contains(Inactivity, Assert.Throws<COMException>(() => clients[0].Generic(new object[0], out data)).Message);
            Assert.Contains(Inactivity, Assert.Throws<COMException>(() => clients[1].BuscarFechaServidor()).Message);
            Assert.Contains(Inactivity, Assert.Throws<COMException>(() => clients[2].ActualizarSalidas("NOM01")).Message);
            Assert.Contains(Inactivity, Assert.Throws<COMException>(() => clients[3].BuscarPathProgramaArreglo(new object[0], "", "", "", out data)).Message);
            Assert.Contains(Inactivity, Assert.Throws<COMException>(() => clients[4].GenerarRMT(new object[0])).Message);
            Assert.Contains(Inactivity, Assert.Throws<COMException>(() => clients[5].AsignaEmpresa(new object[] { "E01" })).Message);
            object parameters = null, ownerData = null;
            Assert.Equal("The operation has timed out.", Assert.Throws<COMException>(() => clients[6].AS_Execute("clientes", "DELETE FROM clientes", ref parameters, ref ownerData)).Message);
        }

        [Fact]
        public void TimedOutChangesAreNotSentAgain()
        {
            var client = Connect();
            Sql(client, "CREATE TABLE numeros (n INTEGER)");
            // Fills numeros with 1 to 300, so the trigger below joins 300 × 300 × 300 = 27,000,000
            // combinations on every insert.
            Sql(client, "WITH RECURSIVE c(x) AS (SELECT 1 UNION ALL SELECT x + 1 FROM c WHERE x < 300) INSERT INTO numeros SELECT x FROM c");
            Sql(client, "CREATE TABLE lentos (n INTEGER)");
            // Each insert keeps the server busy for about a second, longer than the clients' timeout below.
            Sql(client, "CREATE TRIGGER lento AFTER INSERT ON lentos BEGIN SELECT sum(a.n + b.n + c.n) FROM numeros a, numeros b, numeros c; END");
            var clients = new[] { Connect(), Connect() };
            // A 300 ms timeout is far below the roughly one-second insert, so both calls below
            // time out while the server still finishes the work.
            foreach (KBpHdico slow in clients)
            {
                ((IContextChannel)com.GetValue(slow)).OperationTimeout = TimeSpan.FromMilliseconds(300);
            }

            object data;
            string error;
            // The timed-out statement must report inactivity and must not be sent again. The
            // server's single insert still completes, so exactly one row is found. The check waits
            // for the database lock to be released.
            Assert.Contains(Inactivity, Assert.Throws<COMException>(() => clients[0].EjecutarSQL(new object[] { "INSERT INTO lentos VALUES (1)" }, out data, out error)).Message);
            Assert.Single(Sql(client, "SELECT n FROM lentos"));
            int errors;
            object ownerData = null;
            // The same holds for ApplyUpdates: one more row, two in total, and no duplicate.
            Assert.Contains(Inactivity, Assert.Throws<COMException>(() => clients[1].AS_ApplyUpdates("lentos", new object[] { new object[] { 2 } }, -1, out errors, ref ownerData)).Message);
            Assert.Equal(2, Sql(client, "SELECT n FROM lentos").Length);
        }

        [Fact]
        public void DisposeClosesTheChannelOrAbortsAFaultedOne()
        {
            var client = Connect();
            client.Dispose();
            // Disposing a healthy client is expected to leave its channel Closed.
            Assert.Equal(CommunicationState.Closed, ((IClientChannel)com.GetValue(client)).State);

            client = ConnectAndRestart(1, "secreto")[0];
            object data;
            // After the restart, Generic fails without retrying and leaves the channel Faulted.
            // Dispose must still end with the channel Closed.
            Assert.Throws<COMException>(() => client.Generic(new object[0], out data));
            Assert.Equal(CommunicationState.Faulted, ((IClientChannel)com.GetValue(client)).State);
            client.Dispose();
            Assert.Equal(CommunicationState.Closed, ((IClientChannel)com.GetValue(client)).State);
        }

        [Fact]
        public void KeepsTheComSurface()
        {
            // A client that creates the object by ProgId or binds to its dual interface depends on
            // these ProgId, class GUID, class-interface kind and interface GUID values staying
            // fixed.
            Assert.Equal("KBpHdicoBD.KBpHdico", typeof(KBpHdico).GetCustomAttribute<ProgIdAttribute>().Value);
            Assert.Equal("9C5D1FC4-70F8-490A-A0D0-715F65CEBC46", typeof(KBpHdico).GetCustomAttribute<GuidAttribute>().Value);
            Assert.Equal(ClassInterfaceType.AutoDual, typeof(KBpHdico).GetCustomAttribute<ClassInterfaceAttribute>().Value);
            Assert.Equal("0756C146-E040-4D80-877B-2AE8411360B2", typeof(IKBpHdico).GetCustomAttribute<GuidAttribute>().Value);
        }
    }
}
