/*
 * Checks that the ECU model protocol catalogue turns the API host's seeded reference data into
 * profiles, base ids and a probe order. It also checks that, against a host that never answers,
 * the catalogue returns null and empty results instead of failing.
 */
using MELVARIO.Desktop.Services.Ecu;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace MELVARIO.Tests.Desktop;

public class CatalogueTests(ApiFixture api) : IClassFixture<ApiFixture>
{
    [Fact]
    public async Task Protocol_catalogue_builds_profiles_from_the_reference_data()
    {
        // The fixture doubles as the client factory, so the catalogue's requests go to the
        // loopback host.
        var catalogue = new EcuModelProtocolCatalogue(api, NullLogger<EcuModelProtocolCatalogue>.Instance);

        var profile = await catalogue.ProfileForAsync("6CB8591A12");
        Assert.NotNull(profile);
        Assert.Equal(1, profile.ProtocolNumber);
        Assert.Equal("Yamaha", profile.ManufacturerName);
        Assert.Equal(524288, profile.BinSizeBytes);
        Assert.Equal(258048, await catalogue.MelvarioBaseIdForAsync("6ET8591A00"));
        // The probe order holds protocols 1 and 2, while three profiles exist in all.
        Assert.Equal([1, 2], (await catalogue.ProbeOrderAsync()).Select(p => p.ProtocolNumber));
        Assert.Equal(3, (await catalogue.AllProfilesAsync()).Count);
        Assert.Null(await catalogue.ProfileForAsync("UNKNOWN000"));
    }

    /// <summary>A platform that never answers, reached by clients that give up after a tenth of a second.</summary>
    private sealed class Hung : HttpMessageHandler, IHttpClientFactory
    {
        /// <summary>
        /// The delay ends only when the client's 100 ms timeout cancels the token, so no response
        /// is ever produced.
        /// </summary>
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            await Task.Delay(Timeout.Infinite, ct);
            throw new InvalidOperationException();
        }

        /// <summary>
        /// disposeHandler false keeps this shared handler usable after each client is disposed.
        /// </summary>
        public HttpClient CreateClient(string name) =>
            new(this, disposeHandler: false) { BaseAddress = new Uri("http://127.0.0.1/"), Timeout = TimeSpan.FromMilliseconds(100) };
    }

    [Fact]
    public async Task A_platform_that_times_out_leaves_detection_to_probe()
    {
        var catalogue = new EcuModelProtocolCatalogue(new Hung(), NullLogger<EcuModelProtocolCatalogue>.Instance);
        Assert.Null(await catalogue.ProfileForAsync("6CB8591A12"));
        Assert.Empty(await catalogue.ProbeOrderAsync());
    }
}
