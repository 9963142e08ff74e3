// Plays the desktop client's part: creates KBpHdico by its ProgId, as the client's
// CreateObject("KBpHdicoBD.KBpHdico") would, then connects, logs in and makes a few calls.
// Run: mono Example.exe HOST:PORT NAME USER PASSWORD
namespace Example
{
    using System;
    using System.Reflection;
    using System.Runtime.InteropServices;
    using KBpHdicoBD;

    /// <summary>
    /// Stands in for a desktop client that creates the object by ProgId and then drives it through
    /// login, SQL and provider calls.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            // Looks up the type whose ProgIdAttribute matches, as COM activation by name would. If
            // no type carries that ProgId, Array.Find gives null and CreateInstance throws.
            Type type = Array.Find(typeof(KBpHdico).Assembly.GetTypes(), t => t.GetCustomAttribute<ProgIdAttribute>()?.Value == "KBpHdicoBD.KBpHdico");
            using (var client = (KBpHdico)Activator.CreateInstance(type))
            {
                client.Set_Appserver(args[0], args[1]);
                object data;
                string error;
                // The user and password travel as one object array. A result of 0 means accepted;
                // otherwise error holds the server's message.
                Console.WriteLine("ProgramLogin: " + client.ProgramLogin(new object[] { args[2], args[3] }, out data, out error) + " " + error);

                // EjecutarSQL takes the statement first and its ? values after it. Results of
                // these three calls are not checked.
                client.EjecutarSQL(new object[] { "CREATE TABLE IF NOT EXISTS clientes (codigo TEXT, nombre TEXT)" }, out data, out error);
                client.EjecutarSQL(new object[] { "INSERT INTO clientes VALUES (?, ?)", "C1", "Ana" }, out data, out error);
                client.EjecutarSQL(new object[] { "INSERT INTO clientes VALUES (?, ?)", "C2", "Luis" }, out data, out error);

                Console.WriteLine("Providers: " + client.AS_GetProviderNames());
                int recsOut;
                object parameters = DBNull.Value, ownerData = null;
                // A Count of -1 sets no row limit. The result is an array of rows, each an object
                // array of column values.
                var rows = (object[])client.AS_GetRecords("clientes", -1, out recsOut, 0, null, ref parameters, ref ownerData);
                Console.WriteLine("Records: " + recsOut);
                foreach (object[] row in rows)
                {
                    Console.WriteLine("  " + string.Join(" | ", row));
                }
                Console.WriteLine("Server date: " + client.BuscarFechaServidor());
            }
        }
    }
}
