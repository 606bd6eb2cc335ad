/*
 * Stored polling offset per provider; LastUpdateId is the highest update already received.
 */
using System.ComponentModel.DataAnnotations;

namespace DalvoNo.Messaging.Core.Entities;

public class MessagingConfig
{
    [Key]
    [MaxLength(20)]
    public string ProviderName { get; set; } // "Telegram", "Discord"
    public long LastUpdateId { get; set; } = 0;
}
