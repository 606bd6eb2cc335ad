using System.Security.Cryptography;
using System.Text;

namespace DalvoNo.Modules.Clients;

/// <summary>
/// SHA256 deterministe des seuls chiffres d'un NIN.
/// Retourne <c>null</c> si le NIN brut ne contient pas de chiffres exploitables (placeholder
/// "(NO NIN)", chaine vide...) afin d'eviter une cle collisionnelle (ex: ''.SHA256).
/// </summary>
public static class NinHasher
{
    public static string? Hash( string nin )
    {
        if ( string.IsNullOrWhiteSpace( nin ) )
            return null;

        // Only ASCII digits are kept; letters, spaces and separators are dropped.
        var digits = new StringBuilder( 18 );
        foreach ( var c in nin )
            if ( c is >= '0' and <= '9' )
                digits.Append( c );

        // Input without digits gets no hash, so such clients never share one key.
        if ( digits.Length == 0 )
            return null;

        // Formatting is ignored, so "12 34-5" and "12345" give the same 64-character uppercase hex
        // hash.
        return Convert.ToHexString( SHA256.HashData( Encoding.UTF8.GetBytes( digits.ToString() ) ) );
    }
}
