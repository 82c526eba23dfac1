/*
 * Declares the COM-visible interface, under a fixed GUID, for the calls outside IAppServer that
 * KNmNcdis passes to the remote bridge service; Set_Appserver must be called before the others,
 * because it creates the channel they use.
 */
using System.Runtime.InteropServices;

namespace KNmNcdisBD{
	
	[ComVisible(true), 
	Guid("883CB958-11A9-4051-87F7-F4447FB36C76")]
	public interface IKNmNcdis{
		
        void Set_Appserver(string baseAddress, string serviceName);
        int ProgramLogin(object p_data_in, out object p_data_out, out string p_txtError);
        int Generic(object pDataIN, out object pDataOUT);
        System.DateTime BuscarFechaServidor();
        void ActualizarSalidas(string pStCodProg);
        void BuscarPathProgramaArreglo(object pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object pDataOUT);
        int GenerarRMT(object pDataIN);
        void AsignaEmpresa(object pDataIN);
        int EjecutarSQL(object pDataIN, out object pDataOUT, out string pStError);
	}
}
