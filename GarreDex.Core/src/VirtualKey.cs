namespace GarreDex.Core;

/// <summary>Codes de touches virtuelles Win32 envoyés aux contrôles de CHIFA_OFFICINE.</summary>
public enum VirtualKey : ushort
{
    VK_RETURN = 0x0D,
    VK_CTRL = 0x11,
    VK_NEXT = 0x22,
    VK_UP = 0x26,
    VK_RIGHT = 0x27,
    VK_DOWN = 0x28,
}
