using SourceAFIS;

var builder = WebApplication.CreateBuilder(args);
builder.WebHost.UseUrls(builder.Configuration["Urls"] ?? "http://127.0.0.1:5063");
var app = builder.Build();

// Optional shared-key guard. If MATCH_SERVICE_API_KEY is set, every endpoint
// (extract / match / identify) requires a matching X-Api-Key header; /health
// stays open. Default (unset) leaves the service open. ASP.NET header names
// are case-insensitive.
var apiKey = Environment.GetEnvironmentVariable("MATCH_SERVICE_API_KEY");
if (!string.IsNullOrEmpty(apiKey))
{
    app.Use(async (context, next) =>
    {
        // Checked before the key so probes work without the header.
        if (context.Request.Path == "/health")
        {
            await next();
            return;
        }
        if (!context.Request.Headers.TryGetValue("X-Api-Key", out var provided) || provided != apiKey)
        {
            context.Response.StatusCode = StatusCodes.Status401Unauthorized;
            await context.Response.WriteAsJsonAsync(new { error = "Missing or invalid X-Api-Key." });
            return;
        }
        await next();
    });
}

/// Liveness probe; lets the web app confirm the service is reachable.
app.MapGet("/health", () => Results.Ok(new { status = "ok", engine = "SourceAFIS" }));

/// POST { "image": "<base64>", "dpi": 500 } -> { "template": "<base64>" }
app.MapPost("/extract", (ExtractRequest req) =>
{
    try
    {
        var imageBytes = DecodeBase64(req.Image);
        // A DPI of 0 or below falls back to 500.
        var options = new FingerprintImageOptions { Dpi = req.Dpi > 0 ? req.Dpi : 500 };
        var image = new FingerprintImage(imageBytes, options);
        var template = new FingerprintTemplate(image);
        return Results.Ok(new ExtractResponse(Convert.ToBase64String(template.ToByteArray())));
    }
    catch (Exception ex)
    {
        return Results.Json(new { error = "Could not extract a fingerprint template from the supplied image.", detail = ex.Message }, statusCode: StatusCodes.Status422UnprocessableEntity);
    }
});

/// POST { "probeImage": "<base64>", "candidateTemplate": "<base64>" } -> { "matched": bool, "score": double }
app.MapPost("/match", (MatchRequest req) =>
{
    try
    {
        var options = new FingerprintImageOptions { Dpi = req.Dpi > 0 ? req.Dpi : 500 };
        var probe = new FingerprintTemplate(new FingerprintImage(DecodeBase64(req.ProbeImage), options));
        var candidate = new FingerprintTemplate(DecodeBase64(req.CandidateTemplate));

        double score = new FingerprintMatcher(probe).Match(candidate);
        // A threshold of 0 or below falls back to 40, so 0 cannot be requested.
        double threshold = req.Threshold > 0 ? req.Threshold : 40.0;
        return Results.Ok(new MatchResponse(score >= threshold, score));
    }
    catch (Exception ex)
    {
        return Results.Json(new { error = "Could not compare fingerprints.", detail = ex.Message }, statusCode: StatusCodes.Status422UnprocessableEntity);
    }
});

/// POST { "image": "<base64>", "candidates": [ { "id": 7, "template": "<base64>" }, ... ] }
///   -> { "matched": bool, "id": 7, "score": double }
///
/// Scans a probe fingerprint image against many persisted templates and names the best match.
app.MapPost("/identify", (IdentifyRequest req) =>
{
    try
    {
        var options = new FingerprintImageOptions { Dpi = req.Dpi > 0 ? req.Dpi : 500 };
        var image = new FingerprintImage(DecodeBase64(req.Image), options);
        var probe = new FingerprintTemplate(image);
        // One matcher is built from the probe and reused for every candidate.
        var matcher = new FingerprintMatcher(probe);
        double threshold = req.Threshold > 0 ? req.Threshold : 40.0;

        long? bestId = null;
        double bestScore = 0;
        // A null Candidates list throws here and is reported as a 422 by the outer catch.
        foreach (var c in req.Candidates)
        {
            double score;
            try
            {
                var candidate = new FingerprintTemplate(DecodeBase64(c.Template));
                score = matcher.Match(candidate);
            }
            catch { continue; } // skip candidates whose template won't decode, keep scanning
            // Strict comparison from a starting best of 0 means a candidate scoring 0 is never
            // chosen, and on a tie the earliest candidate wins.
            if (score > bestScore)
            {
                bestScore = score;
                bestId = c.Id;
            }
        }
        // bestId stays null when the list is empty, every template fails to decode, or nothing
        // scores above 0.
        bool matched = bestId.HasValue && bestScore >= threshold;
        // The score is returned even when the threshold is missed, but the id is withheld.
        return Results.Ok(new IdentifyResponse(matched, matched ? bestId : null, bestScore));
    }
    catch (Exception ex)
    {
        return Results.Json(new { error = "Could not process the probe fingerprint image.", detail = ex.Message }, statusCode: StatusCodes.Status422UnprocessableEntity);
    }
});

app.Run();

// Tolerant Base64 decoding: accepts URL-safe alphabet and optional "data:*;base64," prefix.
static byte[] DecodeBase64(string input)
{
    if (string.IsNullOrEmpty(input)) throw new FormatException("Empty base64 payload.");
    var comma = input.IndexOf(",", StringComparison.Ordinal);
    // The prefix is cut only when it starts with "data:" and has a comma; otherwise a comma stays
    // in and decoding fails.
    if (input.StartsWith("data:", StringComparison.OrdinalIgnoreCase) && comma >= 0)
        input = input[(comma + 1)..];
    var s = input.Trim().Replace("-", "+").Replace("_", "/").Replace("\r", "").Replace("\n", "").Replace(" ", "");
    var pad = s.Length % 4;
    // Restores padding stripped by URL-safe encoders, e.g. length 10 gets two '='. A remainder of
    // 1 cannot be valid Base64, so it still throws.
    if (pad != 0) s += new string('=', 4 - pad);
    return Convert.FromBase64String(s);
}

internal record IdentifyRequest(string Image, List<IdentifyCandidate> Candidates, int Dpi = 500, double Threshold = 40.0);
internal record IdentifyCandidate(long Id, string Template);
internal record IdentifyResponse(bool Matched, long? Id, double Score);
internal record ExtractRequest(string Image, int Dpi = 500);
internal record ExtractResponse(string Template);
internal record MatchRequest(string ProbeImage, string CandidateTemplate, int Dpi = 500, double Threshold = 40.0);
internal record MatchResponse(bool Matched, double Score);
