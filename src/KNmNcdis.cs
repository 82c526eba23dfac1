/*
 * Exposes to COM clients an object that passes each call to a WCF channel of
 * ServiceReference.IBridgeService. Set_Appserver must run first: it stores the endpoint, aborts
 * any earlier channel and opens a new one. ProgramLogin keeps its input so that InicializaServer
 * can rebuild the channel and log in again with the same data. Each method turns COM values such
 * as DBNull and variant arrays into the object arrays the channel takes, and turns WCF faults,
 * communication errors and timeouts into COMException. Some methods reconnect and retry once, and
 * Dispose closes or aborts the channel.
 */
using System;
using System.Runtime.InteropServices;
using KactusDiscovery;

namespace KNmNcdisBD{
    [ComVisible(true)]
    [Guid("D73B0992-3C69-4FAC-AF01-6CF9D5EA4031")]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [ProgId("KNmNcdisBD.KNmNcdis")]
	public class KNmNcdis:IKNmNcdis, Midas.IAppServer, IDisposable
    {
    	
    	#region Constructores y Destructores

    	/// <summary>
    	/// Replaced by each Set_Appserver call, including the reconnects done by InicializaServer;
    	/// the channel it replaces is aborted.
    	/// </summary>
    	private ServiceReference.IBridgeService com = null;
    	/// <summary>
    	/// Input of the last ProgramLogin call, which InicializaServer sends again after rebuilding
    	/// the channel.
    	/// </summary>
    	private object g_data_in;
        /// <summary>
        /// Receives the output of the login that InicializaServer sends again; nothing else reads
        /// it.
        /// </summary>
        private object g_data_out;
        /// <summary>
        /// Error text from that repeated login, thrown by InicializaServer as the COMException
        /// message when the login returns 1.
        /// </summary>
        private string g_Txterror;
        /// <summary>
        /// Endpoint values kept so that InicializaServer reconnects to the same address and service
        /// name.
        /// </summary>
        private string g_baseAddress;
        private string g_serviceName;
        
        // Se mantiene el mensaje en constante para que pueda ser accedido en cada llamado.
        private const string Message = "El tiempo de inactividad ha sido superado, por favor ingrese nuevamente";

        /// <summary>
        /// Leaves the channel null, so until Set_Appserver runs, each call fails on the null
        /// channel and its catch-all handler reports this as a COMException.
        /// </summary>
        public KNmNcdis()
        {


        }

        /// <summary>
        /// Rebuilds the channel and logs in again with the saved input. ProgramLogin returns 0 when
        /// the login itself hits a communication error or timeout, so that case does not throw
        /// here, and the caller goes on to its retry on the new channel.
        /// </summary>
        private void InicializaServer()
        {
            // The new channel must exist before the login, because ProgramLogin sends through the
            // channel.
            Set_Appserver(g_baseAddress, g_serviceName);
            // Only a login result of 1 stops the reconnect; the server's error text becomes the
            // exception message.
            if (ProgramLogin(g_data_in, out g_data_out, out g_Txterror) == 1)
                throw new COMException(g_Txterror);
        }

        /// <summary>
        /// Every reconnect also passes through here, so the stored endpoint and the channel are
        /// always replaced together.
        /// </summary>
        public void Set_Appserver(string baseAddress, string serviceName)
        {
            g_baseAddress = baseAddress;
            g_serviceName = serviceName;

            // Abort is used rather than Close because it ends the old channel at once and, unlike
            // Close, does not throw when the channel is already faulted.
            if (com != null)
                ((System.ServiceModel.ICommunicationObject)com).Abort();
            //Utilizando biblioteca KactusDiscovery
            com = new ServiceWrapper<ServiceReference.IBridgeService>(baseAddress,serviceName).Channel;
        }

        private void OnChannelFaulted(object sender, EventArgs e)
        {
            
        }
               
        #endregion

        #region Metodos que sobreescriben la biblioteca MIDAS de Datasnap.

