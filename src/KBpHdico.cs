/*
 * Exposes a sessionful WCF service to COM clients. A COM-visible class forwards each call on its
 * COM interface and its AS_ provider methods to an IAppServerWcf channel, and turns the exceptions
 * it catches into COMException. Set_Appserver must run first so that a channel exists.
 * ProgramLogin is expected next, because both methods store the endpoint and login data that
 * InicializaServer replays after a CommunicationException. Most AS_ methods and EjecutarSQL then
 * rebuild the channel, log in again and repeat the call once; the other methods only translate the
 * error. Dispose closes or aborts whichever channel is current.
 */
namespace KBpHdicoBD
{
    using System;
    using System.Runtime.InteropServices;
    using System.ServiceModel;
    using KBpHdicoBD.ServiceReference;
    using KactusDiscovery;

    /// <summary>
    /// The fixed GUID keeps this COM interface's identity the same across builds. Reordering or
    /// changing these members changes the vtable that early-bound COM clients were compiled
    /// against.
    /// </summary>
    [Guid("0756C146-E040-4D80-877B-2AE8411360B2")]
    [ComVisible(true)]
    public interface IKBpHdico
    {
        void Set_Appserver(string address, string service);
        int ProgramLogin(object p_data_in, out object p_data_out, out string p_txtError);
        int Generic(object pDataIN, out object pDataOUT);
        DateTime BuscarFechaServidor();
        void ActualizarSalidas(string pStCodProg);
        void BuscarPathProgramaArreglo(object pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object pDataOUT);
        int GenerarRMT(object pDataIN);
        void AsignaEmpresa(object pDataIN);
        int EjecutarSQL(object pDataIN, out object pDataOUT, out string pStError);
    }

