// Stand-in for the application server that KBpHdico forwards its calls to, which can't be had here.
// It hosts the contract of src/ServiceReference/IAppServerWcf.cs at net.tcp://localhost:PORT/NAME,
// accepts one user and password, and keeps its data in an in-memory SQLite database whose tables
// are the providers.
// Run: mono AppServer.exe PORT NAME USER PASSWORD
namespace AppServerStub
{
    using System;
    using System.Collections.Generic;
    using System.ServiceModel;
    using System.Threading;
    using KactusDiscovery;
    using KBpHdicoBD.ServiceReference;
    using Mono.Data.Sqlite;

    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerSession, IncludeExceptionDetailInFaults = true)]
    public class AppServer : IAppServerWcf
    {
        private static readonly SqliteConnection db = new SqliteConnection("Data Source=:memory:");
        private static string user;
        private static string password;

        private string sessionUser;
        private string company = "";

        public static void Main(string[] args)
        {
            user = args[2];
            password = args[3];
            db.Open();
            // Mono's WCF holds a pool thread on each open session and adds pool threads slowly, so
            // without these each new connection waits for a thread.
            ThreadPool.SetMinThreads(64, 64);
            var host = new ServiceHost(typeof(AppServer));
            var endpoint = host.AddServiceEndpoint(typeof(IAppServerWcf), new NetTcpBinding(SecurityMode.None), "net.tcp://localhost:" + args[0] + "/" + args[1]);
            KnownTypesOperationBehavior.Apply(endpoint.Contract);
            host.Open();
            Console.WriteLine("Listening at " + endpoint.Address);
            Thread.Sleep(Timeout.Infinite);
        }

        public int ProgramLogin(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            if (pDataIN.Length < 2 || !Equals(pDataIN[0], user) || !Equals(pDataIN[1], password))
            {
                pDataOUT = new object[0];
                pStError = "Usuario o clave incorrectos";
                return 1;
            }
            sessionUser = user;
            pDataOUT = new object[] { user, OperationContext.Current.SessionId };
            pStError = "";
            return 0;
        }

        private void CheckLogin()
        {
            if (sessionUser == null)
            {
                throw new FaultException("La sesión no ha iniciado: llame a ProgramLogin");
            }
        }

        private static SqliteCommand Command(string sql, object[] values)
        {
            var command = new SqliteCommand(sql, db);
            foreach (object value in values)
            {
                command.Parameters.Add(new SqliteParameter { Value = value });
            }
            return command;
        }

        private static object[] Query(string sql, int count, params object[] values)
        {
            var rows = new List<object>();
            lock (db)
            {
                using (var command = Command(sql, values))
                using (var reader = command.ExecuteReader())
                {
                    while ((count < 0 || rows.Count < count) && reader.Read())
                    {
                        var row = new object[reader.FieldCount];
                        reader.GetValues(row);
                        rows.Add(Array.ConvertAll(row, v => v is DBNull ? null : v));
                    }
                }
            }
            return rows.ToArray();
        }

        private static int Execute(string sql, params object[] values)
        {
            lock (db)
            {
                using (var command = Command(sql, values))
                {
                    return command.ExecuteNonQuery();
                }
            }
        }

        private static string Table(string providerName)
        {
            return "\"" + providerName.Replace("\"", "\"\"") + "\"";
        }

        private static string Marks(object[] values)
        {
            return string.Join(",", Array.ConvertAll(values, v => "?"));
        }

        private object[] RowsByKey(string providerName, object[] keys)
        {
            CheckLogin();
            string first = Table((string)Columns(providerName)[0]);
            return Query("SELECT * FROM " + Table(providerName) + " WHERE " + first + " IN (" + Marks(keys) + ")", -1, keys);
        }

        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            CheckLogin();
            var errors = new List<object>();
            foreach (object[] row in (object[])Delta)
            {
                try
                {
                    Execute("INSERT INTO " + Table(ProviderName) + " VALUES (" + Marks(row) + ")", row);
                }
                catch (SqliteException ex)
                {
                    errors.Add(ex.Message);
                }
            }
            ErrorCount = errors.Count;
            return errors.Count == 0 ? null : errors.ToArray();
        }

        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object[] Params, ref object OwnerData)
        {
            CheckLogin();
            object[] rows = Query(CommandText != "" ? CommandText : "SELECT * FROM " + Table(ProviderName), Count);
            RecsOut = rows.Length;
            return rows;
        }

        public object AS_DataRequest(string ProviderName, object[] Data)
        {
            return RowsByKey(ProviderName, Data);
        }

        public object AS_GetProviderNames()
        {
            CheckLogin();
            // The contract declares no known types for this operation, so the list goes as one string.
            return string.Join(",", Array.ConvertAll(Query("SELECT name FROM sqlite_master WHERE type = 'table' ORDER BY name", -1), row => ((object[])row)[0]));
        }

        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            CheckLogin();
            return Columns(ProviderName);
        }

        private static object[] Columns(string providerName)
        {
            return Array.ConvertAll(Query("PRAGMA table_info(" + Table(providerName) + ")", -1), row => ((object[])row)[1]);
        }

        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            object[] rows = RowsByKey(ProviderName, new[] { Row });
            return rows.Length == 0 ? null : rows[0];
        }

        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            CheckLogin();
            Execute(CommandText);
        }

        public int Generic(object[] pDataIN, out object[] pDataOUT)
        {
            CheckLogin();
            var data = new List<object> { sessionUser, company };
            data.AddRange(pDataIN);
            pDataOUT = data.ToArray();
            return pDataIN.Length;
        }

        public DateTime BuscarFechaServidor()
        {
            CheckLogin();
            return DateTime.Now;
        }

        public void ActualizarSalidas(string pStCodProg)
        {
            CheckLogin();
            if (string.IsNullOrEmpty(pStCodProg))
            {
                throw new FaultException("Falta el código del programa");
            }
        }

        public void BuscarPathProgramaArreglo(object[] pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object[] pDataOUT)
        {
            CheckLogin();
            pDataOUT = Array.ConvertAll(pArrPrograma, code => (object)("/" + company + "/" + pStTipUsua + "/" + pStCodUsua + "/" + code + "?" + pStParams));
        }

        public int GenerarRMT(object[] pDataIN)
        {
            CheckLogin();
            return pDataIN.Length;
        }

        public void AsignaEmpresa(object[] pDataIN)
        {
            CheckLogin();
            company = Convert.ToString(pDataIN[0]);
        }

        public int EjecutarSQL(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            CheckLogin();
            var values = new object[pDataIN.Length - 1];
            Array.Copy(pDataIN, 1, values, 0, values.Length);
            try
            {
                pDataOUT = Query((string)pDataIN[0], -1, values);
                pStError = "";
                return 0;
            }
            catch (SqliteException ex)
            {
                pDataOUT = new object[0];
                pStError = ex.Message;
                return 1;
            }
        }
    }
}