        /// <summary>
        /// On a communication error this reconnects and retries once; any error from the retry goes
        /// back to COM unwrapped. On a timeout it reconnects but does not resend, as the server may
        /// already have applied the delta.
        /// </summary>
        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            try
            {
                var ret = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                // A null result becomes DBNull.Value, so the COM caller receives a Null variant.
                return (ret == null ? DBNull.Value : ret);
            }
            catch (System.ServiceModel.FaultException ex)  
            {
                // Faults carry the server's message, which is passed on without the exception type
                // name that the other branches put in front.
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }
            catch (System.ServiceModel.CommunicationException) //Indica que el servidor se ha caido
            {
                InicializaServer();
                var ret = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                return (ret == null ? DBNull.Value : ret); 
            }
            catch (System.TimeoutException ex) //Indica que el servidor se ha caido
            {
                InicializaServer();
                // The message is the exception type's full name followed by the fixed inactivity
                // text, with no separator between them.
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                // Any other error, including a call made before Set_Appserver, is reported as the
                // type name followed by its message.
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// Adapts COM inputs before the call: null CommandText becomes "", and DBNull Params
        /// becomes "". Any value that is not an array is wrapped in a one-element array, so DBNull
        /// ends up as {""} and 5 as {5}. On success Params is set to "", so values the server
        /// writes back into the array never reach the caller. After either a communication error or
        /// a timeout it reconnects and sends the request again.
        /// </summary>
        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object Params,
            ref object OwnerData)
        {
            if (CommandText == null)
            {
                CommandText ="";
            }
            if (Params is DBNull)
            {
                Params = "";
            }
            object[] paramsIN;
            // An array passed from COM is used as it is and is not wrapped.
            if (Params is object[])
            {
                paramsIN = (object[])Params;
            }
            else
            {
                paramsIN = new object[] { Params };
            }

            try
            {
                var ret = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref paramsIN, ref OwnerData);
                Params = "";
                return ret;
            }
            catch (System.ServiceModel.FaultException ex) 
            {
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }
            catch (System.ServiceModel.CommunicationException) //Indica que el servidor se ha caido
            {
                // The retry is outside the try, so any exception it throws leaves the method
                // without conversion to COMException.
                InicializaServer();
                var ret =  com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref paramsIN, ref OwnerData);
                Params = "";
                return ret;
            }
            catch (System.TimeoutException) //Indica que el servidor se ha caido
            {
                // Unlike AS_ApplyUpdates, a timeout here also leads to a reconnect and a second
                // request.
                InicializaServer();
                var ret = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref paramsIN, ref OwnerData);
                Params = "";
                return ret;
            }
            catch (Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// Data must be DBNull or an object array. The cast comes before the try, so any other type
        /// leaves as InvalidCastException rather than COMException.
        /// </summary>
        public object AS_DataRequest(string ProviderName, object Data)
        {
            object[] paramsIN;
            if (!(Data is DBNull))
            {
                paramsIN = (object[])Data;
            }
            else
            {
                // DBNull is sent as a one-element array that holds an empty string.
                paramsIN = new object[] { "" };
            }

            try
            {
                return com.AS_DataRequest(ProviderName, paramsIN);
            }
            catch (System.ServiceModel.FaultException ex) 
            {
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }
            catch (System.ServiceModel.CommunicationException) //Indica que el servidor se ha caido
            {
                // After a communication error it reconnects and sends the request once more;
                // errors from this retry are not converted.
                InicializaServer();
                return com.AS_DataRequest(ProviderName, paramsIN);
            }
            catch (System.TimeoutException ex)
            {
                // A timeout is reported with the fixed inactivity text, and no reconnect is made.
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + ex.Message);
            }
        }

        public object AS_GetProviderNames()
        {
            try
            {
                return com.AS_GetProviderNames();
            }
            catch (System.ServiceModel.FaultException ex) 
            {
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }
            catch (System.ServiceModel.CommunicationException) //Indica que el servidor se ha caido
            {
                // Same scheme as AS_DataRequest: a reconnect and one retry after a communication
                // error, and only the fixed message after a timeout.
                InicializaServer();
                return com.AS_GetProviderNames();
            }
            catch (System.TimeoutException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + ex.Message);
            }
        }

        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            try
            {
                return com.AS_GetParams(ProviderName, ref OwnerData);
            }
            catch (System.ServiceModel.FaultException ex) 
            {
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }
            catch (System.ServiceModel.CommunicationException) //Indica que el servidor se ha caido
            {
                // Reconnects and repeats the call; OwnerData is passed by ref again, so the retry
                // receives the value as the first attempt left it.
                InicializaServer();
                return com.AS_GetParams(ProviderName, ref OwnerData);
            }
            catch (System.TimeoutException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + ex.Message);
            }
        }

        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            try
            {
                return com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
            }
            catch (System.ServiceModel.FaultException ex) 
            {
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }
            catch (System.ServiceModel.CommunicationException) //Indica que el servidor se ha caido
            {
                // The retry sends the same Row and RequestType over the new channel.
                InicializaServer();
                return com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
            }
            catch (System.TimeoutException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// Neither reconnects nor retries. A communication error reaches the caller as a
        /// COMException with only its own message.
        /// </summary>
        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            try
            {
                com.AS_Execute(ProviderName, CommandText, ref Params, ref OwnerData);
            }
            catch (System.ServiceModel.FaultException ex) 
            {
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }
            catch (System.ServiceModel.CommunicationException ex) //Indica que el servidor se ha caido
            {
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }
            catch (System.TimeoutException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + ex.Message);
            }
        }
               
        #endregion
        
    	#region Metodos llamados desde Delphi en Caso que no exista
        /// <summary>
        /// Stores the input before calling, so even a failed login is the one InicializaServer
        /// sends again later. p_data_in must be an object array; the cast is inside the try, so any
        /// other type becomes a COMException with only the message.
        /// </summary>
        public int ProgramLogin(object p_data_in, out object p_data_out, out string p_txtError)
        {
            try
            {
                g_data_in = p_data_in;
                object[] pDataOUT;
                int retorno = com.ProgramLogin((object[])p_data_in, out pDataOUT, out p_txtError);
                p_data_out = pDataOUT;
                return retorno;
            }
            catch (System.ServiceModel.FaultException ex) 
            {
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }
            catch (System.ServiceModel.CommunicationException ex) //Indica que el servidor se ha caido
            {
                // Communication errors and timeouts are not thrown: the output becomes a boxed 0,
                // the error text takes the exception message, and 0 is returned. This keeps
                // InicializaServer from throwing, since it only stops on 1.
                p_data_out = 0;
                p_txtError = ex.Message;
                return 0;	
            }
            catch (System.TimeoutException ex)
            {
                p_data_out = 0;
                p_txtError = ex.Message;
                return 0;
            }
            catch (Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }
        }
        
        /// <summary>
        /// DBNull input is sent as {""}; any other value is cast to an object array before the try,
        /// so a wrong type leaves as InvalidCastException.
        /// </summary>
        public int Generic(object pDataIN, out object pDataOUT)
        {
            object[] paramsIN;

            if (pDataIN is DBNull)
            {
                paramsIN = new object[] { "" };
            }
            else
            {
                paramsIN = (object[])pDataIN;
            }
            try
            {
                object[] pDataOUTAux;
                int retorno = com.Generic(paramsIN, out pDataOUTAux);
                pDataOUT = pDataOUTAux;
                return retorno;
            }
            catch (System.ServiceModel.FaultException ex) 
            {
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }
            catch (System.ServiceModel.CommunicationException ex) //Indica que el servidor se ha caido
            {
                // No reconnect is made here; a communication error or timeout is reported as the
                // type name followed by the fixed inactivity text.
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + Message);
            }
            catch (System.TimeoutException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + ex.Message);
            }
        }

		/// <summary>
		/// Errors are reported as the type name, two spaces, then either the fixed text or the
		/// original message, and no reconnect is made.
		/// </summary>
		public DateTime BuscarFechaServidor() 
		{
		    try
		    {
		        return com.BuscarFechaServidor();
		    }
		    catch (System.ServiceModel.FaultException ex) 
		    {
		        throw new System.Runtime.InteropServices.COMException(ex.Message);
		    }
		    catch (System.ServiceModel.CommunicationException ex) //Indica que el servidor se ha caido
		    {
		        throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + Message);
		    }
		    catch (System.TimeoutException ex)
		    {
		        throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + Message);
		    }
		    catch (Exception ex)
		    {
		        throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + ex.Message);
		    }
        }

        /// <summary>
        /// Passes the program code through as it is; errors are reported in the same form as in
        /// BuscarFechaServidor.
        /// </summary>
        public void ActualizarSalidas(string pStCodProg)
        {
            try
            {
                com.ActualizarSalidas(pStCodProg);
            }

            catch (System.ServiceModel.FaultException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }
            catch (System.ServiceModel.CommunicationException ex) //Indica que el servidor se ha caido
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (System.TimeoutException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        /// <summary>
        /// The cast of pArrPrograma is inside the try, so a value that is not an array reaches COM
        /// as a COMException that names InvalidCastException.
        /// </summary>
        public void BuscarPathProgramaArreglo(object pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object pDataOUT)
        {
            try
            {
                object[] pDataOUTAux;
                com.BuscarPathProgramaArreglo((object[])pArrPrograma, pStParams, pStTipUsua, pStCodUsua, out pDataOUTAux);
                // The service's array is returned through the object out parameter so COM receives
                // it as a variant.
                pDataOUT = pDataOUTAux;
            }

            catch (System.ServiceModel.FaultException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }
            catch (System.ServiceModel.CommunicationException ex) //Indica que el servidor se ha caido
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (System.TimeoutException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        public int GenerarRMT(object pDataIN)
        {
            try
            {
                // Returns the service's integer as it is; the input must be an object array.
                return com.GenerarRMT((object[])pDataIN);
            }

            catch (System.ServiceModel.FaultException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }
            catch (System.ServiceModel.CommunicationException ex) //Indica que el servidor se ha caido
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (System.TimeoutException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        public void AsignaEmpresa(object pDataIN)
        {
            try
            {
                // No result is returned; the only sign of failure is a COMException.
                com.AsignaEmpresa((object[])pDataIN);
            }

            catch (System.ServiceModel.FaultException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }
            catch (System.ServiceModel.CommunicationException ex) //Indica que el servidor se ha caido
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (System.TimeoutException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        /// <summary>
        /// Only this method and the read and apply calls reconnect and retry after a communication
        /// error; after a timeout this method reconnects but does not run the statement again. The
        /// other Delphi calls report the fixed inactivity message.
        /// </summary>
        public int EjecutarSQL(object pDataIN, out object pDataOUT, out string pStError)
        {
            try
            {
                object[] pDataOUTAux;
                // pStError is filled by the service itself; this wrapper adds nothing to it on
                // success.
                int iRet = com.EjecutarSQL((object[])pDataIN, out pDataOUTAux, out pStError);
                pDataOUT = pDataOUTAux;
                return iRet;
            }
            catch (System.ServiceModel.FaultException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }
            catch (System.ServiceModel.CommunicationException) //Indica que el servidor se ha caido
            {
                // After reconnecting, the same input is cast again and sent once more; exceptions
                // from this second call are not converted.
                InicializaServer();
                object[] pDataOUTAux;
                int iRet = com.EjecutarSQL((object[])pDataIN, out pDataOUTAux, out pStError);
                pDataOUT = pDataOUTAux;
                return iRet;
            }
            catch (System.TimeoutException ex)
            {
                // Reconnects so later calls use a fresh, logged-in channel, but reports the
                // timeout instead of running the statement again.
                InicializaServer();
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }
        #endregion

        /// <summary>
        /// Does nothing when Set_Appserver never ran. Dispose does not set the field back to null.
        /// </summary>
        public void Dispose()
        {
            if (com != null){
				// Close throws on a faulted channel, so a faulted channel is aborted instead and
				// any other channel is closed normally.
				if (((System.ServiceModel.IClientChannel)com).State == System.ServiceModel.CommunicationState.Faulted){
					((System.ServiceModel.IClientChannel)com).Abort();
				}else{
					((System.ServiceModel.ICommunicationObject)com).Close();
				}
			}
        }
    }
}
