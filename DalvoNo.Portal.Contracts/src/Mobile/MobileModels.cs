namespace DalvoNo.Portal.Contracts.Mobile;

/// <summary>Login mobile par PIN 6 chiffres (Story 5.6). Pas de TOTP.</summary>
public record PinLoginRequest(string Pin);

/// <summary>1 permission du JWT mobile, format BO (resource + action).</summary>
public record PermissionMobileDto(string Resource, string Action);
