using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Prism.Commands;
using Prism.Mvvm;

namespace DalvoNo.Modules.Taches.Poste
{
    /// <summary>
    /// Une carte de « Mes tâches » : la ligne lue, son étiquette de rappel, le commentaire saisi
    /// et les gestes (prendre, déclarer faite, cocher une étape), passés par
    /// <see cref="MesTachesViewModel.ExecuterAsync"/>.
    /// </summary>
    public sealed class TacheCarteViewModel : BindableBase
    {
        private readonly MesTachesViewModel _parent;

        public TacheCarteViewModel(TacheLigne ligne, MesTachesViewModel parent)
        {
            Ligne = ligne;
            _parent = parent;
            Etapes = ligne.Etapes
                .Select(e => new EtapeCarteViewModel(e, !ligne.APrendre, CocherAsync))
                .ToList();
            PrendreCommand = new DelegateCommand(async () =>
                await _parent.ExecuterAsync(a => _parent.Service.PrendreAsync(Ligne.Id, a), "Tâche prise"));
            FaiteCommand = new DelegateCommand(async () =>
                await _parent.ExecuterAsync(a => _parent.Service.DeclarerFaiteAsync(Ligne.Id, Commentaire, a), "Tâche déclarée faite"));
        }

        public TacheLigne Ligne { get; }

        public IReadOnlyList<EtapeCarteViewModel> Etapes { get; }

        /// <summary>Urgente : priorité 2, et déjà à soi (pas « à prendre »).</summary>
        public bool Urgente => Ligne.Priorite >= 2 && !Ligne.APrendre;

        public string Libelle => Ligne.Icone + " " + Ligne.Titre
            + (string.IsNullOrWhiteSpace(Rappel) ? "" : " — " + Rappel);

        private string? _rappel;
        /// <summary>Étiquette du rappel (« Nouveau », « Relance »…), null hors rappel.</summary>
        public string? Rappel
        {
            get => _rappel;
            set { if (SetProperty(ref _rappel, value)) RaisePropertyChanged(nameof(Libelle)); }
        }

        private string? _commentaire;
        public string? Commentaire { get => _commentaire; set => SetProperty(ref _commentaire, value); }

        public DelegateCommand PrendreCommand { get; }
        public DelegateCommand FaiteCommand { get; }

        private Task CocherAsync(EtapeCarteViewModel etape, bool cochee) =>
            _parent.ExecuterAsync(a => _parent.Service.CocherEtapeAsync(etape.Id, cochee, a));

        /// <summary>Image d'une photo jointe, décodée à <paramref name="largeur"/> pixels au plus ; null si illisible.</summary>
        public static ImageSource? Decoder(byte[]? octets, int largeur)
        {
            if (octets is null || octets.Length == 0) return null;
            try
            {
                var image = new BitmapImage();
                image.BeginInit();
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.DecodePixelWidth = largeur;
                image.StreamSource = new MemoryStream(octets);
                image.EndInit();
                image.Freeze();
                return image;
            }
            catch
            {
                return null;
            }
        }
    }
}
