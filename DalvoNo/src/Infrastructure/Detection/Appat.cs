namespace DalvoNo.Infrastructure.Detection;

/// <summary>
/// Un appât disposé par l'anti-replay : un fichier inerte dont rien ne légitime la lecture.
/// </summary>
public sealed class Appat
{
	/// <summary>Chemin de l'appât.</summary>
	public string Chemin { get; set; }

	/// <summary>Hash du contenu exact déposé (base64).</summary>
	public string Empreinte { get; set; }

	/// <summary>Instant de dépôt.</summary>
	public DateTime PoseLe { get; set; }
}
