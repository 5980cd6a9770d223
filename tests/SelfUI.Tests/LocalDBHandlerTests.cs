/*
 * Checks that LocalDBHandler keeps records in records.json until SyncDatabaseAsync delivers them
 * to the ApiServer. Only records the server refuses, or cannot receive while it is unreachable,
 * stay behind. The class is in the "server" collection, so it never runs alongside
 * ApiHandlerTests. That matters because the second test changes the static ApiHandler.BaseAddress.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using SelfUI.Handlers;
using SelfUI.Models;
using Xunit;

namespace SelfUI.Tests
{
    [Collection("server")]
    public class LocalDBHandlerTests
    {
        private static readonly string RecordsPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SelfUI", "records.json");
        private readonly ServerFixture _fixture;

        public LocalDBHandlerTests(ServerFixture fixture) => _fixture = fixture;

        /// <summary>
        /// Returns the pending-record file as text, or an empty string when no file exists.
        /// </summary>
        private static string Pending => File.Exists(RecordsPath) ? File.ReadAllText(RecordsPath) : "";

        [Fact]
        public async Task Records_ReachTheServer_AndOnlyRejectedOnesStay()
        {
            // A fresh mark per run keeps the counts and Contains checks to this test's records,
            // even though records.json and the server log are shared.
            string mark = Guid.NewGuid().ToString("N");
            // Twenty concurrent adds check that the queue loses no records when written from
            // several threads.
            Parallel.For(0, 20, i => LocalDBHandler.AddMenuUsage(1, mark));
            LocalDBHandler.AddCash(1, new MenuModel { Name = mark }, 200, false, true);
            LocalDBHandler.AddBarcode(99, mark, "B-1", "JALRAFEN"); // no such device: the server refuses it

            await LocalDBHandler.SyncDatabaseAsync();

            // A count of exactly 20 shows that each menu-usage record was sent once, with none
            // lost and none repeated.
            Assert.Equal(20, _fixture.Server.Posted("menuusage").Count(r => (string)r["MenuName"] == mark));
            Assert.Contains(_fixture.Server.Posted("cash"), r => (string)r["MenuName"] == mark && (int)r["Amount"] == 200 && (bool)r["Discounted"]);
            Assert.Contains(mark, Pending);
            // Exactly one marked record stays in the JSON array: the barcode for device 99 that
            // the server refused.
            Assert.Equal(1, Newtonsoft.Json.Linq.JArray.Parse(Pending).Count(r => (string)r["MenuName"] == mark));
        }

        [Fact]
        public async Task Records_StayWhileTheServerIsDown()
        {
            string mark = Guid.NewGuid().ToString("N");
            LocalDBHandler.AddBoot(1, mark);
            // The test expects this address to be unreachable, as the CheckInternetAsync assertion
            // confirms. The finally block restores the fixture address even when an assertion
            // fails.
            ApiHandler.BaseAddress = "http://127.0.0.1:1/api/";
            try
            {
                Assert.False(await ApiHandler.CheckInternetAsync());
                await LocalDBHandler.SyncDatabaseAsync();
                Assert.Contains(mark, Pending);
            }
            finally { ApiHandler.BaseAddress = _fixture.Address; }

            // Once the address is back, the boot record is sent and removed from the pending file,
            // and its mark arrives in the State field.
            await LocalDBHandler.SyncDatabaseAsync();
            Assert.DoesNotContain(mark, Pending);
            Assert.Contains(_fixture.Server.Posted("boot"), r => (string)r["State"] == mark);
        }
    }
}
