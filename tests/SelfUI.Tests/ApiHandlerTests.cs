/*
 * Exercises ApiHandler against the local ApiServer that ServerFixture starts. The tests cover four
 * paths: the device list saved through LocalDBHandler and read back, restart flags that are
 * consumed on the first read, a barcode use recorded by the server, and a print log for an unknown
 * device. Every class in the "server" collection shares one fixture, so they share the server's
 * log of posted bodies and the static ApiHandler.BaseAddress.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using SelfUI.Enums;
using SelfUI.Handlers;
using SelfUI.Models;
using Xunit;

namespace SelfUI.Tests
{
    /// <summary>
    /// xUnit runs the classes of one collection one after another and gives them the same fixture
    /// instance. That matters here because LocalDBHandlerTests briefly points the static
    /// BaseAddress elsewhere.
    /// </summary>
    [Collection("server")]
    public class ApiHandlerTests
    {
        private readonly ServerFixture _fixture;

        public ApiHandlerTests(ServerFixture fixture) => _fixture = fixture;

        [Fact]
        public async Task BootSetup_SavesTheChosenDeviceAndReadsItBack()
        {
            var list = await ApiHandler.GetDeviceListAsync();
            // Single throws unless exactly one DeviceModel has this name, so the test depends on
            // the contents of the devices.json that the fixture copies.
            var chosen = list.OfType<DeviceModel>().Single(d => d.DeviceName == "Kiosk 1 - Biyometrik");

            // The fixture deletes device.json before any test runs, so the IsDeviceJsonExists
            // check below shows that this call wrote it.
            await LocalDBHandler.SaveTablesDataAsJsonAsync(chosen.Id);

            Assert.True(LocalDBHandler.IsDeviceJsonExists());
            Assert.Equal(chosen.Id, LocalDBHandler.GetDeviceId());
            var device = LocalDBHandler.GetDevice();
            var passPhoto = device.Menus.Single(m => m.Type == MENU_TYPES.PASSPHOTO);
            // Assert.Equal on sequences also compares order, so the countries must come back as
            // TR, DE, US, GB in exactly that sequence.
            Assert.Equal(new[] { "TR", "DE", "US", "GB" }, passPhoto.Countries.Select(c => c.CountryCode));
            Assert.Contains(passPhoto.Documents, d => d.Document == "Pasaport");
            // Joining the types checks both the members and their order: exactly CASH, then POS,
            // and nothing else.
            Assert.Equal("CASH,POS", string.Join(",", passPhoto.Payments.Select(p => p.Type)));
            Assert.Equal("tr", device.Language.LanguageCode);
            Assert.Equal(CAMERA_TYPES.CANON, device.Camera.Type);
        }

        [Fact]
        public async Task RestartFlags_AreReadOnceThenCleared()
        {
            // The POST sets the flags on the server for device 2. EnsureSuccessStatusCode throws
            // on a non-2xx reply, which fails the test before the reads.
            using (var client = new HttpClient())
                (await client.PostAsync(_fixture.Address + "devices/2/restart", new StringContent("{\"ExeRestart\":false,\"OsRestart\":true}", Encoding.UTF8, "application/json"))).EnsureSuccessStatusCode();

            // The tuple order follows the posted JSON, ExeRestart first. The second call expecting
            // (false, false) shows that the first read cleared both flags.
            Assert.Equal((false, true), await ApiHandler.CheckRestartCommandAsync(2));
            Assert.Equal((false, false), await ApiHandler.CheckRestartCommandAsync(2));
        }

        [Fact]
        public async Task BarcodeUse_ReachesTheServer()
        {
            await ApiHandler.UseBarcodeAsync(4711, 1);

            // Posted returns the bodies the server recorded for that route, and each one is read
            // by field name.
            Assert.Contains(_fixture.Server.Posted("barcode-use"), b => (int)b["BarcodeId"] == 4711 && (int)b["DeviceId"] == 1);
        }

        [Fact]
        public async Task PrintLog_ForAnUnknownDevice_IsAnErrorTheCallerSees()
        {
            // Device 99 is unknown to the server, and the test expects the HttpRequestException to
            // reach the caller rather than be swallowed.
            await Assert.ThrowsAsync<HttpRequestException>(() => ApiHandler.AddPrintedLogAsync("Nobody", Guid.NewGuid(), "Selfi 4 Cut", "x", "", 99));
        }
    }
}
