using DalvoNo.Licensing.Services;

namespace DalvoNo.Core.Licensing;

/// <summary>
/// Empreinte matérielle du poste, celle que la licence lie : le numéro de série du disque
/// (WMI, <see cref="WmiHardwareIdProvider"/>). Chaîne vide quand Windows n'en publie aucun.
/// </summary>
internal sealed class EmpreintePosteProvider : IHardwareIdProvider
{
    private readonly WmiHardwareIdProvider _wmi = new();

    public string GetHardwareId() => _wmi.GetHardwareId();
}
