// Stand-in for the sync server's AI taxonomy service (/api/v1/taxonomy/*), which can't be had
// here: it recognises no photo. It provisions one catalogue product per submitted photo set and
// answers in the shape TaxonomyProvisionClient reads:
//   provision-batch: files named product_{i}; per product an array of results
//     {committedProductId, verdict, verdictReason}; a set already seen (same bytes) is a
//     "duplicate" of the product it created; a product with no photo bytes is "rejected".
//   provision-signals: {signals: [...]}; one result per signal, the signal text being the
//     product name (decomposeJson.nomCommercial); an empty signal is "rejected", a name already
//     provisioned is a "duplicate".
// Provisioned products are upserted as rows of the "Parapharmacie" entity, so a sync serves them.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SyncServer;

public static class TaxonomyStandIn
{
    private static readonly ConcurrentDictionary<string, Guid> Connus = new();

    public static void Map(RouteGroupBuilder taxonomy)
    {
        taxonomy.MapPost("/provision-batch", async (HttpRequest request, SyncStore store) =>
        {
            if (!request.HasFormContentType) return Results.BadRequest("multipart/form-data attendu");
            var form = await request.ReadFormAsync();
            var parProduit = new SortedDictionary<int, List<byte[]>>();
            foreach (var file in form.Files)
            {
                if (!file.Name.StartsWith("product_") || !int.TryParse(file.Name[8..], out var i)) continue;
                using var flux = new MemoryStream();
                await file.CopyToAsync(flux);
                if (!parProduit.TryGetValue(i, out var photos)) parProduit[i] = photos = [];
                photos.Add(flux.ToArray());
            }
            var reponse = new JsonArray();
            int nb = parProduit.Count == 0 ? 0 : parProduit.Keys.Max() + 1;
            for (int i = 0; i < nb; i++)
            {
                var photos = parProduit.GetValueOrDefault(i) ?? [];
                var octets = photos.SelectMany(p => p).ToArray();
                reponse.Add(new JsonArray(octets.Length == 0
                    ? Resultat(null, "rejected", "Aucune photo exploitable.", null)
                    : Provisionner(store, "photo:" + Convert.ToHexString(SHA256.HashData(octets)), null)));
            }
            return Results.Json(reponse);
        });

        taxonomy.MapPost("/provision-signals", (JsonObject body, SyncStore store) =>
        {
            var reponse = new JsonArray();
            foreach (var signal in body["signals"] as JsonArray ?? [])
            {
                var nom = ((string?)signal)?.Trim();
                reponse.Add(string.IsNullOrEmpty(nom)
                    ? Resultat(null, "rejected", "Signal vide.", null)
                    : Provisionner(store, "nom:" + nom.ToUpperInvariant(), nom));
            }
            return Results.Json(reponse);
        });
    }

    private static JsonObject Provisionner(SyncStore store, string cle, string? nom)
    {
        var nouveau = Guid.NewGuid();
        var id = Connus.GetOrAdd(cle, nouveau);
        if (id != nouveau)
            return Resultat(id, "duplicate", "Produit déjà provisionné.", nom);
        store.Upsert("Parapharmacie", id.ToString(), new JsonObject { ["nomCommercial"] = nom });
        return Resultat(id, "approved", null, nom);
    }

    private static JsonObject Resultat(Guid? id, string verdict, string? raison, string? nom) => new()
    {
        ["committedProductId"] = id?.ToString(),
        ["verdict"] = verdict,
        ["verdictReason"] = raison,
        ["decomposeJson"] = nom is null ? null : JsonSerializer.Serialize(new { nomCommercial = nom }),
    };
}
