using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using DalvoNo.Infrastructure.Media;

#nullable disable

namespace DalvoNo.Infrastructure.Media.Migrations
{
    [DbContext(typeof(MediaDbContext))]
    partial class MediaDbContextModelSnapshot : ModelSnapshot
    {
        protected override void BuildModel(ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
            modelBuilder
                .HasAnnotation("ProductVersion", "9.0.9")
                .HasAnnotation("Relational:MaxIdentifierLength", 63);

            NpgsqlModelBuilderExtensions.UseIdentityByDefaultColumns(modelBuilder);

            modelBuilder.Entity("DalvoNo.Infrastructure.Media.ClientVoiceNoteSet", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("integer");

                    NpgsqlPropertyBuilderExtensions.UseIdentityByDefaultColumn(b.Property<int>("Id"));

                    b.Property<int>("ClientSetId")
                        .HasColumnType("integer");

                    b.Property<int>("DurationSeconds")
                        .HasColumnType("integer");

                    b.Property<DateTime>("RecordedAt")
                        .HasColumnType("timestamp without time zone");

                    b.Property<byte[]>("WavBytes")
                        .HasColumnType("bytea");

                    b.HasKey("Id");

                    b.HasIndex("ClientSetId")
                        .HasDatabaseName("IX_ClientVoiceNotes_ClientSetId");

                    b.ToTable("ClientVoiceNotes");
                });

            modelBuilder.Entity("DalvoNo.Infrastructure.Media.InstanceVoiceNoteSet", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("integer");

                    NpgsqlPropertyBuilderExtensions.UseIdentityByDefaultColumn(b.Property<int>("Id"));

                    b.Property<int>("DurationSeconds")
                        .HasColumnType("integer");

                    b.Property<DateTime>("RecordedAt")
                        .HasColumnType("timestamp without time zone");

                    b.Property<int>("SortieVenteChifaId")
                        .HasColumnType("integer");

                    b.Property<byte[]>("WavBytes")
                        .HasColumnType("bytea");

                    b.HasKey("Id");

                    b.HasIndex("SortieVenteChifaId")
                        .HasDatabaseName("IX_InstanceVoiceNotes_SortieVenteChifaId");

                    b.ToTable("InstanceVoiceNotes");
                });

            modelBuilder.Entity("DalvoNo.Infrastructure.Media.OrdonnancierPhotoSet", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("integer");

                    NpgsqlPropertyBuilderExtensions.UseIdentityByDefaultColumn(b.Property<int>("Id"));

                    b.Property<DateTime>("CapturedAt")
                        .HasColumnType("timestamp without time zone");

                    b.Property<byte[]>("PhotoBytes")
                        .HasColumnType("bytea");

                    b.Property<int>("SortieVenteLibreId")
                        .HasColumnType("integer");

                    b.Property<int>("Type")
                        .HasColumnType("integer");

                    b.HasKey("Id");

                    b.ToTable("OrdonnancierPhotos");
                });

            modelBuilder.Entity("DalvoNo.Infrastructure.Media.PaiementFournisseurPhotoSet", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("integer");

                    NpgsqlPropertyBuilderExtensions.UseIdentityByDefaultColumn(b.Property<int>("Id"));

                    b.Property<DateTime>("CapturedAt")
                        .HasColumnType("timestamp without time zone");

                    b.Property<int>("PaiementFournisseurId")
                        .HasColumnType("integer");

                    b.Property<byte[]>("PhotoBytes")
                        .HasColumnType("bytea");

                    b.HasKey("Id");

                    b.ToTable("PaiementFournisseurPhotos");
                });

            modelBuilder.Entity("DalvoNo.Infrastructure.Media.TachePieceSet", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("integer");

                    NpgsqlPropertyBuilderExtensions.UseIdentityByDefaultColumn(b.Property<int>("Id"));

                    b.Property<string>("ContentType")
                        .HasMaxLength(60)
                        .HasColumnType("character varying(60)");

                    b.Property<byte[]>("Contenu")
                        .HasColumnType("bytea");

                    b.Property<DateTime>("CreeLe")
                        .HasColumnType("timestamp without time zone");

                    b.Property<int>("DureeSecondes")
                        .HasColumnType("integer");

                    b.Property<int?>("EmployeSetId")
                        .HasColumnType("integer");

                    b.Property<Guid>("TacheId")
                        .HasColumnType("uuid");

                    b.Property<string>("Type")
                        .HasMaxLength(20)
                        .HasColumnType("character varying(20)");

                    b.HasKey("Id");

                    b.HasIndex("TacheId")
                        .HasDatabaseName("IX_TachePieces_TacheId");

                    b.ToTable("TachePieces", (string)null);
                });
#pragma warning restore 612, 618
        }
    }
}
