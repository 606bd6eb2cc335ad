/*
 * Entity keyed by the pair NumAssure and RangAd, exposed through IPKable<string> by the NotMapped
 * Id, which joins them with a hyphen: 123 and 01 give 123-01. It derives from BindableBase, but
 * its auto-properties raise no change notifications.
 */
using Prism.Mvvm;
using DalvoNo.Core.Abstractions;
using DalvoNo.Core.Searching;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.SqlTypes;
using System.Linq;
using System.Text;

namespace DalvoNo.Modules.CHIFA.Models;

public partial class Beneficiaire : BindableBase, IPKable<string>
{
    [SearchUI("NSS")]
    public string NumAssure { get; set; } = null!;

    public string RangAd { get; set; } = null!;

    [SearchUI("Nom benef")]
    public string? Nom { get; set; }

    [SearchUI("Prénom benef")]
    public string? Prenom { get; set; }

    public virtual ICollection<Facture> Factures { get; set; }

    /// <summary>
    /// A null Nom leaves the builder empty, so the text then starts with the space.
    /// </summary>
    public override string ToString() => new StringBuilder(Nom).Append(' ').Append(Prenom).ToString();
    [NotMapped]
    public string Id => NumAssure + "-" + RangAd;
}
