/*
 * A timestamped free-text note tied to one client through ClientSetId, with the author capped at
 * 100 characters and the text at TexteMax.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace DalvoNo.Models
{
    public class ClientNoteSet
    {
        /// <summary>
        /// Also used by the MaxLength attribute on Texte, so the text limit is declared in one
        /// place.
        /// </summary>
        public const int TexteMax = 1000;

        public int Id { get; set; }
        public int ClientSetId { get; set; }
        public ClientSet ClientSet { get; set; } = null!;
        public DateTime CreeLe { get; set; }

        [MaxLength(100)]
        public string? Auteur { get; set; }

        [MaxLength(TexteMax)]
        public string Texte { get; set; } = string.Empty;
    }
}
