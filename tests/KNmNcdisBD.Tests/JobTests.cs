using System;
using System.Linq;
using AppServer;
using Xunit;

namespace KNmNcdisBD.Tests
{
    [Collection("Server")]
    public class JobTests
    {
        [Fact]
        public void ProgramLogin_ReturnsUser_OrServerError()
        {
            using (var client = Server.Connect("ana"))
            {
                Assert.Equal(0, client.ProgramLogin(new object[] { "ana", "secret" }, out object data, out string error));
                // The session id that follows the user varies, so only the first item is checked.
                Assert.Equal("ana", ((object[])data)[0]);
                Assert.Equal("", error);
                Assert.Equal(1, client.ProgramLogin(new object[] { "", "secret" }, out data, out error));
                Assert.Equal("Login refused: no user given", error);
            }
        }

        [Fact]
        public void Generic_SendsItems_AndDBNullAsOneEmptyItem()
        {
            using (var client = Server.Connect("ana"))
            {
                Assert.Equal(2, client.Generic(new object[] { "a", 5 }, out object data));
                // The null is the company, since AsignaEmpresa was not called in this session. The
                // count 2 is the number of items sent.
                Assert.Equal(new object[] { "ana", null, "a", 5 }, (object[])data);
                // DBNull.Value goes out as a one-item array holding an empty string, so the count
                // is 1 and "" follows user and company.
                Assert.Equal(1, client.Generic(DBNull.Value, out data));
                Assert.Equal(new object[] { "ana", null, "" }, (object[])data);
            }
        }

        [Fact]
        public void AsignaEmpresa_SetsTheSessionCompany()
        {
            using (var client = Server.Connect("ana"))
            {
                client.AsignaEmpresa(new object[] { "ACME" });
                client.Generic(new object[0], out object data);
                // An empty array adds nothing, leaving just the user and the company set above.
                Assert.Equal(new object[] { "ana", "ACME" }, (object[])data);
            }
        }

        [Fact]
        public void BuscarFechaServidor_ReturnsTheServerDate()
        {
            using (var client = Server.Connect("ana"))
                Assert.InRange(client.BuscarFechaServidor(), DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1));
        }

        [Fact]
        public void ActualizarSalidas_ReachesTheServer()
        {
            using (var client = Server.Connect("ana"))
            {
                client.ActualizarSalidas("PRG7");
                // Calls is shared by every test, so only its presence is checked.
                Assert.Contains("ActualizarSalidas(\"PRG7\")", BridgeService.Calls);
            }
        }

        [Fact]
        public void BuscarPathProgramaArreglo_ReturnsOnePathPerProgram()
        {
            using (var client = Server.Connect("ana"))
            {
                client.BuscarPathProgramaArreglo(new object[] { "P1", "P2" }, "", "A", "ana", out object data);
                Assert.Equal(new object[] { "P1.exe", "P2.exe" }, (object[])data);
            }
        }

        [Fact]
        public void GenerarRMT_ReturnsTheServerCount()
        {
            using (var client = Server.Connect("ana"))
                Assert.Equal(3, client.GenerarRMT(new object[] { 1, 2, 3 }));
        }

        [Fact]
        public void EjecutarSQL_ReturnsResultDataAndError()
        {
            using (var client = Server.Connect("ana"))
            {
                Assert.Equal(0, client.EjecutarSQL(new object[] { "select 1", 7 }, out object data, out string error));
                Assert.Equal(new object[] { "select 1", 7 }, (object[])data);
                Assert.Equal("", error);
                Assert.Equal(1, client.EjecutarSQL(new object[] { "" }, out data, out error));
                Assert.Equal("No SQL text given", error);
            }
        }

        [Fact]
        public void ApplyUpdates_ThenGetRecords_ReturnsTheSameBytes()
        {
            using (var client = Server.Connect("ana"))
            {
                object owner = "owner", parameters = DBNull.Value;
                Assert.Same(DBNull.Value, client.AS_ApplyUpdates("Apply", new byte[] { 1, 2, 3 }, 0, out int errors, ref owner));
                // The bytes are kept by provider name, so the same three come back and "Apply"
                // appears among the comma-joined names.
                Assert.Equal(new byte[] { 1, 2, 3 }, client.AS_GetRecords("Apply", -1, out int recs, 0, "", ref parameters, ref owner));
                Assert.Contains("Apply", ((string)client.AS_GetProviderNames()).Split(','));
            }
        }

        [Fact]
        public void GetRecords_SendsParamsAsAnArray_AndResetsThem()
        {
            using (var client = Server.Connect("ana"))
            {
                object owner = null, parameters = DBNull.Value;
                client.AS_ApplyUpdates("Params", "delta", 0, out int errors, ref owner);
                foreach (var sent in new object[] { DBNull.Value, 5, new object[] { "a", 2 } })
                {
                    parameters = sent;
                    client.AS_GetRecords("Params", 1, out int recs, 0, null, ref parameters, ref owner);
                    // Whatever was sent, the ref Params comes back as an empty string.
                    Assert.Equal("", parameters);
                }
                // The log shows DBNull sent as [""], a single value wrapped as [5] and an array as
                // it is. The null CommandText arrives as "" and OwnerData as null. Taking the last
                // three lines relies on tests of the Server collection not running in parallel.
                Assert.Equal(new[] {
                    "AS_GetRecords(\"Params\", 1, 0, \"\", [\"\"], null)",
                    "AS_GetRecords(\"Params\", 1, 0, \"\", [5], null)",
                    "AS_GetRecords(\"Params\", 1, 0, \"\", [\"a\", 2], null)" },
                    BridgeService.Calls.Skip(BridgeService.Calls.Count - 3));
            }
        }

        [Fact]
        public void DataRequest_GetParams_RowRequest_Execute_ReachTheServer()
        {
            using (var client = Server.Connect("ana"))
            {
                object owner = "owner", parameters = "p";
                client.AS_ApplyUpdates("Misc", "delta", 0, out int errors, ref owner);
                Assert.Equal(1, client.AS_DataRequest("Misc", DBNull.Value));
                Assert.Contains("AS_DataRequest(\"Misc\", [\"\"])", BridgeService.Calls);
                Assert.Equal("delta", client.AS_GetParams("Misc", ref owner));
                Assert.Equal("row", client.AS_RowRequest("Misc", "row", 0, ref owner));
                client.AS_Execute("Misc", "run", ref parameters, ref owner);
                // Params and OwnerData reach the server unchanged, and owner keeps its value after
                // the call.
                Assert.Contains("AS_Execute(\"Misc\", \"run\", \"p\", \"owner\")", BridgeService.Calls);
                Assert.Equal("owner", owner);
            }
        }
    }
}
