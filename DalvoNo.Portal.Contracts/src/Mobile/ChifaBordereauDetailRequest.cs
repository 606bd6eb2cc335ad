namespace DalvoNo.Portal.Contracts.Mobile;

/// <summary>Requête GET /api/mobile/chifa/bordereaux/{idBord}/factures.</summary>
public record ChifaBordereauDetailRequest(long IdBord);
