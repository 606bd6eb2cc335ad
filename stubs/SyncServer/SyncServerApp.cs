// Stand-in for the DalvoNo catalogue sync server, which can't be had here. It serves what
// Sync.Library's SyncApiClient calls, from rows it holds in memory:
//   POST /api/auth/token                       {username,password} -> {token,tokenType,expiresIn}
//   POST /api/sync/{entity}/changes            SyncRequest -> SyncResponse (watermark + keyset pages)
//   GET  /api/sync/{entity}/{id}               one row, 404 when unknown
//   GET  /api/sync/{entity}/{id}/dependencies  the dependencies stored with the row
//   POST /api/v1/taxonomy/provision-batch     photos (product_0, product_1…) -> one verdict list per product
//   POST /api/v1/taxonomy/provision-signals   {signals} -> one verdict per signal (TaxonomyStandIn.cs)
// and, to drive it (no auth): PUT /admin/{entity}/{id} (JSON fields, optional "dependencies")
// creates or changes a row; DELETE /admin/{entity}/{id} marks it deleted (a tombstone).
// Every write stamps LastModified and bumps Version. Credentials: SyncServer:Username / SyncServer:Password
// (default "sync" / "sync").
using System.Collections.Concurrent;
using System.Globalization;
using System.Text.Json.Nodes;

namespace SyncServer;

public static class SyncServerApp
{
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Services.AddSingleton<SyncStore>();
        var app = builder.Build();

        var user = app.Configuration["SyncServer:Username"] ?? "sync";
        var password = app.Configuration["SyncServer:Password"] ?? "sync";
        var tokens = new ConcurrentDictionary<string, DateTime>();

        app.MapPost("/api/auth/token", (JsonObject login) =>
        {
            if ((string?)login["username"] != user || (string?)login["password"] != password)
                return Results.Unauthorized();
            var token = Convert.ToHexString(Guid.NewGuid().ToByteArray());
            tokens[token] = DateTime.UtcNow.AddHours(1);
            return Results.Ok(new { token, tokenType = "Bearer", expiresIn = 3600 });
        });

        async ValueTask<object?> Bearer(EndpointFilterInvocationContext ctx, EndpointFilterDelegate next)
        {
            var header = ctx.HttpContext.Request.Headers.Authorization.ToString();
            var token = header.StartsWith("Bearer ") ? header[7..] : "";
            return tokens.TryGetValue(token, out var expiry) && expiry > DateTime.UtcNow
                ? await next(ctx)
                : Results.Unauthorized();
        }
        var sync = app.MapGroup("/api/sync").AddEndpointFilter(Bearer);
        TaxonomyStandIn.Map(app.MapGroup("/api/v1/taxonomy").AddEndpointFilter(Bearer));
        sync.MapPost("/{entity}/changes", (string entity, JsonObject request, SyncStore store) =>
            Results.Json(store.Changes(entity, request)));
        sync.MapGet("/{entity}/{id}", (string entity, string id, SyncStore store) =>
            store.Find(entity, id) is { } row ? Results.Json(row.ToJson()) : Results.NotFound());
        sync.MapGet("/{entity}/{id}/dependencies", (string entity, string id, SyncStore store) =>
            store.Find(entity, id) is { } row ? Results.Json(row.Dependencies ?? new JsonArray()) : Results.NotFound());

        app.MapPut("/admin/{entity}/{id}", (string entity, string id, JsonObject fields, SyncStore store) =>
            Results.Json(store.Upsert(entity, id, fields).ToJson()));
        app.MapDelete("/admin/{entity}/{id}", (string entity, string id, SyncStore store) =>
            store.Delete(entity, id) is { } row ? Results.Json(row.ToJson()) : Results.NotFound());
        return app;
    }
}

/// <summary>One row of an entity table, with the sync columns the client expects.</summary>
public sealed class SyncRow
{
    public required string Id { get; init; }
    public JsonObject Data { get; set; } = new();
    public JsonArray? Dependencies { get; set; }
    public DateTime Created { get; init; }
    public DateTime Modified { get; set; }
    public long Version { get; set; }
    public bool Deleted { get; set; }

    public JsonNode IdJson => long.TryParse(Id, out var n) ? JsonValue.Create(n) : JsonValue.Create(Id);

    public JsonObject ToJson()
    {
        var json = (JsonObject)Data.DeepClone();
        json["id"] = IdJson;
        json["lastModified"] = Modified;
        json["isDeleted"] = Deleted;
        json["version"] = Version;
        return json;
    }
}

