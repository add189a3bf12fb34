using System.Linq;
using System.Net;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using Xunit;

public class ServiceTests
{
    [Fact]
    public void StartWithY_OpensTheWindow_WhoseServiceListsThePrinters()
    {
        JObject list = JObject.Parse(LisApp.Get("printlist"));

        Assert.Equal("listening", (string)list["status"]);
        Assert.Equal(System.Windows.Forms.Application.ProductVersion, (string)list["version"]);
        Assert.Contains("LIS_Printer", list["printers"].Select(p => (string)p));
        Assert.Equal("LIS_Printer", (string)list["defalutPtiner"]);
    }

    [Fact]
    public void Preflight_IsAnsweredWithCorsHeaders()
    {
        HttpResponseMessage response = LisApp.Http.SendAsync(new HttpRequestMessage(HttpMethod.Options, LisApp.Service + "barcode")).Result;

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Equal("*", response.Headers.GetValues("Access-Control-Allow-Origin").Single());
        Assert.Equal("GET,POST", response.Headers.GetValues("Access-Control-Allow-Methods").Single());
        Assert.Equal("req success", response.Content.ReadAsStringAsync().Result);
    }
}
