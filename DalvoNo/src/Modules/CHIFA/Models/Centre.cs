using System.Collections.Generic;

namespace DalvoNo.Modules.CHIFA.Models
{
    /// <summary>
    /// الصندوق الوطني للتأمين على المرض	CNAS
    ///الصندوق الوطني للضمان الإجتماعي للعمال الأجراء	CNASALG
    ///الديوان الوطني لتقاعد العسكريين	ONRMG
    ///الصندوق الوطني لضمان إجتماعي لغير الأجراء	CASNOS
    ///الصندوق الوطني للتأمين على البطالة	CNAC
    ///مصالح الضمان الإجتماعي لقطاع التربية	CNASTE
    /// </summary>
    public partial class Centre
    {
        /// <summary>
        /// The centre code is required; it is what Bordereau.CodeCentre refers to.
        /// </summary>
        public string CodeCentre { get; set; } = null!;

        public string? Nom { get; set; }

        public string? Adresse { get; set; }

        public string? NumBord { get; set; }
        /// <summary>
        /// Both collections start empty so they can be added to before anything is loaded.
        /// </summary>
        public virtual ICollection<FactureCm> FactureCms { get; set; } = new List<FactureCm>();

        public virtual ICollection<Facture> Factures { get; set; } = new List<Facture>();
    }
}