/// <summary>The rows the stand-in holds, per entity name (case-insensitive).</summary>
public sealed class SyncStore
{
    private readonly Dictionary<string, Dictionary<string, SyncRow>> _tables = new(StringComparer.OrdinalIgnoreCase);
    private DateTime _lastStamp;

    public SyncRow? Find(string entity, string id)
    {
        lock (_tables)
            return _tables.TryGetValue(entity, out var t) && t.TryGetValue(id, out var row) ? row : null;
    }

    public SyncRow Upsert(string entity, string id, JsonObject fields)
    {
        lock (_tables)
        {
            var table = Table(entity);
            var deps = fields["dependencies"] as JsonArray;
            fields.Remove("dependencies");
            foreach (var k in new[] { "id", "lastModified", "isDeleted", "version" })
                fields.Remove(k);
            var now = Stamp();
            if (!table.TryGetValue(id, out var row))
                table[id] = row = new SyncRow { Id = id, Created = now };
            row.Data = fields;
            row.Dependencies = (JsonArray?)deps?.DeepClone();
            row.Modified = now;
            row.Deleted = false;
            row.Version++;
            return row;
        }
    }

    public SyncRow? Delete(string entity, string id)
    {
        lock (_tables)
        {
            if (!Table(entity).TryGetValue(id, out var row))
                return null;
            row.Deleted = true;
            row.Modified = Stamp();
            row.Version++;
            return row;
        }
    }

    /// <summary>
    /// Rows changed after LastSyncTime, ordered by (LastModified, Id), BatchSize at a time. When more
    /// remain, ServerTimestamp and LastEntityIdCursor name the last row sent: the client sends them
    /// back as LastSyncTime and LastEntityIdCursor for the next page (a keyset cursor).
    /// </summary>
    public JsonObject Changes(string entity, JsonObject request)
    {
        var since = ReadUtc(request["lastSyncTime"]);
        var cursor = (string?)request["lastEntityIdCursor"];
        var batch = Math.Max(1, (int?)request["batchSize"] ?? 100);
        var includeDeleted = (bool?)request["includeDeleted"] ?? true;
        var ids = (request["entityIds"] as JsonArray)?.Select(n => n?.ToString()).ToHashSet();

        List<SyncRow> rows;
        lock (_tables)
            rows = Table(entity).Values
                .Where(r => includeDeleted || !r.Deleted)
                .Where(r => ids is null || ids.Contains(r.Id))
                .Where(r => since is null || r.Modified > since
                            || (cursor is not null && r.Modified == since && CompareIds(r.Id, cursor) > 0))
                .OrderBy(r => r.Modified).ThenBy(r => r.Id, Comparer<string>.Create(CompareIds))
                .ToList();

        var page = rows.Take(batch).ToList();
        var hasMore = rows.Count > batch;
        var changes = new JsonArray();
        foreach (var r in page)
            changes.Add(new JsonObject
            {
                ["entityType"] = entity,
                ["entity"] = r.ToJson(),
                ["entityId"] = r.IdJson,
                ["changeType"] = r.Deleted ? 2 : since is null || r.Created > since ? 0 : 1,
                ["timestamp"] = r.Modified,
                ["version"] = r.Version,
                ["dependencies"] = r.Dependencies?.DeepClone()
            });
        return new JsonObject
        {
            ["changes"] = changes,
            ["serverTimestamp"] = hasMore ? page[^1].Modified : DateTime.UtcNow,
            ["hasMoreChanges"] = hasMore,
            ["totalChanges"] = rows.Count,
            ["batchCount"] = (rows.Count + batch - 1) / batch,
            ["success"] = true,
            ["lastEntityIdCursor"] = page.Count > 0 ? page[^1].Id : null
        };
    }

    private Dictionary<string, SyncRow> Table(string entity)
    {
        if (!_tables.TryGetValue(entity, out var table))
            _tables[entity] = table = new Dictionary<string, SyncRow>();
        return table;
    }

    // Strictly increasing, so two writes never share a LastModified.
    private DateTime Stamp()
    {
        var now = DateTime.UtcNow;
        _lastStamp = now > _lastStamp ? now : _lastStamp.AddTicks(1);
        return _lastStamp;
    }

    // A time without offset is taken as UTC.
    private static DateTime? ReadUtc(JsonNode? node)
    {
        if (node is null || !DateTime.TryParse(node.ToString(), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var t))
            return null;
        return t.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(t, DateTimeKind.Utc) : t.ToUniversalTime();
    }

    private static int CompareIds(string? a, string? b) =>
        long.TryParse(a, out var x) && long.TryParse(b, out var y) ? x.CompareTo(y) : string.CompareOrdinal(a, b);
}
