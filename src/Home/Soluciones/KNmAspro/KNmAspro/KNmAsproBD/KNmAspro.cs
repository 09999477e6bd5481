/*
 * Exposes a remote WCF service to COM clients. A COM-creatable class forwards each call to a
 * channel on the IKNmAsproWCF contract, including the Midas IAppServer provider calls plus login,
 * server date, SQL and other operations. Along the way it converts COM variants to object[]
 * arguments and WCF failures to COMException. Callers must call Set_Appserver first to create the
 * channel, then ProgramLogin, whose input is kept. InicializaServer uses that input to rebuild the
 * channel and replay the login. Several methods rebuild and retry once after a
 * CommunicationException; others only report the failure, and Dispose closes or aborts the
 * channel.
 */
using System;
using System.Runtime.InteropServices;
using System.ServiceModel;
using Midas;

namespace KNmAsproBD
{
    /// <summary>
    /// Operations exposed to COM besides those of IAppServer. The Guid fixes this interface's COM
    /// identity, and early-bound clients depend on its member order, so renaming, reordering or
    /// inserting members breaks clients compiled against it.
    /// </summary>
    [System.Runtime.InteropServices.ComVisible(true), System.Runtime.InteropServices.Guid("B6AA544E-566D-4110-BA28-830F9B5FA5CF")]
    public interface IKNmAspro
    {
        void Set_Appserver(string pStServidor, string pStServicio);

        /// <summary>
        /// Returns 1 on failure with the reason in p_txtError; InicializaServer treats exactly 1 as
        /// a failed login.
        /// </summary>
        int ProgramLogin(object p_data_in, out object p_data_out, out string p_txtError);

        int Generic(object pDataIN, out object pDataOUT);

        System.DateTime BuscarFechaServidor();

        void ActualizarSalidas(string pStCodProg);

        void BuscarPathProgramaArreglo(object pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object pDataOUT);

        int GenerarRMT(object pDataIN);

        void AsignaEmpresa(object pDataIN);

        int EjecutarSQL(object pDataIN, out object pDataOUT, out string pStError);
    }

    /// <summary>
    /// AutoDual also publishes the class's public members through a generated class interface, and
    /// the ProgId lets late-bound or script clients create the object by name.
    /// </summary>
    [System.Runtime.InteropServices.ComVisible(true), System.Runtime.InteropServices.ClassInterface(ClassInterfaceType.AutoDual), System.Runtime.InteropServices.Guid("BE969053-F4A9-42DC-8909-0525847EAD92"), System.Runtime.InteropServices.ProgId("KNmAsproBD.KNmAspro")]
    public class KNmAspro : IKNmAspro, IAppServer, IDisposable
    {
        /// <summary>
        /// Channel to the remote service; null until Set_Appserver runs, and replaced on each
        /// Set_Appserver call, including those made by InicializaServer.
        /// </summary>
        private KNmAsproBD.ServiceReference.IKNmAsproWCF com;
        /// <summary>
        /// Last login input, saved by ProgramLogin so InicializaServer can repeat the same login
        /// after rebuilding the channel.
        /// </summary>
        private object g_data_in;
        /// <summary>
        /// These two receive the results of the replayed login; g_Txterror becomes the COMException
        /// text when that login returns 1.
        /// </summary>
        private object g_data_out;
        private string g_Txterror;
        /// <summary>
        /// Server and service last given to Set_Appserver, reused by InicializaServer to build a
        /// new channel.
        /// </summary>
        private string g_servidor;
        private string g_servicio;
        /// <summary>
        /// User-facing text appended to timeout and some communication errors; it says the
        /// inactivity time was exceeded and asks the user to log in again.
        /// </summary>
        private string Message = "El tiempo de inactividad ha sido superado, por favor ingrese nuevamente";

        public void Dispose()
        {
            if (com != null)
            {
                // Close on a faulted WCF channel throws, so a faulted channel is aborted instead.
                // The casts require the channel object to also implement IClientChannel.
                if (((IClientChannel)com).State == CommunicationState.Faulted)
                {
                    ((IClientChannel)com).Abort();
                }
                else
                {
                    ((IClientChannel)com).Close();
                }
            }
        }

