// Stand-in for the remote application server: answers each call of the contract from what it is
// sent and from what earlier calls stored. It runs no SQL: there is no database.
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using KNmNcdisBD.ServiceReference;

namespace AppServer
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerSession, IncludeExceptionDetailInFaults = true)]
    public class BridgeService : IBridgeService
    {
        /// <summary>One line per call received, as printed.</summary>
        public static readonly List<string> Calls = new List<string>();
        /// <summary>Deltas kept by AS_ApplyUpdates, by provider name, for all sessions.</summary>
        private static readonly Dictionary<string, object> Providers = new Dictionary<string, object>();
        private string user;
        private object company;

        private static void Log(string operation, params object[] args)
        {
            string line = operation + "(" + string.Join(", ", args.Select(Format)) + ")";
            Console.WriteLine(line);
            lock (Calls) Calls.Add(line);
        }

        private static string Format(object value)
        {
            if (value is Array array) return "[" + string.Join(", ", array.Cast<object>().Select(Format)) + "]";
            if (value is string text) return "\"" + text + "\"";
            return value == null ? "null" : value.ToString();
        }

        private static object Find(string ProviderName)
        {
            lock (Providers)
            {
                if (!Providers.TryGetValue(ProviderName, out object delta))
                    throw new FaultException("Provider not found: " + ProviderName);
                return delta;
            }
        }

        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            Log("AS_ApplyUpdates", ProviderName, Delta, MaxErrors, OwnerData);
            lock (Providers) Providers[ProviderName] = Delta;
            ErrorCount = 0;
            return null;
        }

        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object[] Params, ref object OwnerData)
        {
            Log("AS_GetRecords", ProviderName, Count, Options, CommandText, Params, OwnerData);
            RecsOut = 1;
            return Find(ProviderName);
        }

        public object AS_DataRequest(string ProviderName, object[] Data)
        {
            Log("AS_DataRequest", ProviderName, Data);
            Find(ProviderName);
            return Data.Length;
        }

        public object AS_GetProviderNames()
        {
            Log("AS_GetProviderNames");
            lock (Providers) return string.Join(",", Providers.Keys);
        }

        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            Log("AS_GetParams", ProviderName, OwnerData);
            return Find(ProviderName);
        }

        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            Log("AS_RowRequest", ProviderName, Row, RequestType, OwnerData);
            Find(ProviderName);
            return Row;
        }

        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            Log("AS_Execute", ProviderName, CommandText, Params, OwnerData);
            Find(ProviderName);
        }

        public int ProgramLogin(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            Log("ProgramLogin", (object)pDataIN);
            pDataOUT = null;
            if (pDataIN == null || pDataIN.Length == 0 || string.IsNullOrEmpty(pDataIN[0] as string))
            {
                pStError = "Login refused: no user given";
                return 1;
            }
            user = (string)pDataIN[0];
            pStError = "";
            pDataOUT = new object[] { user, OperationContext.Current.SessionId };
            return 0;
        }

        public int Generic(object[] pDataIN, out object[] pDataOUT)
        {
            Log("Generic", (object)pDataIN);
            pDataOUT = new object[] { user, company }.Concat(pDataIN).ToArray();
            return pDataIN.Length;
        }

        public DateTime BuscarFechaServidor()
        {
            Log("BuscarFechaServidor");
            return DateTime.Now;
        }

        public void ActualizarSalidas(string pStCodProg)
        {
            Log("ActualizarSalidas", pStCodProg);
        }

        public void BuscarPathProgramaArreglo(object[] pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object[] pDataOUT)
        {
            Log("BuscarPathProgramaArreglo", pArrPrograma, pStParams, pStTipUsua, pStCodUsua);
            pDataOUT = pArrPrograma.Select(code => (object)(code + ".exe")).ToArray();
        }

        public int GenerarRMT(object[] pDataIN)
        {
            Log("GenerarRMT", (object)pDataIN);
            return pDataIN.Length;
        }

        public void AsignaEmpresa(object[] pDataIN)
        {
            Log("AsignaEmpresa", (object)pDataIN);
            company = pDataIN[0];
        }

        public int EjecutarSQL(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            Log("EjecutarSQL", (object)pDataIN);
            pDataOUT = null;
            if (string.IsNullOrEmpty(pDataIN.FirstOrDefault() as string))
            {
                pStError = "No SQL text given";
                return 1;
            }
            pStError = "";
            pDataOUT = pDataIN;
            return 0;
        }
    }
}
