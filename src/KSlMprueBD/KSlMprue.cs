/*
 * Exposes a WCF service client to COM callers. Each call is forwarded to the channel held in com,
 * and service errors are turned into a COMException. Set_Appserver must run first: it records
 * server and port and builds the channel, and ProgramLogin then records its input in g_data_in.
 * When a channel call fails with a CommunicationException, or in some methods a TimeoutException,
 * InicializaServer uses those saved values to rebuild the channel and log in again, and the call
 * is repeated once. Methods without that retry report the failure with a Spanish session-expired
 * notice instead.
 */
using KactusDiscovery;
using KSlMprueBD.ServiceReference;
using System;
using System.Runtime.InteropServices;
using System.ServiceModel;

namespace KSlMprueBD
{
    /// <summary>
    /// ProgId lets COM clients create the object by name. AutoDual also publishes a class interface
    /// over the public members, so the AS_ methods of Midas.IAppServer and the IKSlMprue members
    /// can be reached through both early and late binding.
    /// </summary>
    [ComVisible(true)]
    [ProgId("KSlMprueBD.KSlMprue")]
    [Guid("EFFC4933-DED6-4757-94FE-2D56A5A7FD98")]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class KSlMprue : IKSlMprue, Midas.IAppServer, IDisposable
    {
        /// <summary>
        /// Service channel used by every call. It stays null until Set_Appserver runs; before that,
        /// each call hits a NullReferenceException, which the general catch turns into a
        /// COMException.
        /// </summary>
        private IKactusWcfService com;
        /// <summary>
        /// Login input kept by ProgramLogin so InicializaServer can replay it. The out values of
        /// that replay land in g_data_out and g_Txterror. Only g_Txterror is read, as the exception
        /// text when the replayed login returns 1.
        /// </summary>
        private object g_data_in = null;
        private object g_data_out = null;
        private string g_Txterror = null;
        /// <summary>
        /// Server and port kept by Set_Appserver, so a reconnect targets the same endpoint.
        /// </summary>
        private string g_servidor;
        private string g_puerto;
        /// <summary>
        /// Spanish notice that the inactivity time was exceeded and the user must log in again. It
        /// is used as the text for communication or timeout failures that are not retried.
        /// </summary>
        string Message = "El tiempo de inactividad ha sido superado, por favor ingrese nuevamente";

        public KSlMprue()
        {
        }

        /// <summary>
        /// Rebuilds the channel and repeats the last login. ProgramLogin also returns 1 when the
        /// login call itself hits a communication or timeout error. A result of 1 becomes a
        /// COMException here, so the caller never reaches its repeated call.
        /// </summary>
        private void InicializaServer()
        {
            Set_Appserver(g_servidor, g_puerto);
            if (ProgramLogin(g_data_in, out g_data_out, out g_Txterror) == 1)
            {
                throw new COMException(g_Txterror);
            }
        }

        /// <summary>
        /// Passes the delta to the service. A null result is mapped to DBNull.Value, which COM
        /// interop marshals as a Null variant rather than an empty one.
        /// </summary>
        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            try
            {
                object result = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                if (result == null) return DBNull.Value;
                return result;
            }
            catch (FaultException e)
            {
                // FaultException derives from CommunicationException, so it must be caught first.
                // It carries the service's own error and is reported without a retry.
                throw new COMException(e.Message);
            }
            catch (CommunicationException)
            {
                // Reconnect and repeat the call once. This second call sits outside the try, so if
                // it fails the caller receives that exception as thrown rather than wrapped in a
                // COMException.
                InicializaServer();

                object result = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                if (result == null) return DBNull.Value;
                return result;
            }
            catch (TimeoutException)
            {
                InicializaServer();

                object result = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                if (result == null) return DBNull.Value;
                return result;
            }
            catch (Exception e)
            {
                // Unexpected errors keep their type name prefixed with no separator, for example
                // System.InvalidCastException followed directly by the message.
                throw new COMException(e.GetType().FullName + e.Message);
            }
        }
        /// <summary>
        /// Normalizes the COM arguments before forwarding them. A null CommandText becomes an empty
        /// string, and Params always reaches the service as an object[].
        /// </summary>
        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object Params, ref object OwnerData)
        {
            if (CommandText == null)
            {
                CommandText = "";
            }
            if (Params is DBNull)
            {
                // A DBNull Params becomes "" and is then wrapped below, so the service receives {
                // "" }. A scalar such as 5 is sent as { 5 }, and an existing object[] is passed as
                // is.
                Params = "";
            }
            object[] paramsP;
            if (Params is object[])
                paramsP = (object[])Params;
            else
            {
                paramsP = new object[1];
                paramsP[0] = Params;
            }
            try
            {
                object result = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref paramsP, ref OwnerData);
                // Whatever the service writes back into paramsP is dropped; the caller's Params
                // always comes back as an empty string.
                Params = "";

                return result;
            }
            catch (FaultException e)
            {
                throw new COMException(e.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();

                object result = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref paramsP, ref OwnerData);
                Params = "";

                return result;
            }
            catch (TimeoutException)
            {
                InicializaServer();

                object result = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref paramsP, ref OwnerData);
                Params = "";

                return result;
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + e.Message);
            }
        }
        /// <summary>
        /// Data must be DBNull or an object[]. The cast runs before the try, so any other type
        /// raises InvalidCastException directly instead of a COMException. A DBNull is sent as { ""
        /// }.
        /// </summary>
        public object AS_DataRequest(string ProviderName, object Data)
        {
            object[] oDataP;
            if (!(Data is DBNull))
                oDataP = (object[])Data;
            else
            {
                oDataP = new object[1];
                oDataP[0] = "";
            }
            try
            {
                return com.AS_DataRequest(ProviderName, oDataP);
            }
            catch (FaultException e)
            {
                throw new COMException(e.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();

                return com.AS_DataRequest(ProviderName, oDataP);
            }
            catch (TimeoutException e)
            {
                // A timeout is not retried here. The caller gets the type name joined directly to
                // the session-expired notice, as System.TimeoutException followed by El tiempo de
                // inactividad.
                throw new COMException(e.GetType().FullName + Message);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + e.Message);
            }
        }
        /// <summary>
        /// Same pattern as AS_DataRequest: one reconnect on a communication error, and the
        /// session-expired notice on a timeout.
        /// </summary>
        public object AS_GetProviderNames()
        {
            try
            {
                return com.AS_GetProviderNames();
            }
            catch (FaultException e)
            {
                throw new COMException(e.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();

                return com.AS_GetProviderNames();
            }
            catch (TimeoutException e)
            {
                throw new COMException(e.GetType().FullName + Message);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + e.Message);
            }
        }
        /// <summary>
        /// OwnerData is passed by reference straight through, so any change the service makes
        /// reaches the COM caller.
        /// </summary>
        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            try
            {
                return com.AS_GetParams(ProviderName, ref OwnerData);
            }
            catch (FaultException e)
            {
                throw new COMException(e.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();

                return com.AS_GetParams(ProviderName, ref OwnerData);
            }
            catch (TimeoutException e)
            {
                throw new COMException(e.GetType().FullName + Message);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + e.Message);
            }
        }
        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            try
            {
                return com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
            }
            catch (FaultException e)
            {
                throw new COMException(e.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();

                return com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
            }
            catch (TimeoutException e)
            {
                throw new COMException(e.GetType().FullName + Message);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + e.Message);
            }
        }
        /// <summary>
        /// Unlike the other AS_ methods, no failure here leads to a reconnect. A communication
        /// error is reported with its own message, and a timeout with the session-expired notice.
        /// </summary>
        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            try
            {
                com.AS_Execute(ProviderName, CommandText, ref Params, ref OwnerData);
            }
            catch (FaultException e)
            {
                throw new COMException(e.Message);
            }
            catch (CommunicationException e)
            {
                throw new COMException(e.Message);
            }
            catch (TimeoutException e)
            {
                throw new COMException(e.GetType().FullName + Message);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + e.Message);
            }
        }

        /// <summary>
        /// Records p_data_in before the call, so even a failed attempt becomes the input that
        /// InicializaServer replays. A p_data_in that is not an object[] fails the cast inside the
        /// try and comes back as a COMException.
        /// </summary>
        public int ProgramLogin(object p_data_in, out object p_data_out, out string p_txtError)
        {
            try
            {
                g_data_in = p_data_in;
                object[] p_dataOUT;
                int result = com.ProgramLogin((object[])p_data_in, out p_dataOUT, out p_txtError);

                p_data_out = p_dataOUT;
                return result;
            }
            catch (FaultException fe)
            {
                throw new COMException(fe.Message);
            }
            catch (CommunicationException ce)
            {
                // Transport failures are reported through the return value instead of being
                // thrown: 1, the exception text, and a boxed 0 as output, which InicializaServer
                // turns into its COMException.
                p_data_out = 0;
                p_txtError = ce.Message;
                return 1;
            }
            catch (TimeoutException te)
            {
                p_data_out = 0;
                p_txtError = te.Message;
                return 1;
            }
            catch (Exception e)
            {
                throw new COMException(e.Message);
            }
        }
        /// <summary>
        /// A DBNull input is sent as { "" }; any other value must be an object[], and that cast
        /// sits outside the try. No reconnect is attempted: communication errors and timeouts both
        /// report the session-expired notice.
        /// </summary>
        public int Generic(object pDataIN, out object pDataOUT)
        {
            object[] pDataINP;
            if (pDataIN is DBNull)
            {
                pDataINP = new object[1];
                pDataINP[0] = "";
            }
            else
                pDataINP = (object[])pDataIN;
            try
            {
                object[] pDataOUTP;
                int result = com.Generic(pDataINP, out pDataOUTP);
                pDataOUT = pDataOUTP;
                return result;
            }
            catch (FaultException fe)
            {
                throw new COMException(fe.Message);
            }
            catch (CommunicationException ce)
            {
                throw new COMException(ce.GetType().FullName + Message);
            }
            catch (TimeoutException te)
            {
                throw new COMException(te.GetType().FullName + Message);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + e.Message);
            }
        }
        /// <summary>
        /// Returns the date supplied by the service. This method and the ones after it, except
        /// EjecutarSQL, never reconnect, and they separate the exception type from the text with
        /// two spaces.
        /// </summary>
        public DateTime BuscarFechaServidor()
        {
            try
            {
                return com.BuscarFechaServidor();
            }
            catch (FaultException fe)
            {
                throw new COMException(fe.Message);
            }
            catch (CommunicationException ce)
            {
                throw new COMException(ce.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException te)
            {
                throw new COMException(te.GetType().FullName + "  " + Message);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + "  " + e.Message);
            }
        }
        public void ActualizarSalidas(string pStCodProg)
        {
            try
            {
                com.ActualizarSalidas(pStCodProg);
            }
            catch (FaultException fe)
            {
                throw new COMException(fe.Message);
            }
            catch (CommunicationException ce)
            {
                throw new COMException(ce.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException te)
            {
                throw new COMException(te.GetType().FullName + "  " + Message);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + "  " + e.Message);
            }
        }
        /// <summary>
        /// The service fills an object[], which is handed back to the COM caller through the object
        /// out parameter.
        /// </summary>
        public void BuscarPathProgramaArreglo(object pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object pDataOUT)
        {
            try
            {
                object[] pDataOUTP;
                com.BuscarPathProgramaArreglo((object[])pArrPrograma, pStParams, pStTipUsua, pStCodUsua, out pDataOUTP);
                pDataOUT = pDataOUTP;
            }
            catch (FaultException fe)
            {
                throw new COMException(fe.Message);
            }
            catch (CommunicationException ce)
            {
                throw new COMException(ce.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException te)
            {
                throw new COMException(te.GetType().FullName + "  " + Message);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + "  " + e.Message);
            }
        }
        /// <summary>
        /// pDataIN must be an object[]. Any other type fails the cast inside the try and returns as
        /// a COMException prefixed with System.InvalidCastException.
        /// </summary>
        public int GenerarRMT(object pDataIN)
        {
            try
            {
                return com.GenerarRMT((object[])pDataIN);
            }
            catch (FaultException fe)
            {
                throw new COMException(fe.Message);
            }
            catch (CommunicationException ce)
            {
                throw new COMException(ce.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException te)
            {
                throw new COMException(te.GetType().FullName + "  " + Message);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + "  " + e.Message);
            }
        }
        /// <summary>
        /// Same casting rule as GenerarRMT. The call returns nothing, so success is shown only by
        /// the absence of an exception.
        /// </summary>
        public void AsignaEmpresa(object pDataIN)
        {
            try
            {
                com.AsignaEmpresa((object[])pDataIN);
            }
            catch (FaultException fe)
            {
                throw new COMException(fe.Message);
            }
            catch (CommunicationException ce)
            {
                throw new COMException(ce.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException te)
            {
                throw new COMException(te.GetType().FullName + "  " + Message);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + "  " + e.Message);
            }
        }
        /// <summary>
        /// Like AS_GetRecords, both a communication error and a timeout trigger one reconnect and
        /// one repeat of the statement with the same input.
        /// </summary>
        public int EjecutarSQL(object pDataIN, out object pDataOUT, out string pStError)
        {
            try
            {
                object[] pDataOUTP;
                int result = com.EjecutarSQL((object[])pDataIN, out pDataOUTP, out pStError);
                pDataOUT = pDataOUTP;
                return result;
            }
            catch (FaultException fe)
            {
                throw new COMException(fe.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();

                object[] pDataOUTP;
                int result = com.EjecutarSQL((object[])pDataIN, out pDataOUTP, out pStError);
                pDataOUT = pDataOUTP;
                return result;
            }
            catch (TimeoutException)
            {
                InicializaServer();
                object[] pDataOUTP;
                int result = com.EjecutarSQL((object[])pDataIN, out pDataOUTP, out pStError);
                pDataOUT = pDataOUTP;
                return result;
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + "  " + e.Message);
            }
        }
        /// <summary>
        /// Must be called before any other member. It saves server and port for later reconnects
        /// and replaces com with a new channel built for that endpoint.
        /// </summary>
        public void Set_Appserver(string servidor, string puerto)
        {
            this.g_servidor = servidor;
            this.g_puerto = puerto;
            com = new ServiceWrapper<IKactusWcfService>(servidor, puerto).Channel;
        }
        private void OnChannelFaulted(object sender, EventArgs e)
        {
            
        }
        /// <summary>
        /// Closes the channel, or aborts it when it is faulted, because calling WCF Close on a
        /// faulted channel throws. The casts require com to also be an IClientChannel.
        /// </summary>
        public void Dispose()
        {
            if (com != null)
            {
                if (((IClientChannel)com).State == CommunicationState.Faulted)
                    ((IClientChannel)com).Abort();
                else
                    ((IClientChannel)com).Close();
            }
        }

    }
}
