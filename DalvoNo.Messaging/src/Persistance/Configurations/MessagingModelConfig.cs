/*
 * Maps OutgoingMessage to system.Messaging_Queue and MessagingConfig to system.Messaging_Config as
 * a ModelBuilder extension.
 */
using Microsoft.EntityFrameworkCore;
using DalvoNo.Messaging.Core.Entities;

namespace DalvoNo.Messaging.Persistance.Configurations;

public static class MessagingModelConfig
{
    public static void ApplyMessagingConfiguration(this ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<OutgoingMessage>(entity =>
        {
            entity.ToTable("Messaging_Queue", "system");
            entity.HasKey(e => e.Id);
            
            entity.Property(e => e.TargetId)
                  .IsRequired()
                  .HasMaxLength(50);
                  
            // Required, which is why EnqueueMessageAsync replaces a null Text with an empty
            // string.
            entity.Property(e => e.Content)
                  .IsRequired();

            entity.Property(e => e.FilePath)
                  .HasMaxLength(500) // Taille suffisante pour un chemin absolu Windows
                  .IsRequired(false);
                 
            // GETDATE() is a SQL Server function; EF leaves it to the database only when no value
            // is sent, and EnqueueMessageAsync sets CreatedAt itself.
            entity.Property(e => e.CreatedAt)
                  .HasDefaultValueSql("GETDATE()");
                  
            entity.Property(e => e.RetryCount)
                  .HasDefaultValue(0);
        });

        modelBuilder.Entity<MessagingConfig>(entity =>
        {
            entity.ToTable("Messaging_Config", "system");
               
            // One row per provider name, up to 20 characters, matching the attributes on the
            // entity.
            entity.HasKey(e => e.ProviderName);
            entity.Property(e => e.ProviderName).HasMaxLength(20);
            
            entity.Property(e => e.LastUpdateId)
                  .IsRequired();
        });
    }
}