        /// <summary>
        /// COM creation through the ProgId needs a public parameterless constructor; nothing is
        /// connected until Set_Appserver is called.
        /// </summary>
        public KNmAspro()
        {
        }

        /// <summary>
        /// Rebuilds the channel from the saved endpoint, then replays the saved login. A result of
        /// 1, including the 1 that ProgramLogin returns on communication or timeout failure, is
        /// thrown as a COMException with the login's error text, replacing the failure that led
        /// here.
        /// </summary>
        private void InicializaServer()
        {
            Set_Appserver(g_servidor, g_servicio);
            if (ProgramLogin(g_data_in, out g_data_out, out g_Txterror) == 1)
            {
                throw (new COMException(g_Txterror));
            }
        }

        /// <summary>
        /// Sends a delta to a remote provider. A null result becomes DBNull.Value, which COM
        /// interop marshals as a null variant rather than an empty one.
        /// </summary>
        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {

            object oReturn;

            try
            {
                //retorno de información
                oReturn = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);

                if (oReturn == null)
                {
                    return (DBNull.Value);
                }
                else
                {
                    return (oReturn);
                }
            }
            catch (FaultException faultE)
            {
                // FaultException derives from CommunicationException, so this clause must stay
                // before that one; a service fault passes on its message only, with no reconnect.
                throw (new COMException(faultE.Message));
            }
            catch (CommunicationException connE)
            {
                // Rebuild the channel, log in again and send the delta once more. An exception
                // from this second attempt leaves the method as thrown, since sibling catch
                // clauses do not cover code inside a catch block.
                InicializaServer();
                object oReturn2 = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                if (oReturn2 == null)
                {
                    return (DBNull.Value);
                }
                else
                {
                    return (oReturn2);
                }

            }
            catch (TimeoutException toutE)
            {
                //el servidor pudo haber aplicado el delta: no se envía otra vez
                InicializaServer();
                // Reached only after the reconnect above. The type name and Message are joined
                // with no separator, giving text such as "System.TimeoutExceptionEl tiempo...".
                throw (new COMException(toutE.GetType().FullName + Message));
            }
            catch (Exception m)
            {
                // Any other failure, such as a NullReferenceException when Set_Appserver has not
                // run, is reported as type name followed by message.
                throw (new COMException(m.GetType().FullName + m.Message));
            }
            
        }