    /// <summary>
    /// Registered under its ProgId. AutoDual also generates a class interface whose layout follows
    /// the public members of this class, so adding or reordering public members affects early-bound
    /// clients.
    /// </summary>
    [Guid("9C5D1FC4-70F8-490A-A0D0-715F65CEBC46")]
    [ProgId("KBpHdicoBD.KBpHdico")]
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class KBpHdico : IKBpHdico, Midas.IAppServer, IDisposable
    {
        /// <summary>
        /// Appended after the exception's type name when a timeout or channel failure is reported.
        /// The AS_ methods and Generic add it with no separator, while BuscarFechaServidor and the
        /// methods after it put two spaces in between.
        /// </summary>
        private string Message = "El tiempo de inactividad ha sido superado, por favor ingrese nuevamente";
        /// <summary>
        /// Null until Set_Appserver runs. A call made before then throws NullReferenceException
        /// inside the try, and the general catch turns it into a COMException.
        /// </summary>
        private IAppServerWcf com;

        /// <summary>
        /// Holds the last ProgramLogin input so that InicializaServer can send the same login
        /// again. It is null if ProgramLogin was never called.
        /// </summary>
        private object g_data_in;
        private object g_data_out;
        private string g_Txterror;
        private string g_address;
        private string g_service;

        public KBpHdico()
        {
        }

        /// <summary>
        /// Rebuilds the channel from the cached address and service, then logs in again with the
        /// cached data. Only a return value of 1 is treated as a rejected login, and g_Txterror
        /// becomes the COM error text. The 0 that ProgramLogin returns on a communication failure
        /// does not throw, so the caller's retry still runs.
        /// </summary>
        private void InicializaServer()
        {
            Set_Appserver(g_address, g_service);
            int retOk = ProgramLogin(g_data_in, out g_data_out, out g_Txterror);

            if (retOk == 1)
            {
                throw new COMException(g_Txterror);
            }
        }

        public void Set_Appserver(string address, string service)
        {
            // Cached so that InicializaServer can reconnect to the same endpoint after a failure.
            g_address = address;
            g_service = service;

            // Each call creates a new channel from the two values. The previous channel is aborted,
            // which releases its session and socket.
            if (com != null)
            {
                ((IClientChannel)com).Abort();
            }
            com = new ServiceWrapper<IAppServerWcf>(address, service).Channel;
        }

        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            try
            {
                // A null result is replaced by DBNull.Value, so a COM caller receives a Null
                // variant instead of an Empty one.
                return com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData) ?? DBNull.Value;
            }
            catch (FaultException ex)
            {
                // FaultException derives from CommunicationException, so this catch must come
                // first. A server-side fault keeps its message and does not trigger a re-login.
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                // Reconnects and logs in again, then makes exactly one more attempt. An exception
                // from that attempt is not caught here.
                InicializaServer();
                return com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData) ?? DBNull.Value;
            }
            catch (TimeoutException ex)
            {
                // The server may already have applied the delta, so it is not sent again.
                throw new COMException(ex.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object Params, ref object OwnerData)
        {
            // The server contract needs a non-null command text and an array of parameters. Null
            // text becomes "" and DBNull parameters become "".
            if (CommandText == null)
            {
                CommandText = "";
            }
            if (Params is DBNull) 
            {
                Params = "";
            }            
            object[] paramsArray;
            
            // Wraps a scalar parameter into an array. For example, Params = 5 is sent as {5},
            // DBNull is sent as {""}, and an object[] is passed unchanged.
            if (Params is object[])
            {
                paramsArray = (object[])Params;
            }
            else
            {
                paramsArray = new object[1];
                paramsArray[0] = Params;                     
            }

            try
            {
                object result = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref paramsArray, ref OwnerData);
                // Params is reset to an empty string on return. Whatever the server wrote back
                // into paramsArray is not passed to the client.
                Params = "";
                return result;
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                InicializaServer();
                object result = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref paramsArray, ref OwnerData);
                Params = "";
                return result;
            }
            catch (TimeoutException ex)
            {
                // In this method a timeout is retried after a re-login, the same as a
                // communication failure.
                InicializaServer();
                object result = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref paramsArray, ref OwnerData);
                Params = "";
                return result;
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        public object AS_DataRequest(string ProviderName, object Data)
        {
            object[] objD;
            // Data must be DBNull or an object[]. Any other value fails this cast before the try,
            // so the caller gets an InvalidCastException instead of a COMException. DBNull is sent
            // as {""}.
            if(!(Data is DBNull)){
                objD = (object[])Data;
            }
            else
            {
                objD = new object[1];
                objD[0] = "";
            }

            try
            {
                return com.AS_DataRequest(ProviderName, objD);
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                // Unlike AS_GetRecords, a timeout here is not retried. Only a
                // communication failure triggers re-login.
                InicializaServer();
                return com.AS_DataRequest(ProviderName, objD);
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        public object AS_GetProviderNames()
        {
            try
            {
                // No arguments are involved, so a repeat after a re-login has no input to rebuild.
                return com.AS_GetProviderNames();
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                InicializaServer();
                return com.AS_GetProviderNames();
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            try
            {
                return com.AS_GetParams(ProviderName, ref OwnerData);
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                InicializaServer();
                return com.AS_GetParams(ProviderName, ref OwnerData);
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// Row and OwnerData are passed through unchanged. The retry path below reuses the same
        /// OwnerData reference.
        /// </summary>
        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            try
            {
                return com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                InicializaServer();
                return com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// This is the only AS_ method that does not reconnect. A communication failure is reported
        /// with its own message and nothing is sent again.
        /// </summary>
        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            try
            {
                com.AS_Execute(ProviderName, CommandText, ref Params, ref OwnerData);
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        public int ProgramLogin(object p_data_in, out object p_data_out, out string p_txtError)
        {
            try
            {
                // The input is stored before the cast so that InicializaServer can replay it. This
                // happens even if the login then fails.
                g_data_in = p_data_in;

                // The cast is inside the try, so a value that is not an array ends in the general
                // catch. That catch reports only the message, without the type name.
                object[] p_data_in1 = (object[])p_data_in;
                object[] p_data_out1;

                // The channel returns an object[]. It is assigned through a local because an out
                // object parameter cannot take an out object[] directly.
                int result = com.ProgramLogin(p_data_in1, out p_data_out1, out p_txtError);
                p_data_out = p_data_out1;

                return result;
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                // A communication failure or timeout is returned to the caller instead of thrown.
                // The method returns 0, p_data_out is set to 0 and the text goes to p_txtError.
                // Callers therefore have to check p_txtError, not only the return value.
                p_data_out = 0;
                p_txtError = ex.Message;
                return 0;
            }
            catch (TimeoutException ex)
            {
                p_data_out = 0;
                p_txtError = ex.Message;
                return 0;
            }
            catch (Exception ex)
            {
                throw new COMException(ex.Message);
            }
        }

        public int Generic(object pDataIN, out object pDataOUT)
        {
            object[] p_data_in1;
            // DBNull input is sent as a one-element array holding "". Any other value must be an
            // object[], because the cast runs before the try and an InvalidCastException reaches
            // the caller unwrapped.
            if (pDataIN is DBNull)
            {
                p_data_in1 = new object[1];
                p_data_in1[0] = "";
            }
            else
            {
                p_data_in1 = (object[])pDataIN;
            }
            try
            {            

                object[] p_data_out1;

                int result = com.Generic(p_data_in1, out p_data_out1);
                pDataOUT = p_data_out1;
                return result;
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                // Generic never reconnects. Both channel failures and timeouts are reported with
                // the inactivity text.
                throw new COMException(ex.GetType().FullName + Message);
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        public DateTime BuscarFechaServidor()
        {
            try
            {
                // Returns the server's DateTime as produced by the channel. Errors add two spaces
                // between the type name and the text.
                return com.BuscarFechaServidor();
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        public void ActualizarSalidas(string pStCodProg)
        {
            try
            {
                // This method and all the ones after it except EjecutarSQL report failures without
                // retrying. The caller has to run Set_Appserver and ProgramLogin again to recover.
                com.ActualizarSalidas(pStCodProg);
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        public void BuscarPathProgramaArreglo(object pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object pDataOUT)
        {
            try
            {
                // A value that is not an array fails the cast inside the try and is reported with
                // its type name.
                object[] pArrPrograma1 = (object[])pArrPrograma;
                object[] pDataOUT1;

                // The server fills the out array, and it is handed back as an object variant.
                com.BuscarPathProgramaArreglo(pArrPrograma1, pStParams, pStTipUsua, pStCodUsua, out pDataOUT1);
                pDataOUT = pDataOUT1;
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        public int GenerarRMT(object pDataIN)
        {
            try
            {
                // Same rule as the other array-based calls: input that is not an object[] ends in
                // the general catch.
                object[] pDataIn1 = (object[])pDataIN;

                return com.GenerarRMT(pDataIn1);
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        public void AsignaEmpresa(object pDataIN)
        {
            try
            {
                // No result is returned, so a failure is visible only as a COMException.
                object[] pDataIn1 = (object[])pDataIN;
                com.AsignaEmpresa(pDataIn1);
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
               throw new COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        public int EjecutarSQL(object pDataIN, out object pDataOUT, out string pStError)
        {
            try
            {
                // Input that is not an object[] throws InvalidCastException, which the general
                // catch reports.
                object[] pDataIn1 = (object[])pDataIN;
                object[] pDataOUT1;
      
                int result = com.EjecutarSQL(pDataIn1, out pDataOUT1, out pStError);
                pDataOUT = pDataOUT1;

                return result;
            }
            catch (FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                // The try block's locals are out of scope here, so the input is cast again before
                // the single retry on the new channel.
                InicializaServer();
                object[] pDataIn1 = (object[])pDataIN;
                object[] pDataOUT1;

                int result = com.EjecutarSQL(pDataIn1, out pDataOUT1, out pStError);
                pDataOUT = pDataOUT1;

                return result;
            }
            catch (TimeoutException ex)
            {
                // The server may already have run the statement, so it is not sent again.
                throw new COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        private void OnChannelFaulted(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// A faulted channel cannot be closed cleanly, so it is aborted. Otherwise Close lets the
        /// session end normally, and a Close that fails, as when the server can't be reached, is
        /// followed by Abort.
        /// </summary>
        public void Dispose()
        {
            // Null when Set_Appserver was never called, so there is nothing to release. The field
            // keeps its reference after Close or Abort.
            if (com != null)
            {
                if (((IClientChannel)com).State == CommunicationState.Faulted)
                {
                    ((IClientChannel)com).Abort();
                }
                else
                {
                    try
                    {
                        ((IClientChannel)com).Close();
                    }
                    catch (Exception)
                    {
                        ((IClientChannel)com).Abort();
                    }
                }
            }
        }
    }
}
