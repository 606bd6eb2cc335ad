using System;
using System.Text.Json;

namespace DalvoNo.Modules.CHIFA.Importation.NonImportees
{
  /// <summary>
  /// Une facture vue sur la base du logiciel CHIFA.
  ///
  /// Ce n'est qu'un APERÇU — numéro, date, montants.
  /// </summary>
  public sealed record FactureChifaApercu(
    string NumFact,
    DateTime DateFact,
    char? Etat,
    string Nss,
    string Rang,
    string Beneficiaire,
    decimal MontFact,
    decimal MontOff,
    decimal MontAs,
    int NbLignes);
}
