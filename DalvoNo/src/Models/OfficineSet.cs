/*
 * Holds the pharmacy's identity for data binding: its name, the pharmacist's name, contact
 * details, registration and insurance codes, an image reference, two PINs, the fiscal stamp
 * threshold and the default payment terms. Each property stores into a private field through
 * Prism's SetProperty, which assigns the value and raises PropertyChanged only when it differs
 * from the current one, so bound views refresh on real changes only.
 */
using Prism.Mvvm;
using DalvoNo.Core.Abstractions;
using System.ComponentModel.DataAnnotations;

namespace DalvoNo.Models
{
	public class OfficineSet: BindableBase, IPKable, IPKable<int>
	{
		private int id;
		/// <summary>
		/// Key exposed for both IPKable interfaces; setting the same Id twice raises only one
		/// change notification, because SetProperty ignores an unchanged value.
		/// </summary>
		public int Id
		{
			get { return id; }
			set { SetProperty(ref id, value); }
		}

		/// <summary>
		/// All text fields are nullable and start as null on a new instance, so every consumer must
		/// handle a missing value.
		/// </summary>
		private string? nomOfficine;
		public string? NomOfficine
		{
			get { return nomOfficine; }
			set { SetProperty(ref nomOfficine, value); }
		}
		private string? nomPharmacien;
		public string? NomPharmacien
		{
			get { return nomPharmacien; }
			set { SetProperty(ref nomPharmacien, value); }
		}
		private string? prenomPharmacien;
		public string? PrenomPharmacien
		{
			get { return prenomPharmacien; }
			set { SetProperty(ref prenomPharmacien, value); }
		}

		private string? adresse;
		public string? Adresse
		{
			get { return adresse; }
			set { SetProperty(ref adresse, value); }
		}

		private string? telephone;
		public string? Telephone
		{
			get { return telephone; }
			set { SetProperty(ref telephone, value); }
		}

		private string? email;
		public string? Email
		{
			get { return email; }
			set { SetProperty(ref email, value); }
		}

		private string? fax;
		public string? Fax
		{
			get { return fax; }
			set { SetProperty(ref fax, value); }
		}

		private string? ai;
		public string? Ai
		{
			get { return ai; }
			set { SetProperty(ref ai, value); }
		}

		private string? rc;
		public string? Rc
		{
			get { return rc; }
			set { SetProperty(ref rc, value); }
		}

		private string? nis;
		public string? Nis
		{
			get { return nis; }
			set { SetProperty(ref nis, value); }
		}

		private string? nif;
		public string? Nif
		{
			get { return nif; }
			set { SetProperty(ref nif, value); }
		}

		private string? image;
		public string? Image
		{
			get { return image; }
			set { SetProperty(ref image, value); }
		}

		private string? codePin;
		public string? CodePin
		{
			get { return codePin; }
			set { SetProperty(ref codePin, value); }
		}

		private string? codeCnas;
		public string? CodeCnas
		{
			get { return codeCnas; }
			set { SetProperty(ref codeCnas, value); }
		}

		private string? codeCasnos;
		public string? CodeCasnos
		{
			get { return codeCasnos; }
			set { SetProperty(ref codeCasnos, value); }
		}

		private string? codeCnasattestation;
		public string? CodeCnasattestation
		{
			get { return codeCnasattestation; }
			set { SetProperty(ref codeCnasattestation, value); }
		}

		/// <summary>
		/// Length(4, 4) requires exactly four characters, but only when DataAnnotations validation
		/// runs; the setter itself does no check, and a null value passes the attribute.
		/// </summary>
		private string? adminPin;
		[Length(4, 4)]
		public string? AdminPin
		{
			get { return adminPin; }
			set { SetProperty(ref adminPin, value); }
		}

		/// <summary>
		/// A non-nullable decimal, so a new instance starts at 0 until it is set or loaded.
		/// </summary>
		private decimal plafondTimbre;

		/// <summary>
		/// Plafond du timbre fiscal : montant à partir duquel le timbre s'ajoute au total de la vente.
		/// </summary>
		public decimal PlafondTimbre
		{
			get { return plafondTimbre; }
			set { SetProperty(ref plafondTimbre, value); }
		}

		private string? conditionsReglementDefaut;

		/// <summary>
		/// Conditions de règlement appliquées par défaut.
		/// </summary>
		public string? ConditionsReglementDefaut
		{
			get { return conditionsReglementDefaut; }
			set { SetProperty(ref conditionsReglementDefaut, value); }
		}
	}
}
