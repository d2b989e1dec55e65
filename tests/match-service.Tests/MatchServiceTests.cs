/*
 * Tests drive the match service in memory through WebApplicationFactory: they generate synthetic
 * ridge images, post them to /extract, /match and /identify, and check status codes and JSON
 * fields. JobTests shares one fixture-built factory and client across its facts. KeyGuardTests
 * sets the API key variable before building its own factory and clears it afterwards, so only that
 * host starts with the key.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Mvc.Testing;
using Xunit;

namespace MatchService.Tests;

public class JobTests(WebApplicationFactory<Program> factory) : IClassFixture<WebApplicationFactory<Program>>
{
    const string NotATemplate = "bm90IGEgdGVtcGxhdGU"; // "not a template", nor an image
    readonly HttpClient client = factory.CreateClient();

    // A 160-pixel grey TGA of one of three ridge patterns, moved by shift pixels, with noise added.
    internal static string Print(int kind, int shift = 0, int noise = 0)
    {
        const int Size = 160;
        // Seeding with kind + shift makes each print repeatable, so the same arguments give the
        // same pixels and noise on every call.
        var random = new Random(kind + shift);
        var pixels = new byte[Size * Size];
        for (int i = 0; i < pixels.Length; i++)
        {
            // Coordinates are centred on pixel 80, half of Size, and shift moves the pattern
            // diagonally by that many pixels on both axes.
            double x = i % Size + shift - 80, y = i / Size + shift - 80;
            // Kind 0 gives concentric rings, kind 1 ridges that curve with x squared, and any
            // other kind diagonal ridges with a sine wobble; for example, x=3 and y=4 give kind 0
            // a phase of 5.
            double phase = kind switch { 0 => Math.Sqrt(x * x + y * y), 1 => y + x * x / 60, _ => (x + y) / 1.4 + 20 * Math.Sin(y / 25) };
            // The wave spans 28 to 228 around 128, and noise of up to ±60 can push it past 0 or
            // 255, hence the clamp.
            pixels[i] = (byte)Math.Clamp(128 + 100 * Math.Cos(phase * 0.7) + random.Next(-noise, noise + 1), 0, 255);
        }
        // A fixed header, with Size given for both width and height, goes before the raw pixel
        // rows.
        return Convert.ToBase64String([0, 0, 3, 0, 0, 0, 0, 0, 0, 0, 0, 0, Size, 0, Size, 0, 8, 32, .. pixels]);
    }

    /// <summary>
    /// The status is asserted before the body is read, so even error replies must carry a JSON
    /// body.
    /// </summary>
    internal static async Task<JsonElement> Post(HttpClient client, string path, object body, int status = 200)
    {
        var response = await client.PostAsJsonAsync(path, body);
        Assert.Equal(status, (int)response.StatusCode);
        return await response.Content.ReadFromJsonAsync<JsonElement>();
    }

    async Task<string> Extract(string image) => (await Post(client, "/extract", new { image })).GetProperty("template").GetString();

    async Task<bool> Match(string probeImage, string candidateTemplate, double threshold = 0) =>
        (await Post(client, "/match", new { probeImage, candidateTemplate, threshold })).GetProperty("matched").GetBoolean();

    [Fact]
    public async Task HealthAnswersOk()
    {
        var body = await client.GetFromJsonAsync<JsonElement>("/health");
        Assert.Equal("ok", body.GetProperty("status").GetString());
    }

    [Fact]
    public async Task MatchAcceptsTheSamePrintCapturedAgainOnly()
    {
        var template = await Extract(Print(0));
        // A recapture of the same pattern, shifted and noisy, must match at threshold 0, and a
        // different pattern must not; at threshold 100 even the recapture is rejected.
        Assert.True(await Match(Print(0, shift: 3, noise: 60), template));
        Assert.False(await Match(Print(1), template));
        Assert.False(await Match(Print(0, shift: 3, noise: 60), template, threshold: 100));
    }

    [Fact]
    public async Task IdentifyNamesTheEnrolledPrintAndSkipsUndecodableTemplates()
    {
        // Candidate 2 cannot be decoded, and identify must pass over it without failing the
        // request and still name id 3.
        var candidates = new[]
        {
            new { id = 1, template = await Extract(Print(2)) },
            new { id = 2, template = NotATemplate },
            new { id = 3, template = await Extract(Print(0)) },
        };
        var found = await Post(client, "/identify", new { image = Print(0, shift: 3, noise: 60), candidates });
        Assert.True(found.GetProperty("matched").GetBoolean());
        Assert.Equal(3, found.GetProperty("id").GetInt64());
        var unknown = await Post(client, "/identify", new { image = Print(1), candidates });
        Assert.False(unknown.GetProperty("matched").GetBoolean());
        // A miss must send id as an explicit JSON null; GetProperty throws if the property is
        // absent.
        Assert.Equal(JsonValueKind.Null, unknown.GetProperty("id").ValueKind);
    }

    [Fact]
    public async Task BadInputAnswers422WithAnErrorAndTolerantBase64IsAccepted()
    {
        // Each body is bad in its own way: an empty image, an undecodable image, an undecodable
        // candidate template, and an undecodable identify image.
        foreach (var (path, body) in new (string, object)[]
        {
            ("/extract", new { image = "" }),
            ("/extract", new { image = NotATemplate }),
            ("/match", new { probeImage = Print(0), candidateTemplate = NotATemplate }),
            ("/identify", new { image = NotATemplate, candidates = Array.Empty<object>() }),
        })
            Assert.True((await Post(client, path, body, 422)).TryGetProperty("error", out _));
        // A data-URL prefix, the URL-safe alphabet and stripped padding must all still decode,
        // since Extract asserts 200.
        await Extract("data:image/x-tga;base64," + Print(0).Replace('+', '-').Replace('/', '_').TrimEnd('='));
    }
}

// MATCH_SERVICE_API_KEY is read at start-up, so this runs alone, after the others.
[CollectionDefinition(nameof(KeyGuardTests), DisableParallelization = true)]
[Collection(nameof(KeyGuardTests))]
public class KeyGuardTests
{
    [Fact]
    public async Task KeyGuardsTheJobsButNotHealth()
    {
        // This must be set before the factory below builds the host, because the key is read at
        // start-up.
        Environment.SetEnvironmentVariable("MATCH_SERVICE_API_KEY", "secret");
        try
        {
            using var factory = new WebApplicationFactory<Program>();
            var client = factory.CreateClient();
            (await client.GetAsync("/health")).EnsureSuccessStatusCode();
            var body = new { image = JobTests.Print(0) };
            await JobTests.Post(client, "/extract", body, 401);
            client.DefaultRequestHeaders.Add("X-Api-Key", "wrong");
            await JobTests.Post(client, "/extract", body, 401);
            client.DefaultRequestHeaders.Remove("X-Api-Key");
            // The lowercase header name shows that the key header is matched without regard to
            // case.
            client.DefaultRequestHeaders.Add("x-api-key", "secret");
            await JobTests.Post(client, "/extract", body);
        }
        finally
        {
            // Clearing the variable in finally keeps the key out of hosts started later, even when
            // an assertion fails.
            Environment.SetEnvironmentVariable("MATCH_SERVICE_API_KEY", null);
        }
    }
}
