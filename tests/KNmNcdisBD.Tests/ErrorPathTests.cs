/*
 * Checks how KNmNcdis handles a failing server. A server fault reaches the caller as a
 * COMException holding only its message. A restarted server gets the login replayed and the call
 * retried, and a timed-out reply leads to a reconnect without resending the call. All tests share
 * the one Server fixture, so any test that stops the host has to start it again.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.ServiceModel;
using System.Threading;
using AppServer;
using Xunit;

namespace KNmNcdisBD.Tests
{
    [Collection("Server")]
    public class ErrorPathTests
    {
        private readonly Server server;
        public ErrorPathTests(Server server) { this.server = server; }

        [Fact]
        public void ServerFault_ReachesCallerWithItsMessageAlone()
        {
            using (var client = Server.Connect("ana"))
            {
                object owner = null, parameters = DBNull.Value;
                // No test stores a provider named "Missing", and Providers is static, so Find
                // throws a FaultException on each of these calls.
                foreach (Action call in new Action[] {
                    () => client.AS_GetRecords("Missing", 1, out int recs, 0, "", ref parameters, ref owner),
                    () => client.AS_DataRequest("Missing", DBNull.Value),
                    () => client.AS_GetParams("Missing", ref owner),
                    () => client.AS_RowRequest("Missing", "row", 0, ref owner),
                    () => client.AS_Execute("Missing", "", ref parameters, ref owner) })
                    Assert.Equal("Provider not found: Missing", Assert.Throws<COMException>(call).Message);
            }
        }

        [Fact]
        public void Reconnect_ReplaysLogin_AndRetries()
        {
            using (var client = Server.Connect("ana"))
            {
                object owner = null, parameters = DBNull.Value;
                client.AS_ApplyUpdates("Reconnect", "delta", 0, out int errors, ref owner);
                // Restart aborts the host and ends the session. The delta survives in the static
                // Providers, so getting it back shows the client reconnected and retried.
                server.Restart();
                Assert.Equal("delta", client.AS_GetRecords("Reconnect", 1, out int recs, 0, "", ref parameters, ref owner));
                // A new session gets its user only through ProgramLogin, so "ana" as the first
                // item shows the login was replayed.
                client.Generic(DBNull.Value, out object data);
                Assert.Equal("ana", ((object[])data)[0]);
            }
        }

        [Fact]
        public void ReplyTimeout_Reconnects_WithoutSendingTheUpdateAgain()
        {
            using (var client = Server.Connect("ana"))
            {
                object owner = null;
                SlowReply(client, () => client.AS_ApplyUpdates("Once", "delta", 0, out int errors, ref owner));
                SlowReply(client, () => client.EjecutarSQL(new object[] { "update once" }, out object data, out string error));
                Assert.Equal(0, client.EjecutarSQL(new object[] { "select 1" }, out object result, out string text));
                // The server still carried out both held calls, so one log line each shows neither
                // was sent again after the reconnect.
                Assert.Single(BridgeService.Calls, line => line.StartsWith("AS_ApplyUpdates(\"Once\""));
                Assert.Single(BridgeService.Calls, line => line == "EjecutarSQL([\"update once\"])");
            }
        }

        /// <summary>Holds the server's call log past a one-second client timeout, so the server
        /// carries out the call after the client has given up on its reply.</summary>
        private static void SlowReply(KNmNcdis client, Action call)
        {
            var channel = (IContextChannel)typeof(KNmNcdis).GetField("com", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(client);
            channel.OperationTimeout = TimeSpan.FromSeconds(1);
            var held = new ManualResetEvent(false);
            // The holder takes the same lock as BridgeService.Log and sets held only once inside
            // it, so the call cannot log before the hold starts.
            var holder = new Thread(() => { lock (BridgeService.Calls) { held.Set(); Thread.Sleep(1500); } });
            holder.Start();
            held.WaitOne();
            Assert.Throws<COMException>(call);
            holder.Join();
        }

        [Fact]
        public void Reconnect_FailedReplayedLogin_ReachesCallerWithServerError()
        {
            // With an empty user the replayed login fails as well, and its error text reaches the
            // caller in place of the update's result.
            using (var client = Server.Connect(""))
            {
                object owner = null;
                server.Restart();
                Assert.Equal("Login refused: no user given",
                    Assert.Throws<COMException>(() => client.AS_ApplyUpdates("Replay", "delta", 0, out int errors, ref owner)).Message);
            }
        }

        [Fact]
        public void ServerDown_CallsWithoutReconnectThrow_AndDisposeDoesNot()
        {
            var client = Server.Connect("ana");
            // With the host aborted, reconnecting cannot succeed, so each call throws while
            // Dispose must not.
            server.Stop();
            try
            {
                Assert.Throws<COMException>(() => client.Generic(DBNull.Value, out object data));
                object owner = null, parameters = "";
                Assert.Throws<COMException>(() => client.AS_Execute("Down", "", ref parameters, ref owner));
                client.Dispose();
            }
            finally
            {
                // Restarting in finally keeps the shared host up for the other tests even when an
                // assertion above fails.
                server.Start();
            }
        }
    }
}
