namespace DalvoNo.Modules.Clients.CniScan;

/// <summary>Nature du document d'identité reconnu au scan.</summary>
public enum CniDocumentType
{
    Unknown,
    Cni,
    DriverLicense,
}

/// <summary>Face du document reconnue au scan.</summary>
public enum CniSide
{
    Unknown,
    Front,
    Back,
}
