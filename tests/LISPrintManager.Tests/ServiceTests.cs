/*
 * Talks to the program's HTTP service as a browser page would. The printer list must report
 * listening, the application's product version, and LIS_Printer both in the list and as the
 * default. Preflight from the LIS web origin must get CORS headers, while any other origin gets
 * 403 before its request body is acted on.
 */
using System;
using System.IO;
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

    /// <summary>
    /// Every request carries an explicit Origin header, which the CORS checks read. A body is
    /// attached only when json is given, so the OPTIONS requests go out empty.
    /// </summary>
    private static HttpResponseMessage Send(HttpMethod method, string path, string origin, string json = null)
    {
        HttpRequestMessage request = new HttpRequestMessage(method, LisApp.Service + path);
        request.Headers.Add("Origin", origin);
        if (json != null) request.Content = new StringContent(json);
        return LisApp.Http.SendAsync(request).Result;
    }

    [Fact]
    public void Preflight_IsAnsweredWithCorsHeadersForTheLisOrigin_AndOtherOriginsAreRefused()
    {
        string lisOrigin = "http://127.0.0.1:" + LisApp.WebPort;
        HttpResponseMessage response = Send(HttpMethod.Options, "barcode", lisOrigin);

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Equal(lisOrigin, response.Headers.GetValues("Access-Control-Allow-Origin").Single());
        Assert.Equal("GET,POST", response.Headers.GetValues("Access-Control-Allow-Methods").Single());
        Assert.Equal("req success", response.Content.ReadAsStringAsync().Result);

        string name = Guid.NewGuid().ToString("N") + ".txt";
        // A well-formed amhlog POST from a foreign origin. The file still missing afterwards shows
        // that the refusal comes before anything is written.
        response = Send(HttpMethod.Post, "amhlog", "http://other.example", "[{\"fileName\":\"" + name + "\",\"data\":\"x\"}]");
        Assert.Equal(HttpStatusCode.Forbidden, response.StatusCode);
        Assert.False(response.Headers.Contains("Access-Control-Allow-Origin"));
        Assert.Equal(HttpStatusCode.Forbidden, Send(HttpMethod.Options, "amhlog", "http://other.example").StatusCode);
        Assert.False(File.Exists("C:/AMH/patient_info/" + name));
    }
}
