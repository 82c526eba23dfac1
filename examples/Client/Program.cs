// Does the Delphi client's part: Client.exe <base address> <service name> <user> <password>
using System;
using System.Linq;
using KNmNcdisBD;

namespace Client
{
    static class Program
    {
        static void Main(string[] args)
        {
            using (var server = new KNmNcdis())
            {
                server.Set_Appserver(args[0], args[1]);
                int result = server.ProgramLogin(new object[] { args[2], args[3] }, out object dataOut, out string error);
                Console.WriteLine("ProgramLogin: " + result + ", error: \"" + error + "\", out: " + Show(dataOut));
                if (result != 0)
                    return;
                Console.WriteLine("BuscarFechaServidor: " + server.BuscarFechaServidor());
                object ownerData = "", parameters = DBNull.Value;
                server.AS_ApplyUpdates("Example", new byte[] { 1, 2, 3 }, 0, out int errorCount, ref ownerData);
                object records = server.AS_GetRecords("Example", -1, out int recsOut, 0, null, ref parameters, ref ownerData);
                Console.WriteLine("AS_GetRecords: " + Show(records));
            }
        }

        static string Show(object value)
        {
            // Arrays are listed item by item. Anything else goes through Convert.ToString, which
            // turns null into an empty string.
            return value is Array array ? "[" + string.Join(", ", array.Cast<object>()) + "]" : Convert.ToString(value);
        }
    }
}
