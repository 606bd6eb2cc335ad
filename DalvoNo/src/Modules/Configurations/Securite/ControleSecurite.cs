/*
 * Init-only description of one security check: its code, family, title, level, finding and remedy.
 */
namespace DalvoNo.Modules.Configurations.Securite;

public sealed class ControleSecurite
{
    public string Code { get; init; }

    public string Famille { get; init; }

    public string Titre { get; init; }

    public NiveauSecurite Niveau { get; init; }

    public string Constat { get; init; }

    public string Remede { get; init; }
}