        /// <summary>
        /// Normalises the COM arguments because the service takes Params as object[]. A null
        /// CommandText becomes empty, DBNull Params becomes an empty string, and any non-array
        /// Params is wrapped in a one-element array. For example, DBNull gives [""], the integer 5
        /// gives [5], and an object[] passes through unchanged.
        /// </summary>
        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object Params, ref object OwnerData)
        { 
            if (CommandText == null)
            {
                CommandText = "";            
            }

            if (Params is System.DBNull)
            {
                Params = "";
            }

            object[] arrParams;

            if (Params is object[] && !(Params is System.DBNull))
            {
                arrParams = (object[])Params;
            }
            else
            {
                arrParams = new object[1];
                arrParams[0] = Params;
            }

            object oReturn;

            try
            {               

                //retorno de información
                oReturn = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref arrParams, ref OwnerData);

                // The caller's Params is reset to an empty string; it never receives what the
                // service wrote back into arrParams.
                Params = "";

                return (oReturn);
            }
            catch (FaultException faultE)
            {
                throw (new COMException(faultE.Message));
            }
            catch (CommunicationException connE)
            {
                InicializaServer();
                object oReturn2 = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref arrParams, ref OwnerData);
                Params = "";
                return (oReturn2);

            }
            catch (TimeoutException toutE)
            {
                // A timeout is retried here as well, unlike AS_ApplyUpdates and EjecutarSQL, which
                // only reconnect and then report it.
                InicializaServer();
                object oReturn3 = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref arrParams, ref OwnerData);
                Params = "";
                return (oReturn3);
            }
            catch (Exception m)
            {
                throw (new COMException(m.GetType().FullName + m.Message));
            }
}

        /// <summary>
        /// Data must be DBNull or an object[]; DBNull becomes [""]. The cast runs before the try,
        /// so a non-array Data raises InvalidCastException directly rather than a COMException.
        /// </summary>
        public object AS_DataRequest(string ProviderName, object Data)
        { 
            object[] arrData;

            if (!(Data is System.DBNull))
            {
                arrData = (object[])Data;
            }
            else
            {
                arrData = new object[1];
                arrData[0] = "";
            }

            try
            {

                //retorno de información
                return (com.AS_DataRequest(ProviderName, arrData));
            }
            catch (FaultException faultE)
            {
                throw (new COMException(faultE.Message));
            }
            catch (CommunicationException connE)
            {
                // Reconnect and retry once; a timeout below is reported without reconnecting.
                InicializaServer();
                return (com.AS_DataRequest(ProviderName, arrData));
            }
            catch (TimeoutException toutE)
            {
                throw (new COMException(toutE.GetType().FullName + Message));
            }
            catch (Exception m)
            {
                throw (new COMException(m.GetType().FullName + m.Message));
            }
}

        /// <summary>
        /// Follows the same pattern as AS_DataRequest: one reconnect and retry after a
        /// communication failure, and the inactivity message after a timeout.
        /// </summary>
        public object AS_GetProviderNames()
        {
            try
            {
                //retorno de información
                return (com.AS_GetProviderNames());
            }
            catch (FaultException faultE)
            {
                throw (new COMException(faultE.Message));
            }
            catch (CommunicationException connE)
            {
                InicializaServer();
                return (com.AS_GetProviderNames());
            }
            catch (TimeoutException toutE)
            {
                throw (new COMException(toutE.GetType().FullName + Message));
            }
            catch (Exception m)
            {
                throw (new COMException(m.GetType().FullName + m.Message));
            }
}

        /// <summary>
        /// The same single-retry pattern; OwnerData is passed by reference straight through to the
        /// service.
        /// </summary>
        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            try
            {
                //retorno de información
                return (com.AS_GetParams(ProviderName, ref OwnerData));
            }
            catch (FaultException faultE)
            {
                throw (new COMException(faultE.Message));
            }
            catch (CommunicationException connE)
            {
                InicializaServer();
                return (com.AS_GetParams(ProviderName, ref OwnerData));
            }
            catch (TimeoutException toutE)
            {
                throw (new COMException(toutE.GetType().FullName + Message));
            }
            catch (Exception m)
            {
                throw (new COMException(m.GetType().FullName + m.Message));
            }
}

        /// <summary>
        /// The same single-retry pattern as AS_GetParams.
        /// </summary>
        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            try
            {
                //retorno de información
                return (com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData));
            }
            catch (FaultException faultE)
            {
                throw (new COMException(faultE.Message));
            }
            catch (CommunicationException connE)
            {
                InicializaServer();
                return (com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData));
            }
            catch (TimeoutException toutE)
            {
                throw (new COMException(toutE.GetType().FullName + Message));
            }
            catch (Exception m)
            {
                throw (new COMException(m.GetType().FullName + m.Message));
            }
}

        /// <summary>
        /// Unlike the other provider calls, a communication failure is not retried here; only its
        /// message is passed on.
        /// </summary>
        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            try
            {
                //retorno de información
                com.AS_Execute(ProviderName, CommandText, ref Params, ref OwnerData);
            }
            catch (FaultException faultE)
            {
                throw (new COMException(faultE.Message));
            }
            catch (CommunicationException connE)
            {
                throw (new COMException(connE.Message));
            }
            catch (TimeoutException toutE)
            {
                throw (new COMException(toutE.GetType().FullName + Message));
            }
            catch (Exception m)
            {
                throw (new COMException(m.GetType().FullName + m.Message));
            }
}

        /// <summary>
        /// Saves the input for later replays, then forwards the login; the service's result and
        /// output array are returned as they come.
        /// </summary>
        public int ProgramLogin(object p_data_in, out object p_data_out, out string p_txtError)
        {
            try
            {
                //obtiene valores para poder inicializar
                //el dll de nuevo en caso de error
                g_data_in = p_data_in;

                // p_data_in must be null or an object[]; any other type raises
                // InvalidCastException, reported through the last catch with its message alone.
                object[] pDataIN = (object[])p_data_in;

                object[] pDataOUT;                

                //valida las credenciales y regresa el resultado
                int nRet = com.ProgramLogin(pDataIN, out pDataOUT, out p_txtError);

                p_data_out = pDataOUT;

                return nRet;
            }
            catch (FaultException faultE)
            {
                throw (new COMException(faultE.Message));
            }
            catch (CommunicationException connE)
            {
                // Connection and timeout failures are returned as result 1 with the exception
                // message rather than thrown, which is what InicializaServer checks for;
                // p_data_out then holds a boxed 0, not an array.
                p_data_out = 0;
                p_txtError = connE.Message;
                return 1;
            }
            catch (TimeoutException toutE)
            {
                p_data_out = 0;
                p_txtError = toutE.Message;
                return 1;
            }
            catch (Exception m)
            {
                throw (new COMException(m.Message));
            }
}

        /// <summary>
        /// DBNull input becomes [""]; any other value is cast to object[] before the try, so a
        /// wrong type escapes as InvalidCastException.
        /// </summary>
        public int Generic(object pDataIN, out object pDataOUT)
        {
            object[] arrData;

            if (pDataIN is System.DBNull)
            {
                arrData = new object[1];
                arrData[0] = "";
            }
            else
	        {
                arrData = (object[])pDataIN;
	        }

            try
            {
                object[] arrDataOut;
                int nRet = com.Generic(arrData, out arrDataOut);
                pDataOUT = arrDataOut;
                return nRet;
            }
            catch (FaultException faultE)
            {
                throw (new COMException(faultE.Message));
            }
            catch (CommunicationException connE)
            {
                // No reconnect or retry here: a communication failure is reported with the
                // inactivity message, the same as a timeout.
                throw (new COMException(connE.GetType().FullName + Message));
            }
            catch (TimeoutException toutE)
            {
                throw (new COMException(toutE.GetType().FullName + Message));
            }
            catch (Exception m)
            {
                throw (new COMException(m.GetType().FullName + m.Message));
            }
}

        /// <summary>
        /// Returns the service's date. There is no retry, and every error text puts two spaces
        /// between the exception type name and the message.
        /// </summary>
        public DateTime BuscarFechaServidor()
        {
            try
            {
                return (com.BuscarFechaServidor());
            }
            catch (FaultException faultE)
            {
                throw (new COMException(faultE.Message));
            }
            catch (CommunicationException connE)
            {
                throw (new COMException(connE.GetType().FullName + "  " + Message));
            }
            catch (TimeoutException toutE)
            {
                throw (new COMException(toutE.GetType().FullName + "  " + Message));
            }
            catch (Exception m)
            {
                throw (new COMException(m.GetType().FullName + "  " + m.Message));
            }
}

        /// <summary>
        /// Forwards the code to the service with no retry; errors use the same two-space format as
        /// BuscarFechaServidor.
        /// </summary>
        public void ActualizarSalidas(string pStCodProg)
        {
            try
            {
                com.ActualizarSalidas(pStCodProg);
            }
            catch (FaultException faultE)
            {
                throw (new COMException(faultE.Message));
            }
            catch (CommunicationException connE)
            {
                throw (new COMException(connE.GetType().FullName + "  " + Message));
            }
            catch (TimeoutException toutE)
            {
                throw (new COMException(toutE.GetType().FullName + "  " + Message));
            }
            catch (Exception m)
            {
                throw (new COMException(m.GetType().FullName + "  " + m.Message));
            }
}

        /// <summary>
        /// pArrPrograma must be null or an object[]; the cast is inside the try, so a wrong type
        /// surfaces as a COMException naming InvalidCastException.
        /// </summary>
        public void BuscarPathProgramaArreglo(object pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object pDataOUT)
        {
            try
            {
                object[] pDataIN = (object[])pArrPrograma;
                object[] pDataOUTArr;

                com.BuscarPathProgramaArreglo(pDataIN, pStParams, pStTipUsua, pStCodUsua, out pDataOUTArr);
                pDataOUT = pDataOUTArr;
            }
            catch (FaultException faultE)
            {
                throw (new COMException(faultE.Message));
            }
            catch (CommunicationException connE)
            {
                throw (new COMException(connE.GetType().FullName + "  " + Message));
            }
            catch (TimeoutException toutE)
            {
                throw (new COMException(toutE.GetType().FullName + "  " + Message));
            }
            catch (Exception m)
            {
                throw (new COMException(m.GetType().FullName + "  " + m.Message));
            }
}

        /// <summary>
        /// Returns the service's result unchanged; no retry, and a non-array input is reported like
        /// any other failure.
        /// </summary>
        public int GenerarRMT(object pDataIN)
        {
            try
            {
                object[] pDataInArr = (object[])pDataIN;

                return com.GenerarRMT(pDataInArr);
            }
            catch (FaultException faultE)
            {
                throw (new COMException(faultE.Message));
            }
            catch (CommunicationException connE)
            {
                throw (new COMException(connE.GetType().FullName + "  " + Message));
            }
            catch (TimeoutException toutE)
            {
                throw (new COMException(toutE.GetType().FullName + "  " + Message));
            }
            catch (Exception m)
            {
                throw (new COMException(m.GetType().FullName + "  " + m.Message));
            }
}

        /// <summary>
        /// Forwards the array to the service with no retry; errors are converted the same way as in
        /// GenerarRMT.
        /// </summary>
        public void AsignaEmpresa(object pDataIN)
        {
            try
            {
                object[] pDataInArr = (object[])pDataIN;
                com.AsignaEmpresa(pDataInArr);
            }
            catch (FaultException faultE)
            {
                throw (new COMException(faultE.Message));
            }
            catch (CommunicationException connE)
            {
                throw (new COMException(connE.GetType().FullName + "  " + Message));
            }
            catch (TimeoutException toutE)
            {
                throw (new COMException(toutE.GetType().FullName + "  " + Message));
            }
            catch (Exception m)
            {
                throw (new COMException(m.GetType().FullName + "  " + m.Message));
            }
}

        /// <summary>
        /// Returns the service's result code, output array and error text as they come; only a
        /// communication failure leads to a retry.
        /// </summary>
        public int EjecutarSQL(object pDataIN, out object pDataOUT, out string pStError)
        {
            try
            {
                var pDataINArr = (object[])pDataIN;
                object[] pDataOutArr;

                int unNRetorno = com.EjecutarSQL(pDataINArr, out pDataOutArr, out pStError);

                pDataOUT = pDataOutArr;
                return unNRetorno;
            }
            catch (FaultException faultE)
            {
                throw (new COMException(faultE.Message));
            }
            catch (CommunicationException connE)
            {


                // Reconnect, then run the statement again. The array is cast anew because
                // pDataINArr from the try block is out of scope here, and an exception from this
                // second run is not converted.
                InicializaServer();
                var pDataINArr = (object[])pDataIN;
                object[] pDataOutArr;

                int unNRetorno = com.EjecutarSQL(pDataINArr, out pDataOutArr, out pStError);

                pDataOUT = pDataOutArr;
                return unNRetorno;
            }
            catch (TimeoutException toutE)
            {
                //el servidor pudo haber ejecutado el SQL: no se ejecuta otra vez
                InicializaServer();
                // Thrown after the reconnect above; if that reconnect fails, its COMException
                // surfaces instead of this one.
                throw (new COMException(toutE.GetType().FullName + "  " + Message));
            }
            catch (Exception m)
            {
                throw (new COMException(m.GetType().FullName + "  " + m.Message));
            }
        }

        /// <summary>
        /// Saves the endpoint for later reconnects and replaces the current channel with one built
        /// by ServiceWrapper. No login is sent here; InicializaServer follows this call with the
        /// saved login.
        /// </summary>
        public void Set_Appserver(string pStServidor, string pStServicio)
        {
            g_servidor = pStServidor;
            g_servicio = pStServicio;

            com = new KactusDiscovery.ServiceWrapper<KNmAsproBD.ServiceReference.IKNmAsproWCF>(pStServidor, pStServicio).Channel;
        }

        private void OnChannelFaulted(object sender, EventArgs e)
        {
        }
    }
}
