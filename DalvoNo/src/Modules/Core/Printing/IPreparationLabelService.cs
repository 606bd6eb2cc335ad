namespace DalvoNo.Modules.Core.Printing
{
    /// <summary>Ouvre l'étiquette d'une préparation magistrale (voir <see cref="PreparationLabelService"/>).</summary>
    public interface IPreparationLabelService
    {
        void Show(PreparationLabelData data);
    }
}
