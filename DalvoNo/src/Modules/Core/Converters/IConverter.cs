namespace DalvoNo.Modules.Core.Converters;

/// <summary>Conversion asynchrone dans les deux sens entre une entité et sa forme affichée.</summary>
public interface IConverter<TFrom, TTo>
{
    Task<TTo> Convert(TFrom value);

    Task<TFrom> ConvertBack(TTo value);
}
