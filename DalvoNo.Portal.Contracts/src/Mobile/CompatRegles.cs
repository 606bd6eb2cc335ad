/*
 * Decides whether a client, identified by the contract version string it sends, can read a given
 * notification rule type. Absent or unparsable versions count as 1.61, and rule types absent from
 * Depuis are readable by every version.
 */
using System;

namespace DalvoNo.Portal.Contracts.Mobile;

public static class CompatRegles
{
    public const string EnTete = "X-Contrats-Version";

    /// <summary>Première version des contrats à partir de laquelle ce type de règle est lisible.</summary>
    public static readonly System.Collections.Generic.IReadOnlyDictionary<TypeRegleNotificationMobile, Version> Depuis =
        new System.Collections.Generic.Dictionary<TypeRegleNotificationMobile, Version>
        {
            [TypeRegleNotificationMobile.AvisControleMedical]   = new Version(1, 62),
            [TypeRegleNotificationMobile.FactureChifaNonImportee] = new Version(1, 68),
        };

    public static readonly Version SansEnTete = new(1, 61);

    /// <summary>
    /// Version.TryParse also fails on null, so a missing header yields SansEnTete.
    /// </summary>
    public static Version Lire(string? valeur) =>
        Version.TryParse(valeur, out var v) ? v : SansEnTete;

    /// <summary>
    /// Example: a 1.61 reader gets false for AvisControleMedical, which needs 1.62.
    /// </summary>
    public static bool Lisible(TypeRegleNotificationMobile type, Version lecteur) =>
        !Depuis.TryGetValue(type, out var depuis) || lecteur >= depuis;

    public static string VersionCourante
    {
        get
        {
            var v = typeof(CompatRegles).Assembly.GetName().Version;
            // Formats Major.Minor.Build and drops Revision.
            return v is null ? "0.0.0" : $"{v.Major}.{v.Minor}.{v.Build}";
        }
    }
}
