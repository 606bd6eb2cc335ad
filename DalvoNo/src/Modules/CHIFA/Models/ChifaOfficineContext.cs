/*
 * Maps PostgreSQL tables to Entity Framework Core entity types and reaches them through the Npgsql
 * provider. A context either receives ready options from its creator or, when built empty, works
 * out its own connection string in OnConfiguring: first from the saved settings, then from the
 * ChifaDB entry of the application configuration file. OnModelCreating declares table and column
 * names, key and constraint names, text lengths, numeric precision, database defaults and the few
 * relationships, then calls OnModelCreatingPartial for one more table. EF Core builds this model
 * once per context type and caches it, so every instance shares the same mapping, whatever options
 * it was given.
 */
using System;
using Microsoft.EntityFrameworkCore;
using DalvoNo.Setup;

namespace DalvoNo.Modules.CHIFA.Models;

/// <summary>
/// Unit of work over the tables mapped below. A DbContext is not thread-safe, so each instance
/// should be used by one thread at a time; every DbSet shares this instance's change tracker and
/// connection.
/// </summary>
public class ChifaOfficineContext : DbContext
{
    /// <summary>
    /// Leaves the options empty, so OnConfiguring finds IsConfigured false and builds the Npgsql
    /// connection itself for each instance created this way.
    /// </summary>
    public ChifaOfficineContext()
    {
    }

    /// <summary>
    /// Used when a caller or dependency injection supplies options. If those options already name a
    /// provider, OnConfiguring returns at once and neither the settings nor the configuration file
    /// is read.
    /// </summary>
    public ChifaOfficineContext(DbContextOptions<ChifaOfficineContext> options)
        : base(options)
    {
    }

    /// <summary>
    /// The sets are virtual so a test double or a derived context can override them; each one
    /// queries and saves through this context.
    /// </summary>
    public virtual DbSet<AttestationMc> AttestationMcs { get; set; }

    public virtual DbSet<Beneficiaire> Beneficiaires { get; set; }

    public virtual DbSet<Bordereau> Bordereaus { get; set; }

    public virtual DbSet<CarteChifa> CarteChifas { get; set; }

    public virtual DbSet<Centre> Centres { get; set; }

    public virtual DbSet<Cm> Cms { get; set; }

    public virtual DbSet<Condition> Conditions { get; set; }

    public virtual DbSet<Conditionnement> Conditionnements { get; set; }

    public virtual DbSet<DetailFact> DetailFacts { get; set; }

    public virtual DbSet<DetailFactCm> DetailFactCms { get; set; }

    public virtual DbSet<DroitAcce> DroitAcces { get; set; }

    public virtual DbSet<Facture> Factures { get; set; }

    public virtual DbSet<FactureCm> FactureCms { get; set; }

    public virtual DbSet<Forme> Formes { get; set; }

    /// <summary>
    /// ListeNoire, ListeNoire2, ListeNoireLight, Ln, MedicPpa, Morfine, ParametreCodeBarre and Temp
    /// are mapped with HasNoKey below. Their sets can be queried, but their rows cannot be added,
    /// changed or removed through SaveChanges.
    /// </summary>
    public virtual DbSet<ListeNoire> ListeNoires { get; set; }

    public virtual DbSet<ListeNoire2> ListeNoire2s { get; set; }

    public virtual DbSet<ListeNoireLight> ListeNoireLights { get; set; }

    public virtual DbSet<Ln> Lns { get; set; }

    public virtual DbSet<Logiciel> Logiciels { get; set; }

    public virtual DbSet<MedicPpa> MedicPpas { get; set; }

    public virtual DbSet<MedicSp> MedicSps { get; set; }

    public virtual DbSet<Medicament> Medicaments { get; set; }

    public virtual DbSet<Morfine> Morfines { get; set; }

    public virtual DbSet<MutualisteRadie> MutualisteRadies { get; set; }

    public virtual DbSet<Parametre> Parametres { get; set; }

    public virtual DbSet<ParametreCodeBarre> ParametreCodeBarres { get; set; }

    public virtual DbSet<Specialite> Specialites { get; set; }

    public virtual DbSet<Tarif> Tarifs { get; set; }

    public virtual DbSet<Temp> Temps { get; set; }

    public virtual DbSet<Token> Tokens { get; set; }

    public virtual DbSet<Utilisateur> Utilisateurs { get; set; }

    /// <summary>
    /// TypePosologie is configured in OnModelCreatingPartial, not in the main list of
    /// OnModelCreating.
    /// </summary>
    public virtual DbSet<TypePosologie> TypePosologies { get; set; }


    /// <summary>
    /// EF Core calls this for each new context instance before its first use, so the connection
    /// lookup below runs once per unconfigured instance and not once per application.
    /// </summary>
    protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
    {
        // Options from the second constructor already carry a provider; returning here keeps the
        // supplied connection from being replaced.
        if (optionsBuilder.IsConfigured)
            return;

        // First source is the string that ChifaConnection.Resolve derives from the loaded
        // settings. SettingsService.Load is called again for every unconfigured instance.
        var chifaConnection = DalvoNo.Modules.CHIFA.Services.ChifaConnection.Resolve(SettingsService.Load());
        // A null, empty or whitespace-only result means the settings gave nothing usable, so the
        // configuration file is tried next.
        if (string.IsNullOrWhiteSpace(chifaConnection))
        {
            // The ?. operator passes null to AppliquerSecret when there is no ChifaDB entry, so
            // whatever AppliquerSecret returns for null becomes the connection string.
            chifaConnection = DalvoNo.Modules.CHIFA.Services.ChifaConnection.AppliquerSecret(
                System.Configuration.ConfigurationManager.ConnectionStrings["ChifaDB"]?.ConnectionString);
        }

        // Registers Npgsql with the chosen string and adds an NpgsqlCaseInsensitiveLikeInterceptor
        // created fresh for this instance. LogTo sends every EF Core message at Information level
        // and above, including executed SQL, to a lambda that drops it, so EF Core writes no log
        // output here. Replace the empty lambda to see those messages.
        optionsBuilder
            .UseNpgsql(chifaConnection)
            .AddInterceptors(new DalvoNo.Infrastructure.Database.NpgsqlCaseInsensitiveLikeInterceptor())
            .LogTo(_ => { }, Microsoft.Extensions.Logging.LogLevel.Information);
    }

    /// <summary>
    /// Runs once per context type; EF Core caches the resulting model. Options passed to a
    /// constructor do not change the mapping, and each block below only describes tables, columns
    /// and keys.
    /// </summary>
    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // Records the dblink extension in the model, so migrations generated from it emit a CREATE
        // EXTENSION for dblink. Ordinary queries are unaffected.
        modelBuilder.HasPostgresExtension("dblink");

        modelBuilder.Entity<AttestationMc>(entity =>
        {
            // The order inside the anonymous object fixes the key column order. Find on
            // AttestationMcs takes NumAssure, RangAd and CodeCentre in that order. Two rows may
            // share any two of these values but not all three. HasName only names the primary key
            // constraint.
            entity.HasKey(e => new { e.NumAssure, e.RangAd, e.CodeCentre }).HasName("PK_ATTESTATION_MC");

            entity.ToTable("attestation_mc");

            // IsFixedLength with HasMaxLength(12) gives a character(12) column. A shorter value is
            // stored padded with spaces to 12 characters, and PostgreSQL rejects a longer one on
            // save.
            entity.Property(e => e.NumAssure)
                .IsFixedLength()
                .HasMaxLength(12)
                .HasColumnName("num_assure");
            entity.Property(e => e.RangAd)
                .IsFixedLength()
                .HasMaxLength(2)
                .HasColumnName("rang_ad");
            entity.Property(e => e.CodeCentre)
                .IsFixedLength()
                .HasMaxLength(5)
                .HasColumnName("code_centre");
            entity.Property(e => e.CodeMut)
                .IsFixedLength()
                .HasMaxLength(2)
                .HasColumnName("code_mut");
            entity.Property(e => e.DateDebut).HasColumnName("date_debut");
            entity.Property(e => e.DateFin).HasColumnName("date_fin");
            // With HasDefaultValueSql, EF leaves this column out of an INSERT while the property
            // still holds its CLR default. The database then fills in the fixed date from the SQL
            // expression, and EF reads that value back after SaveChanges.
            entity.Property(e => e.DateFinDroit)
                .HasDefaultValueSql("'1900-01-01'::date")
                .HasColumnName("date_fin_droit");
            entity.Property(e => e.DateFinMut).HasColumnName("date_fin_mut");
            // DateNais is fixed-length text of 8 characters, not a date type, so filtering and
            // sorting on it follow text rules.
            entity.Property(e => e.DateNais)
                .IsFixedLength()
                .HasMaxLength(8)
                .HasColumnName("date_nais");
            entity.Property(e => e.Mc).HasColumnName("mc");
            entity.Property(e => e.Nom)
                .HasMaxLength(30)
                .HasColumnName("nom");
            entity.Property(e => e.Prenom)
                .HasMaxLength(30)
                .HasColumnName("prenom");
            entity.Property(e => e.Sexe)
                .HasMaxLength(1)
                .HasColumnName("sexe");
            entity.Property(e => e.Taux).HasColumnName("taux");
        });

        modelBuilder.Entity<Beneficiaire>(entity =>
        {
            // This pair is also the principal key for the Facture relationship configured further
            // down. That relationship matches Facture.NumAssure and Facture.RangAd to these
            // columns in this order.
            entity.HasKey(e => new { e.NumAssure, e.RangAd }).HasName("PK_BENEFICIAIRE");

            entity.ToTable("beneficiaire");

            // Unlike in attestation_mc, these key columns are variable-length (no IsFixedLength),
            // so values are stored without padding.
            entity.Property(e => e.NumAssure)
                .HasMaxLength(12)
                .HasColumnName("num_assure");
            entity.Property(e => e.RangAd)
                .HasMaxLength(2)
                .HasColumnName("rang_ad");
            entity.Property(e => e.Nom)
                .HasMaxLength(25)
                .HasColumnName("nom");
            entity.Property(e => e.Prenom)
                .HasMaxLength(25)
                .HasColumnName("prenom");
        });

        modelBuilder.Entity<Bordereau>(entity =>
        {
            // IdBord is the primary key, but the Facture and FactureCm relationships point at
            // NumBord through HasPrincipalKey. That makes NumBord an alternate key, and EF refuses
            // to change it on a tracked Bordereau.
            entity.HasKey(e => e.IdBord).HasName("PK_BORDEREAU");

            entity.ToTable("bordereau");

            // Unique index UN_BORDEREAU on NumBord. A second row with the same NumBord fails in
            // the database, so each NumBord held by a Facture or FactureCm resolves to exactly one
            // Bordereau.
            entity.HasIndex(e => e.NumBord, "UN_BORDEREAU").IsUnique();

            entity.Property(e => e.IdBord).HasColumnName("id_bord");
            entity.Property(e => e.CodeCentre)
                .HasMaxLength(5)
                .HasColumnName("code_centre");
            entity.Property(e => e.Duplicata).HasColumnName("duplicata");
            entity.Property(e => e.DateOuverture).HasColumnName("date_ouverture");
            entity.Property(e => e.DateCloture).HasColumnName("date_cloture");
            entity.Property(e => e.Etat)
                .HasMaxLength(1)
                .HasColumnName("etat");
            entity.Property(e => e.IdUserCloture).HasColumnName("id_user_cloture");
            // numeric(10,2) allows at most eight digits before the point and two after. For
            // example, 12345678.99 fits, while 123456789.00 is rejected. The SQL default of 0
            // applies when the property is left at its CLR default.
            entity.Property(e => e.MontVir)
                .HasPrecision(10, 2)
                .HasDefaultValueSql("0")
                .HasColumnName("mont_vir");
            // Six characters at most; this is the value that invoices copy into their own NumBord
            // to link to this row.
            entity.Property(e => e.NumBord)
                .HasMaxLength(6)
                .HasColumnName("num_bord");
            entity.Property(e => e.PosteCloture)
                .HasMaxLength(100)
                .HasColumnName("poste_cloture");
        });

        modelBuilder.Entity<CarteChifa>(entity =>
        {
            // NumSerie is the key, and ValueGeneratedNever means EF never expects the database to
            // produce it. The caller must set it before adding a CarteChifa, and a duplicate
            // NumSerie fails on save.
            entity.HasKey(e => e.NumSerie).HasName("CARTE_CHIFA_PK");

            entity.ToTable("carte_chifa");

            entity.Property(e => e.NumSerie)
                .ValueGeneratedNever()
                .HasColumnName("num_serie");
            // Stored as PostgreSQL json, which keeps the input text exactly as given rather than
            // in the parsed jsonb form.
            entity.Property(e => e.Data)
                .HasColumnType("json")
                .HasColumnName("data");
            // timestamp without time zone stores no offset, so the stored clock time is whatever
            // the writer supplies. Every reader has to assume the same time zone.
            entity.Property(e => e.DateInsert)
                .HasColumnType("timestamp without time zone")
                .HasColumnName("date_insert");
            entity.Property(e => e.NumAssure)
                .HasMaxLength(12)
                .HasColumnName("num_assure");
        });

        modelBuilder.Entity<Centre>(entity =>
        {
            // Centre rows are the principal side of the CodeCentre links from Facture
            // (FK2_FACTURE) and FactureCm (FK2_FACTURE_CM).
            entity.HasKey(e => e.CodeCentre).HasName("PK_CENTRE");

            entity.ToTable("centre");

            entity.Property(e => e.CodeCentre)
                .HasMaxLength(5)
                .HasColumnName("code_centre");
            entity.Property(e => e.Adresse)
                .HasMaxLength(30)
                .HasColumnName("adresse");
            entity.Property(e => e.Nom)
                .HasMaxLength(30)
                .HasColumnName("nom");
            // This NumBord is a plain column; no relationship to bordereau is configured on it.
            entity.Property(e => e.NumBord)
                .HasMaxLength(6)
                .HasColumnName("num_bord");
        });

        modelBuilder.Entity<Cm>(entity =>
        {
            // Three-part key: the same RefCm may appear with several NumFact or NumAssure values,
            // and only the full triple must be unique. No relationship is configured for Cm in
            // this model.
            entity.HasKey(e => new { e.RefCm, e.NumFact, e.NumAssure }).HasName("PK_CM");

            entity.ToTable("cm");

            entity.Property(e => e.RefCm)
                .HasMaxLength(18)
                .HasColumnName("ref_cm");
            entity.Property(e => e.NumFact)
                .HasMaxLength(8)
                .HasColumnName("num_fact");
            entity.Property(e => e.NumAssure)
                .HasMaxLength(12)
                .HasColumnName("num_assure");
            entity.Property(e => e.DateCm).HasColumnName("date_cm");
        });

        modelBuilder.Entity<Condition>(entity =>
        {
            // Key of Code plus Nature, so each Code can carry one row per Nature.
            entity.HasKey(e => new { e.Code, e.Nature }).HasName("PK_CONDITION");

            entity.ToTable("condition");

            entity.Property(e => e.Code)
                .HasMaxLength(10)
                .HasColumnName("code");
            entity.Property(e => e.Nature)
                .HasMaxLength(5)
                .HasColumnName("nature");
            // Oper1, Oper2, Val1 and Val2 are text of at most 2 and 10 characters. Nothing in this
            // mapping constrains what they contain.
            entity.Property(e => e.Oper1)
                .HasMaxLength(2)
                .HasColumnName("oper1");
            entity.Property(e => e.Oper2)
                .HasMaxLength(2)
                .HasColumnName("oper2");
            entity.Property(e => e.Val1)
                .HasMaxLength(10)
                .HasColumnName("val1");
            entity.Property(e => e.Val2)
                .HasMaxLength(10)
                .HasColumnName("val2");
        });

        modelBuilder.Entity<Conditionnement>(entity =>
        {
            // Both columns form the key, so the same Condit may repeat with different Nombre
            // values, but each pair must be unique.
            entity.HasKey(e => new { e.Condit, e.Nombre }).HasName("PK_CONDITIONNEMENT");

            entity.ToTable("conditionnement");

            entity.Property(e => e.Condit)
                .HasMaxLength(20)
                .HasColumnName("condit");
            entity.Property(e => e.Nombre).HasColumnName("nombre");
        });

        modelBuilder.Entity<DetailFact>(entity =>
        {
            // Ppa is part of the key, so one invoice can hold the same NumEnr twice when the
            // prices differ, for example (NumFact, NumEnr, 120.00) and (NumFact, NumEnr, 135.50).
            // Because Ppa is a key value, EF will not let it change on a tracked line.
            entity.HasKey(e => new { e.NumFact, e.NumEnr, e.Ppa }).HasName("PK_DETAIL_FACT");

            entity.ToTable("detail_fact");

            entity.Property(e => e.NumFact)
                .HasMaxLength(8)
                .HasColumnName("num_fact");
            entity.Property(e => e.NumEnr)
                .HasMaxLength(5)
                .HasColumnName("num_enr");
            // numeric(8,2) holds values up to 999999.99. In the key, 120.5 and 120.50 are the same
            // value.
            entity.Property(e => e.Ppa)
                .HasPrecision(8, 2)
                .HasColumnName("ppa");
            entity.Property(e => e.ApplicTr).HasColumnName("applic_tr");
            // Precision 3 with no scale allows whole numbers up to 999. PostgreSQL rounds a
            // fractional value to an integer when storing it in this numeric column, and the same
            // holds for MajSub and Qte below.
            entity.Property(e => e.DureeTrait)
                .HasPrecision(3)
                .HasColumnName("duree_trait");
            entity.Property(e => e.InfTr).HasColumnName("inf_tr");
            entity.Property(e => e.Local).HasColumnName("local");
            entity.Property(e => e.MajLocal)
                .HasPrecision(8, 2)
                .HasColumnName("maj_local");
            entity.Property(e => e.MajSub)
                .HasPrecision(3)
                .HasColumnName("maj_sub");
            entity.Property(e => e.Medic).HasColumnName("medic");
            entity.Property(e => e.Mont)
                .HasPrecision(8, 2)
                .HasColumnName("mont");
            entity.Property(e => e.MontAs)
                .HasPrecision(8, 2)
                .HasColumnName("mont_as");
            entity.Property(e => e.MontPharm)
                .HasPrecision(8, 2)
                .HasColumnName("mont_pharm");
            entity.Property(e => e.NumEnrPrescrit)
                .HasMaxLength(5)
                .HasColumnName("num_enr_prescrit");
            entity.Property(e => e.NumLot)
                .HasMaxLength(6)
                .HasColumnName("num_lot");
            entity.Property(e => e.Posologie)
                .HasMaxLength(50)
                .HasColumnName("posologie");
            entity.Property(e => e.Qte)
                .HasPrecision(3)
                .HasColumnName("qte");
            entity.Property(e => e.Remboursable).HasColumnName("remboursable");
            // numeric(9,2) is one digit wider than the other amounts of this line, so values up to
            // 9999999.99 fit.
            entity.Property(e => e.TarifRef)
                .HasPrecision(9, 2)
                .HasColumnName("tarif_ref");
            entity.Property(e => e.Ts).HasColumnName("ts");

            // Each line belongs to the Facture with the same NumFact (FK1_DETAIL_FACT).
            // ClientSetNull adds no database cascade, so deleting a Facture does not delete its
            // lines. Since NumFact is part of the line's key and cannot become null, the lines
            // have to be removed before their Facture.
            entity.HasOne(d => d.NumFactNavigation).WithMany(p => p.DetailFacts)
                .HasForeignKey(d => d.NumFact)
                .OnDelete(DeleteBehavior.ClientSetNull)
                .HasConstraintName("FK1_DETAIL_FACT");

            // Links NumEnr to the Medicament key. With no OnDelete given, convention uses Cascade,
            // because NumEnr is a key column and never null. Removing a Medicament also removes
            // the detail lines EF tracks for it, and a constraint built from this model cascades
            // as well.
            entity.HasOne(d => d.MedicamentNavigation).WithMany(p => p.DetailFactNavigation)
                .HasForeignKey(d => d.NumEnr);
        });

        modelBuilder.Entity<DetailFactCm>(entity =>
        {
            // Same key shape as detail_fact, but this block configures no relationship for
            // DetailFactCm.
            entity.HasKey(e => new { e.NumFact, e.NumEnr, e.Ppa }).HasName("PK_DETAIL_FACT_CM");

            entity.ToTable("detail_fact_cm");

            entity.Property(e => e.NumFact)
                .HasMaxLength(8)
                .HasColumnName("num_fact");
            entity.Property(e => e.NumEnr)
                .HasMaxLength(5)
                .HasColumnName("num_enr");
            entity.Property(e => e.Ppa)
                .HasPrecision(8, 2)
                .HasColumnName("ppa");
            entity.Property(e => e.ApplicTr).HasColumnName("applic_tr");
            entity.Property(e => e.DecisionCm)
                .HasMaxLength(40)
                .HasColumnName("decision_cm");
            entity.Property(e => e.DureeTrait)
                .HasPrecision(3)
                .HasColumnName("duree_trait");
            entity.Property(e => e.InfTr).HasColumnName("inf_tr");
            entity.Property(e => e.Local).HasColumnName("local");
            // Unlike in detail_fact, MajLocal, MontAs, MontPharm, QteAccord and QteRej carry a SQL
            // default of 0. That default is applied on INSERT when the property is left at its CLR
            // default.
            entity.Property(e => e.MajLocal)
                .HasDefaultValueSql("0")
                .HasPrecision(8, 2)
                .HasColumnName("maj_local");
            entity.Property(e => e.MajSub)
                .HasPrecision(3)
                .HasColumnName("maj_sub");
            entity.Property(e => e.Medic).HasColumnName("medic");
            entity.Property(e => e.Mont)
                .HasPrecision(8, 2)
                .HasColumnName("mont");
            entity.Property(e => e.MontAs)
                .HasPrecision(8, 2)
                .HasDefaultValueSql("0")
                .HasColumnName("mont_as");
            entity.Property(e => e.MontPharm)
                .HasPrecision(8, 2)
                .HasDefaultValueSql("0")
                .HasColumnName("mont_pharm");
            entity.Property(e => e.NumEnrPrescrit)
                .HasMaxLength(5)
                .HasColumnName("num_enr_prescrit");
            entity.Property(e => e.NumLot)
                .HasMaxLength(6)
                .HasColumnName("num_lot");
            entity.Property(e => e.Posologie)
                .HasMaxLength(50)
                .HasColumnName("posologie");
            entity.Property(e => e.Qte)
                .HasPrecision(3)
                .HasColumnName("qte");
            // QteAccord and QteRej each hold at most three whole digits. Nothing here ties their
            // values to Qte.
            entity.Property(e => e.QteAccord)
                .HasPrecision(3)
                .HasDefaultValueSql("0")
                .HasColumnName("qte_accord");
            entity.Property(e => e.QteRej)
                .HasPrecision(3)
                .HasDefaultValueSql("0")
                .HasColumnName("qte_rej");
            entity.Property(e => e.Remboursable).HasColumnName("remboursable");
            entity.Property(e => e.TarifRef)
                .HasPrecision(9, 2)
                .HasColumnName("tarif_ref");
            entity.Property(e => e.Ts).HasColumnName("ts");
       });

        modelBuilder.Entity<DroitAcce>(entity =>
        {
            // One row per user and Composant, with Activer as the flag stored for that pair. The
            // same Composant text may appear for many users.
            entity.HasKey(e => new { e.IdUser, e.Composant }).HasName("PK_DROIT_ACCES");

            entity.ToTable("droit_acces");

            entity.Property(e => e.IdUser).HasColumnName("id_user");
            entity.Property(e => e.Composant)
                .HasMaxLength(100)
                .HasColumnName("composant");
            entity.Property(e => e.Activer).HasColumnName("activer");

            // IdUser must match a Utilisateur (FK_UTILISATEUR). ClientSetNull creates no cascade,
            // and IdUser is part of this key, so a user's rows here need removing before the user
            // can be deleted.
            entity.HasOne(d => d.IdUserNavigation).WithMany(p => p.DroitAcces)
                .HasForeignKey(d => d.IdUser)
                .OnDelete(DeleteBehavior.ClientSetNull)
                .HasConstraintName("FK_UTILISATEUR");
        });

        modelBuilder.Entity<Facture>(entity =>
        {
            // NumFact, up to 8 characters, is the key that DetailFact.NumFact refers to. It cannot
            // be changed on a tracked Facture.
            entity.HasKey(e => e.NumFact).HasName("PK_FACTURE");

            entity.ToTable("facture");

            entity.Property(e => e.NumFact)
                .HasMaxLength(8)
                .HasColumnName("num_fact");
            entity.Property(e => e.AdresseIp)
                .HasMaxLength(15)
                .HasColumnName("adresse_ip");
            entity.Property(e => e.CodeAffect)
                .HasMaxLength(2)
                .HasColumnName("code_affect");
            entity.Property(e => e.CodeCentre)
                .HasMaxLength(5)
                .HasColumnName("code_centre");
            // CodeCentreAs is character(5) while CodeCentre is varchar(5). A code shorter than
            // five characters therefore reads back space-padded in CodeCentreAs only, and
            // comparisons between the two need that in mind.
            entity.Property(e => e.CodeCentreAs)
                .IsFixedLength()
                .HasMaxLength(5)
                .HasColumnName("code_centre_as");
            entity.Property(e => e.CodeCovid)
                .HasMaxLength(20)
                .HasColumnName("code_covid");
            entity.Property(e => e.CodeMut)
                .HasMaxLength(2)
                .HasColumnName("code_mut");
            entity.Property(e => e.CodeSp)
                .HasMaxLength(2)
                .HasColumnName("code_sp");
            entity.Property(e => e.Conv)
                .HasMaxLength(1)
                .HasColumnName("conv");
            // DateEnvoiSms, DateFact and DateSynchro are timestamp without time zone, so no offset
            // is stored with them.
            entity.Property(e => e.DateEnvoiSms)
                .HasColumnType("timestamp without time zone")
                .HasColumnName("date_envoi_sms");
            entity.Property(e => e.DateFact)
                .HasColumnType("timestamp without time zone")
                .HasColumnName("date_fact");
            entity.Property(e => e.DateFinDroit).HasColumnName("date_fin_droit");
            entity.Property(e => e.DateFinDroitBenef).HasColumnName("date_fin_droit_benef");
            // When DateFinMut is left at its CLR default, the database fills it with the fixed
            // date in this SQL expression. A new row therefore carries that date rather than null.
            entity.Property(e => e.DateFinMut)
                .HasDefaultValueSql("'1900-01-01'::date")
                .HasColumnName("date_fin_mut");
            entity.Property(e => e.DateSoin).HasColumnName("date_soin");
            entity.Property(e => e.DateSynchro)
                .HasColumnType("timestamp without time zone")
                .HasColumnName("date_synchro");
            entity.Property(e => e.Etat)
                .HasMaxLength(1)
                .HasColumnName("etat");
            // FactXml and Signature use the PostgreSQL xml type, which rejects text that is not
            // well-formed XML when it is written.
            entity.Property(e => e.FactXml)
                .HasColumnType("xml")
                .HasColumnName("fact_xml");
            entity.Property(e => e.IdUser).HasColumnName("id_user");
            entity.Property(e => e.MontAs)
                .HasPrecision(10, 2)
                .HasColumnName("mont_as");
            // numeric(11,2) holds values up to 999999999.99. MontMaj uses the same size, one digit
            // wider than MontAs, MontMut and MontOff.
            entity.Property(e => e.MontFact)
                .HasPrecision(11, 2)
                .HasColumnName("mont_fact");
            entity.Property(e => e.MontMaj)
                .HasPrecision(11, 2)
                .HasColumnName("mont_maj");
            // numeric(4,2) holds at most 99.99: 5.00 fits, 100.00 is rejected.
            entity.Property(e => e.MontMajFae)
                .HasPrecision(4, 2)
                .HasColumnName("mont_maj_fae");
            // MontMut gets 0 from the database when left at its CLR default; MontOff and MontAs
            // have no default.
            entity.Property(e => e.MontMut)
                .HasDefaultValueSql("0")
                .HasPrecision(10, 2)
                .HasColumnName("mont_mut");
            entity.Property(e => e.MontOff)
                .HasPrecision(10, 2)
                .HasColumnName("mont_off");
            entity.Property(e => e.MotifMed)
                .HasMaxLength(16)
                .HasColumnName("motif_med");
            // NatRemb is text, yet its SQL default is the number 0, which PostgreSQL casts to
            // text. An insert that leaves the property null therefore stores the one-character
            // string 0.
            entity.Property(e => e.NatRemb)
                .HasMaxLength(1)
                .HasDefaultValueSql("0")
                .HasColumnName("nat_remb");
            entity.Property(e => e.NomPc)
                .HasMaxLength(30)
                .HasColumnName("nom_pc");
            entity.Property(e => e.NumAssure)
                .HasMaxLength(12)
                .HasColumnName("num_assure");
            entity.Property(e => e.NumBord)
                .HasMaxLength(6)
                .HasColumnName("num_bord");
            entity.Property(e => e.NumSerie).HasColumnName("num_serie");
            entity.Property(e => e.Obs)
                .HasMaxLength(255)
                .HasColumnName("obs");
            entity.Property(e => e.Prescripteur)
                .HasMaxLength(50)
                .HasColumnName("prescripteur");
            entity.Property(e => e.RangAd)
                .HasMaxLength(2)
                .HasColumnName("rang_ad");
            entity.Property(e => e.Risque)
                .HasMaxLength(1)
                .HasColumnName("risque");
            entity.Property(e => e.Signature)
                .HasColumnType("xml")
                .HasColumnName("signature");
            entity.Property(e => e.StatutFact)
                .HasMaxLength(1)
                .HasColumnName("statut_fact");
            entity.Property(e => e.Taux)
                .HasMaxLength(1)
                .HasColumnName("taux");
            entity.Property(e => e.Tp)
                .HasMaxLength(1)
                .HasColumnName("tp");
            entity.Property(e => e.TypeConsult)
                .HasMaxLength(2)
                .HasColumnName("type_consult");
            entity.Property(e => e.TypeMaj).HasColumnName("type_maj");
            entity.Property(e => e.TypeOrd)
                .HasMaxLength(1)
                .HasColumnName("type_ord");
            entity.Property(e => e.TypeSignature)
                .HasMaxLength(1)
                .HasColumnName("type_signature");
            entity.Property(e => e.VerifFact)
                .HasMaxLength(1)
                .HasColumnName("verif_fact");
            entity.Property(e => e.Verifcms)
                .HasMaxLength(1)
                .HasColumnName("verifcms");
            entity.Property(e => e.Version)
                .HasMaxLength(10)
                .HasColumnName("version");

            // Composite foreign key given by property names; the array order must match
            // Beneficiaire's key order (NumAssure, RangAd). No constraint name or delete behaviour
            // is set, so EF conventions decide both.
            entity.HasOne(d => d.Beneficiaire).WithMany(b => b.Factures)
                .HasForeignKey(new[] { "NumAssure", "RangAd" });

            // A non-null CodeCentre must match an existing Centre.CodeCentre (FK2_FACTURE).
            entity.HasOne(d => d.CodeCentreNavigation).WithMany(p => p.Factures)
                .HasForeignKey(d => d.CodeCentre)
                .HasConstraintName("FK2_FACTURE");

            // Targets Bordereau.NumBord instead of the primary key IdBord. HasPrincipalKey is what
            // selects that column, and it also makes NumBord an alternate key on Bordereau.
            entity.HasOne(d => d.NumBordNavigation).WithMany(p => p.Factures)
                .HasPrincipalKey(p => p.NumBord)
                .HasForeignKey(d => d.NumBord)
                .HasConstraintName("FK1_FACTURE");
        });

        modelBuilder.Entity<FactureCm>(entity =>
        {
            // Shares most of facture's columns but also has DateCm, DecisionCm, MotifCm, Notif,
            // RefCm and TypeEnvoiCm. It lacks fact_xml, signature, adresse_ip, date_envoi_sms,
            // date_synchro, nom_pc, obs and version. A change to a shared column may need making
            // in both blocks.
            entity.HasKey(e => e.NumFact).HasName("PK_FACTURE_CM");

            entity.ToTable("facture_cm");

            entity.Property(e => e.NumFact)
                .HasMaxLength(8)
                .HasColumnName("num_fact");
            entity.Property(e => e.CodeAffect)
                .HasMaxLength(2)
                .HasColumnName("code_affect");
            entity.Property(e => e.CodeCentre)
                .HasMaxLength(5)
                .HasColumnName("code_centre");
            entity.Property(e => e.CodeCentreAs)
                .IsFixedLength()
                .HasMaxLength(5)
                .HasColumnName("code_centre_as");
            entity.Property(e => e.CodeCovid)
                .HasMaxLength(20)
                .HasColumnName("code_covid");
            entity.Property(e => e.CodeMut)
                .HasMaxLength(2)
                .HasColumnName("code_mut");
            entity.Property(e => e.CodeSp)
                .HasMaxLength(2)
                .HasColumnName("code_sp");
            entity.Property(e => e.Conv)
                .HasMaxLength(1)
                .HasColumnName("conv");
            entity.Property(e => e.DateCm).HasColumnName("date_cm");
            entity.Property(e => e.DateFact)
                .HasColumnType("timestamp without time zone")
                .HasColumnName("date_fact");
            entity.Property(e => e.DateFinDroit).HasColumnName("date_fin_droit");
            entity.Property(e => e.DateFinDroitBenef).HasColumnName("date_fin_droit_benef");
            entity.Property(e => e.DateFinMut)
                .HasDefaultValueSql("'1900-01-01'::date")
                .HasColumnName("date_fin_mut");
            entity.Property(e => e.DateSoin).HasColumnName("date_soin");
            // DecisionCm has no length limit here, unlike the 40-character column of the same name
            // in detail_fact_cm.
            entity.Property(e => e.DecisionCm).HasColumnName("decision_cm");
            entity.Property(e => e.Etat)
                .HasMaxLength(1)
                .HasColumnName("etat");
            entity.Property(e => e.IdUser).HasColumnName("id_user");
            entity.Property(e => e.MontAs)
                .HasPrecision(10, 2)
                .HasColumnName("mont_as");
            entity.Property(e => e.MontFact)
                .HasPrecision(11, 2)
                .HasColumnName("mont_fact");
            entity.Property(e => e.MontMaj)
                .HasPrecision(11, 2)
                .HasColumnName("mont_maj");
            entity.Property(e => e.MontMajFae)
                .HasPrecision(4, 2)
                .HasColumnName("mont_maj_fae");
            // Unlike in facture, MontMut and NatRemb have no SQL default here, so an insert stores
            // whatever the entity holds, null included.
            entity.Property(e => e.MontMut)
                .HasPrecision(10, 2)
                .HasColumnName("mont_mut");
            entity.Property(e => e.MontOff)
                .HasPrecision(10, 2)
                .HasColumnName("mont_off");
            entity.Property(e => e.MotifCm)
                .HasMaxLength(100)
                .HasColumnName("motif_cm");
            entity.Property(e => e.MotifMed)
                .HasMaxLength(16)
                .HasColumnName("motif_med");
            entity.Property(e => e.NatRemb)
                .HasMaxLength(1)
                .HasColumnName("nat_remb");
            entity.Property(e => e.Notif)
                .HasMaxLength(1)
                .HasColumnName("notif");
            entity.Property(e => e.NumAssure)
                .HasMaxLength(12)
                .HasColumnName("num_assure");
            entity.Property(e => e.NumBord)
                .HasMaxLength(6)
                .HasColumnName("num_bord");
            entity.Property(e => e.NumSerie).HasColumnName("num_serie");
            entity.Property(e => e.Prescripteur)
                .HasMaxLength(50)
                .HasColumnName("prescripteur");
            entity.Property(e => e.RangAd)
                .HasMaxLength(2)
                .HasColumnName("rang_ad");
            entity.Property(e => e.RefCm)
                .HasMaxLength(18)
                .HasColumnName("ref_cm");
            entity.Property(e => e.Risque)
                .HasMaxLength(1)
                .HasColumnName("risque");
            entity.Property(e => e.StatutFact)
                .HasMaxLength(1)
                .HasColumnName("statut_fact");
            entity.Property(e => e.Taux)
                .HasMaxLength(1)
                .HasColumnName("taux");
            entity.Property(e => e.Tp)
                .HasMaxLength(1)
                .HasColumnName("tp");
            entity.Property(e => e.TypeConsult)
                .HasMaxLength(2)
                .HasColumnName("type_consult");
            entity.Property(e => e.TypeEnvoiCm).HasColumnName("type_envoi_cm");
            entity.Property(e => e.TypeMaj).HasColumnName("type_maj");
            entity.Property(e => e.TypeOrd)
                .HasMaxLength(1)
                .HasColumnName("type_ord");
            entity.Property(e => e.TypeSignature)
                .HasMaxLength(1)
                .HasColumnName("type_signature");
            entity.Property(e => e.VerifFact)
                .HasMaxLength(1)
                .HasColumnName("verif_fact");
            entity.Property(e => e.Verifcms)
                .HasMaxLength(1)
                .HasColumnName("verifcms");

            // Same centre link as Facture, under its own constraint name FK2_FACTURE_CM.
            entity.HasOne(d => d.CodeCentreNavigation).WithMany(p => p.FactureCms)
                .HasForeignKey(d => d.CodeCentre)
                .HasConstraintName("FK2_FACTURE_CM");

            // Same NumBord link as Facture, to Bordereau's alternate key. No link to Beneficiaire
            // is configured for FactureCm.
            entity.HasOne(d => d.NumBordNavigation).WithMany(p => p.FactureCms)
                .HasPrincipalKey(p => p.NumBord)
                .HasForeignKey(d => d.NumBord)
                .HasConstraintName("FK1_FACTURE_CM");
        });

        modelBuilder.Entity<Forme>(entity =>
        {
            // CodeForme, up to 3 characters, is the key that Medicament.CodeForme refers to.
            entity.HasKey(e => e.CodeForme).HasName("PK_FORME");

            entity.ToTable("forme");

            entity.Property(e => e.CodeForme)
                .HasMaxLength(3)
                .HasColumnName("code_forme");
            entity.Property(e => e.Libelle)
                .HasMaxLength(50)
                .HasColumnName("libelle");
            entity.Property(e => e.LibelleCourt)
                .HasMaxLength(20)
                .HasColumnName("libelle_court");
            entity.Property(e => e.Posologie)
                .HasMaxLength(50)
                .HasColumnName("posologie");
        });

        modelBuilder.Entity<ListeNoire>(entity =>
        {
            // Keyless: EF only reads this table, and rows are added or removed through SQL alone.
            // Results are not tracked, so two identical rows come back as two separate objects.
            entity.HasNoKey().ToTable("liste_noire");

            entity.Property(e => e.NumSerie).HasColumnName("num_serie");
        });

        modelBuilder.Entity<ListeNoire2>(entity =>
        {
            entity.HasNoKey().ToTable("liste_noire2");

            entity.Property(e => e.Benef)
                .HasMaxLength(15)
                .HasColumnName("benef");
            entity.Property(e => e.Col)
                .HasMaxLength(10)
                .HasColumnName("col");
            // DateInsert and DateMiseLn are text of up to 8 characters, not dates, so filtering
            // and ordering on them follow text rules.
            entity.Property(e => e.DateInsert)
                .HasMaxLength(8)
                .HasColumnName("date_insert");
            entity.Property(e => e.DateMiseLn)
                .HasMaxLength(8)
                .HasColumnName("date_mise_ln");
            entity.Property(e => e.Motif)
                .HasMaxLength(50)
                .HasColumnName("motif");
            entity.Property(e => e.NumSerie)
                .HasMaxLength(16)
                .HasColumnName("num_serie");
            entity.Property(e => e.Statut)
                .HasMaxLength(2)
                .HasColumnName("statut");
        });

        modelBuilder.Entity<ListeNoireLight>(entity =>
        {
            // Keyless, like liste_noire; NumSerie here has a 16-character limit, while
            // ListeNoire.NumSerie has no length configured.
            entity.HasNoKey().ToTable("liste_noire_light");

            entity.Property(e => e.DateLn)
                .HasMaxLength(8)
                .HasColumnName("date_ln");
            entity.Property(e => e.NumSerie)
                .HasMaxLength(16)
                .HasColumnName("num_serie");
            entity.Property(e => e.Oper)
                .HasMaxLength(1)
                .HasColumnName("oper");
        });

        modelBuilder.Entity<Ln>(entity =>
        {
            // Keyless, with a single NumSerie column of up to 16 characters.
            entity.HasNoKey().ToTable("ln");

            entity.Property(e => e.NumSerie)
                .HasMaxLength(16)
                .HasColumnName("num_serie");
        });

        modelBuilder.Entity<Logiciel>(entity =>
        {
            // Version is the key and is never generated, so the caller supplies it. App has no
            // length or type set here.
            entity.HasKey(e => e.Version).HasName("LOGICIEL_PK");

            entity.ToTable("logiciel");

            entity.Property(e => e.Version)
                .ValueGeneratedNever()
                .HasColumnName("version");
            entity.Property(e => e.App).HasColumnName("app");
        });

        modelBuilder.Entity<MedicPpa>(entity =>
        {
            // Without a key, several rows may share NumEnr and Ppa with different DateDebut and
            // DateFin. EF can read these rows but cannot update them.
            entity.HasNoKey().ToTable("medic_ppa");

            entity.Property(e => e.DateDebut).HasColumnName("date_debut");
            entity.Property(e => e.DateFin).HasColumnName("date_fin");
            entity.Property(e => e.NumEnr)
                .HasMaxLength(5)
                .HasColumnName("num_enr");
            entity.Property(e => e.Ppa)
                .HasPrecision(9, 2)
                .HasColumnName("ppa");
        });

        modelBuilder.Entity<MedicSp>(entity =>
        {
            // One row per pair of NumEnr and CodeSp.
            entity.HasKey(e => new { e.NumEnr, e.CodeSp }).HasName("PK_MEDIC_SP");

            entity.ToTable("medic_sp");

            entity.Property(e => e.NumEnr)
                .HasMaxLength(5)
                .HasColumnName("num_enr");
            entity.Property(e => e.CodeSp)
                .HasMaxLength(2)
                .HasColumnName("code_sp");
        });

        modelBuilder.Entity<Medicament>(entity =>
        {
            // NumEnr is the key that DetailFact.NumEnr refers to; EF refuses to change it on a
            // tracked Medicament.
            entity.HasKey(e => e.NumEnr).HasName("PK_MEDICAMENT");

            entity.ToTable("medicament");

            entity.Property(e => e.NumEnr)
                .HasMaxLength(5)
                .HasColumnName("num_enr");
            entity.Property(e => e.Cm)
                .HasMaxLength(1)
                .HasColumnName("cm");
            entity.Property(e => e.CodeDci)
                .HasMaxLength(6)
                .HasColumnName("code_dci");
            entity.Property(e => e.CodeForme)
                .HasMaxLength(3)
                .HasColumnName("code_forme");
            entity.Property(e => e.CodeMedic)
                .HasMaxLength(11)
                .HasColumnName("code_medic");
            entity.Property(e => e.CodeSp)
                .HasMaxLength(2)
                .HasColumnName("code_sp");
            entity.Property(e => e.Conditionnement)
                .HasMaxLength(20)
                .HasColumnName("conditionnement");
            entity.Property(e => e.Convention)
                .HasMaxLength(1)
                .HasColumnName("convention");
            // DateArretRemboursement, DateDecision, DateRemboursement and DateTr are text of up to
            // 10 characters. Comparisons and ordering on them follow text rules, not calendar
            // rules.
            entity.Property(e => e.DateArretRemboursement)
                .HasMaxLength(10)
                .HasColumnName("date_arret_remboursement");
            entity.Property(e => e.DateDecision)
                .HasMaxLength(10)
                .HasColumnName("date_decision");
            entity.Property(e => e.DateRemboursement)
                .HasMaxLength(10)
                .HasColumnName("date_remboursement");
            entity.Property(e => e.DateTr)
                .HasMaxLength(10)
                .HasColumnName("date_tr");
            entity.Property(e => e.Dosage)
                .HasMaxLength(30)
                .HasColumnName("dosage");
            entity.Property(e => e.Generic)
                .HasMaxLength(1)
                .HasColumnName("generic");
            entity.Property(e => e.Hopital)
                .HasMaxLength(1)
                .HasColumnName("hopital");
            entity.Property(e => e.InfTr)
                .HasMaxLength(1)
                .HasColumnName("inf_tr");
            entity.Property(e => e.Laboratoire)
                .HasMaxLength(25)
                .HasColumnName("laboratoire");
            entity.Property(e => e.Medic)
                .HasMaxLength(1)
                .HasColumnName("medic");
            entity.Property(e => e.NomCom)
                .HasMaxLength(50)
                .HasColumnName("nom_com");
            entity.Property(e => e.NomDci)
                .HasMaxLength(60)
                .HasColumnName("nom_dci");
            entity.Property(e => e.Observation)
                .HasMaxLength(1000)
                .HasColumnName("observation");
            entity.Property(e => e.Officine)
                .HasMaxLength(1)
                .HasColumnName("officine");
            entity.Property(e => e.Pays)
                .HasMaxLength(20)
                .HasColumnName("pays");
            entity.Property(e => e.Remboursable)
                .HasMaxLength(1)
                .HasColumnName("remboursable");
            entity.Property(e => e.SecteurSanitaire)
                .HasMaxLength(1)
                .HasColumnName("secteur_sanitaire");
            entity.Property(e => e.Tableau)
                .HasMaxLength(1)
                .HasColumnName("tableau");
            // numeric(11,2) holds values up to 999999999.99. A value above 9999999.99 fits here
            // but not in the numeric(9,2) tarif_ref of the detail lines.
            entity.Property(e => e.TarifRef)
                .HasPrecision(11, 2)
                .HasColumnName("tarif_ref");
            // Precision 3 with no scale: whole numbers up to 999.
            entity.Property(e => e.Taux)
                .HasPrecision(3)
                .HasColumnName("taux");
            entity.Property(e => e.Unite)
                .HasMaxLength(20)
                .HasColumnName("unite");

            // Links CodeForme to Forme.CodeForme. No constraint name or delete behaviour is set,
            // so conventions decide them.
            entity.HasOne(d => d.Forme).WithMany(p => p.Medicaments)
                .HasForeignKey(d => d.CodeForme);
        });

        modelBuilder.Entity<Morfine>(entity =>
        {
            // Keyless and query-only, with NumSerie allowed up to 25 characters.
            entity.HasNoKey().ToTable("morfine");

            entity.Property(e => e.NumSerie)
                .HasMaxLength(25)
                .HasColumnName("num_serie");
        });

        modelBuilder.Entity<MutualisteRadie>(entity =>
        {
            // A NumAssure may appear once per CodeMut.
            entity.HasKey(e => new { e.NumAssure, e.CodeMut }).HasName("MUTUALISTE_RADIE_PK");

            entity.ToTable("mutualiste_radie");

            entity.Property(e => e.NumAssure)
                .HasMaxLength(12)
                .HasColumnName("num_assure");
            entity.Property(e => e.CodeMut)
                .HasMaxLength(2)
                .HasColumnName("code_mut");
        });

        modelBuilder.Entity<Parametre>(entity =>
        {
            // CodePs is the key; nothing in this mapping limits the table to one row.
            entity.HasKey(e => e.CodePs).HasName("PK_PARAMETRE");

            entity.ToTable("parametre");

            entity.Property(e => e.CodePs)
                .HasMaxLength(10)
                .HasColumnName("code_ps");
            entity.Property(e => e.Adresse)
                .HasMaxLength(50)
                .HasColumnName("adresse");
            entity.Property(e => e.Annee).HasColumnName("annee");
            entity.Property(e => e.AccessToken)
                .HasMaxLength(256)
                .HasColumnName("access_token");
            entity.Property(e => e.CheminBackup)
                .HasMaxLength(200)
                .HasColumnName("chemin_backup");
            entity.Property(e => e.CodeCentre)
                .HasMaxLength(5)
                .HasColumnName("code_centre");
            entity.Property(e => e.CodeSp)
                .HasMaxLength(2)
                .HasColumnName("code_sp");
            entity.Property(e => e.Contact)
                .IsFixedLength()
                .HasMaxLength(40)
                .HasColumnName("contact");
            entity.Property(e => e.Convention)
                .HasMaxLength(1)
                .HasColumnName("convention");
            // DateApiChifa and each Date* column down to DateVersion gets the same fixed timestamp
            // from the database when inserted at its CLR default. That value, not null, is what a
            // new row carries.
            entity.Property(e => e.DateApiChifa)
                .HasDefaultValueSql("'1962-07-05 00:00:00'::timestamp without time zone")
                .HasColumnType("timestamp without time zone")
                .HasColumnName("date_api_chifa");
            entity.Property(e => e.DateConvention)
                .HasMaxLength(10)
                .HasColumnName("date_convention");
            entity.Property(e => e.DateListeMc)
                .HasDefaultValueSql("'1962-07-05 00:00:00'::timestamp without time zone")
                .HasColumnType("timestamp without time zone")
                .HasColumnName("date_liste_mc");
            entity.Property(e => e.DateListeNoire)
                .HasDefaultValueSql("'1962-07-05 00:00:00'::timestamp without time zone")
                .HasColumnType("timestamp without time zone")
                .HasColumnName("date_liste_noire");
            entity.Property(e => e.DateMedicament)
                .HasDefaultValueSql("'1962-07-05 00:00:00'::timestamp without time zone")
                .HasColumnType("timestamp without time zone")
                .HasColumnName("date_medicament");
            entity.Property(e => e.DateMutRadie)
                .HasDefaultValueSql("'1962-07-05 00:00:00'::timestamp without time zone")
                .HasColumnType("timestamp without time zone")
                .HasColumnName("date_mut_radie");
            entity.Property(e => e.DateNote)
                .HasDefaultValueSql("'1962-07-05 00:00:00'::timestamp without time zone")
                .HasColumnType("timestamp without time zone")
                .HasColumnName("date_note");
            entity.Property(e => e.DateSpecialite)
                .HasDefaultValueSql("'1962-07-05 00:00:00'::timestamp without time zone")
                .HasColumnType("timestamp without time zone")
                .HasColumnName("date_specialite");
            entity.Property(e => e.DateTarif)
                .HasDefaultValueSql("'1962-07-05 00:00:00'::timestamp without time zone")
                .HasColumnType("timestamp without time zone")
                .HasColumnName("date_tarif");
            entity.Property(e => e.DateVerifCm)
                .HasDefaultValueSql("'1962-07-05 00:00:00'::timestamp without time zone")
                .HasColumnType("timestamp without time zone")
                .HasColumnName("date_verif_cm");
            entity.Property(e => e.DateVerifMaj)
                .HasDefaultValueSql("'1962-07-05 00:00:00'::timestamp without time zone")
                .HasColumnType("timestamp without time zone")
                .HasColumnName("date_verif_maj");
            entity.Property(e => e.DateVersion)
                .HasDefaultValueSql("'1962-07-05 00:00:00'::timestamp without time zone")
                .HasColumnType("timestamp without time zone")
                .HasColumnName("date_version");
            entity.Property(e => e.DateVersionFtp).HasColumnName("date_version_ftp");
            entity.Property(e => e.Email)
                .HasMaxLength(50)
                .HasColumnName("email");
            entity.Property(e => e.HeureBackup)
                .HasMaxLength(5)
                .HasColumnName("heure_backup");
            entity.Property(e => e.ModeReglement)
                .HasMaxLength(1)
                .HasColumnName("mode_reglement");
            // numeric(2) holds whole numbers up to 99. The SQL default of 5 applies when the
            // property is at its CLR default; if the property is a non-nullable number, an
            // explicit 0 equals that default and is also replaced by 5.
            entity.Property(e => e.MontMajFae)
                .HasPrecision(2)
                .HasDefaultValueSql("5")
                .HasColumnName("mont_maj_fae");
            entity.Property(e => e.MontMajSub)
                .HasPrecision(2)
                .HasDefaultValueSql("15")
                .HasColumnName("mont_maj_sub");
            // numeric(8,2), so values up to 999999.99, defaulting to 3000 in the database.
            entity.Property(e => e.MontMax)
                .HasPrecision(8, 2)
                .HasDefaultValueSql("3000")
                .HasColumnName("mont_max");
            entity.Property(e => e.NbBackup).HasColumnName("nb_backup");
            // Defaults to 2 in the database when left at its CLR default, by the same rule as the
            // other defaults in this block.
            entity.Property(e => e.NbOrdMax)
                .HasDefaultValueSql("2")
                .HasColumnName("nb_ord_max");
            entity.Property(e => e.Ndps)
                .HasMaxLength(14)
                .HasColumnName("ndps");
            // No sequence or value generation is configured for NextNumBord or NextNumFact, so EF
            // treats them as ordinary values that the caller reads and writes.
            entity.Property(e => e.NextNumBord).HasColumnName("next_num_bord");
            entity.Property(e => e.NextNumFact).HasColumnName("next_num_fact");
            entity.Property(e => e.Nico)
                .HasMaxLength(14)
                .HasColumnName("nico");
            entity.Property(e => e.Nis)
                .HasMaxLength(15)
                .HasColumnName("nis");
            entity.Property(e => e.Nom)
                .HasMaxLength(25)
                .HasColumnName("nom");
            entity.Property(e => e.NomPharmacie)
                .HasMaxLength(50)
                .HasColumnName("nom_pharmacie");
            entity.Property(e => e.NumFax)
                .HasMaxLength(20)
                .HasColumnName("num_fax");
            entity.Property(e => e.NumTel)
                .HasMaxLength(20)
                .HasColumnName("num_tel");
            // The default false equals a bool's CLR default, so leaving OfficineDgsn unset and
            // setting it to false store the same value.
            entity.Property(e => e.OfficineDgsn)
                .HasDefaultValueSql("false")
                .HasColumnName("officine_dgsn");
            entity.Property(e => e.Params)
                .HasMaxLength(255)
                .HasColumnName("params");
            entity.Property(e => e.PosteServeurChifa).HasColumnName("poste_serveur_chifa");
            entity.Property(e => e.PosteTelech)
                .HasMaxLength(30)
                .HasColumnName("poste_telech");
            entity.Property(e => e.Prenom)
                .HasMaxLength(25)
                .HasColumnName("prenom");
            entity.Property(e => e.RefBancaire)
                .HasMaxLength(20)
                .HasColumnName("ref_bancaire");
            entity.Property(e => e.RefConvention)
                .HasMaxLength(25)
                .HasColumnName("ref_convention");
            // TauxMajInfTr and TauxMajLocal are numeric(2), holding up to 99, with database
            // defaults of 10 and 20.
            entity.Property(e => e.TauxMajInfTr)
                .HasPrecision(2)
                .HasDefaultValueSql("10")
                .HasColumnName("taux_maj_inf_tr");
            entity.Property(e => e.TauxMajLocal)
                .HasPrecision(2)
                .HasDefaultValueSql("20")
                .HasColumnName("taux_maj_local");
            // Text of up to 20 characters; a new row left at the CLR default gets the version
            // string from this SQL default.
            entity.Property(e => e.Version)
                .HasMaxLength(20)
                .HasDefaultValueSql("'1.0.0.0'::character varying")
                .HasColumnName("version");
            entity.Property(e => e.VersionDb).HasColumnName("version_db");
            entity.Property(e => e.VersionFtp).HasColumnName("version_ftp");
        });

        modelBuilder.Entity<ParametreCodeBarre>(entity =>
        {
            // Keyless, so EF never inserts here and the defaults below take effect only for rows
            // inserted by SQL. Reads return whatever rows exist, in no set order.
            entity.HasNoKey().ToTable("parametre_code_barre");

            entity.Property(e => e.CodebarreHauteur)
                .HasDefaultValueSql("40")
                .HasColumnName("codebarre_hauteur");
            entity.Property(e => e.CodebarreLargeur)
                .HasDefaultValueSql("90")
                .HasColumnName("codebarre_largeur");
            entity.Property(e => e.EspaceHorizontal)
                .HasDefaultValueSql("10")
                .HasColumnName("espace_horizontal");
            entity.Property(e => e.EspaceVertical)
                .HasDefaultValueSql("20")
                .HasColumnName("espace_vertical");
            // FomatPapier is text of up to 20 characters with a SQL default of 'A4'.
            entity.Property(e => e.FomatPapier)
                .HasMaxLength(20)
                .HasDefaultValueSql("'A4'::character varying")
                .HasColumnName("fomat_papier");
            entity.Property(e => e.MargeBottom)
                .HasDefaultValueSql("5")
                .HasColumnName("marge_bottom");
            entity.Property(e => e.MargeLeft)
                .HasDefaultValueSql("5")
                .HasColumnName("marge_left");
            entity.Property(e => e.MargeRight)
                .HasDefaultValueSql("5")
                .HasColumnName("marge_right");
            entity.Property(e => e.MargeTop)
                .HasDefaultValueSql("5")
                .HasColumnName("marge_top");
            entity.Property(e => e.PapierHauteur)
                .HasDefaultValueSql("842")
                .HasColumnName("papier_hauteur");
            entity.Property(e => e.PapierLargeur)
                .HasDefaultValueSql("595")
                .HasColumnName("papier_largeur");
            entity.Property(e => e.PositionYLibelle1)
                .HasDefaultValueSql("50")
                .HasColumnName("position_y_libelle1");
            entity.Property(e => e.PositionYLibelle2)
                .HasDefaultValueSql("50")
                .HasColumnName("position_y_libelle2");
            entity.Property(e => e.TailleLibelle1)
                .HasDefaultValueSql("20")
                .HasColumnName("taille_libelle1");
            entity.Property(e => e.TailleLibelle2)
                .HasDefaultValueSql("15")
                .HasColumnName("taille_libelle2");
            entity.Property(e => e.TaillePoliceLibelle1)
                .HasDefaultValueSql("5")
                .HasColumnName("taille_police_libelle1");
            entity.Property(e => e.TaillePoliceLibelle2)
                .HasDefaultValueSql("5")
                .HasColumnName("taille_police_libelle2");
        });

        modelBuilder.Entity<Specialite>(entity =>
        {
            entity.HasKey(e => e.CodeSp).HasName("PK_SPECIALITE");

            entity.ToTable("specialite");

            entity.Property(e => e.CodeSp)
                .HasMaxLength(2)
                .HasColumnName("code_sp");
            entity.Property(e => e.Libelle)
                .HasMaxLength(30)
                .HasColumnName("libelle");
        });

        modelBuilder.Entity<Tarif>(entity =>
        {
            // One tariff per NumEnr per start date DDebut. Nothing here checks that periods with
            // the same NumEnr do not overlap.
            entity.HasKey(e => new { e.NumEnr, e.DDebut }).HasName("PK_TARIF");

            entity.ToTable("tarif");

            // NumEnr here is character(5) while medicament.num_enr is varchar(5), and no
            // relationship between them is configured.
            entity.Property(e => e.NumEnr)
                .IsFixedLength()
                .HasMaxLength(5)
                .HasColumnName("num_enr");
            entity.Property(e => e.DDebut).HasColumnName("d_debut");
            entity.Property(e => e.DFin).HasColumnName("d_fin");
            entity.Property(e => e.MontantTarif)
                .HasPrecision(9, 2)
                .HasColumnName("montant_tarif");
        });

        modelBuilder.Entity<Temp>(entity =>
        {
            // Keyless, with one Data column whose type is left to conventions.
            entity.HasNoKey().ToTable("temp");

            entity.Property(e => e.Data).HasColumnName("data");
        });

        modelBuilder.Entity<Token>(entity =>
        {
            // The key has a SQL default of 1, so EF treats it as generated on add. A new Token
            // whose CodeAffect is still the CLR default gets 1 from the database, so a second such
            // insert collides on TOKEN_PK.
            entity.HasKey(e => e.CodeAffect).HasName("TOKEN_PK");

            entity.ToTable("token");

            // Ip is unique (TOKEN_UN), so each address can appear in at most one row.
            entity.HasIndex(e => e.Ip, "TOKEN_UN").IsUnique();

            entity.Property(e => e.CodeAffect)
                .HasDefaultValueSql("1")
                .HasColumnName("code_affect");
            entity.Property(e => e.Ip)
                .HasMaxLength(15)
                .HasColumnName("ip");
        });

        modelBuilder.Entity<Utilisateur>(entity =>
        {
            entity.HasKey(e => e.IdUser).HasName("PK_UTILISATEUR");

            entity.ToTable("utilisateur");

            // NomUtilisateur is unique (UN_UTILISATEUR); the database rejects a second user with
            // the same name.
            entity.HasIndex(e => e.NomUtilisateur, "UN_UTILISATEUR").IsUnique();

            entity.Property(e => e.IdUser).HasColumnName("id_user");
            entity.Property(e => e.Admin).HasColumnName("admin");
            // MotPasse is limited to 10 characters; PostgreSQL rejects a longer value on save.
            entity.Property(e => e.MotPasse)
                .HasMaxLength(10)
                .HasColumnName("mot_passe");
            entity.Property(e => e.NomUtilisateur)
                .HasMaxLength(20)
                .HasColumnName("nom_utilisateur");
        });

        // Called last, so any setting made there for an entity already configured above would
        // replace the earlier one.
        OnModelCreatingPartial(modelBuilder);
    }

    /// <summary>
    /// Adds the TypePosologie mapping. It is private and runs only through the call at the end of
    /// OnModelCreating.
    /// </summary>
    private void OnModelCreatingPartial(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<TypePosologie>(entity =>
        {
            entity.ToTable("type_posologie");

            entity.HasKey(e => e.Code).HasName("PK_TYPE_POSOLOGIE");

            entity.Property(e => e.Code)
                .HasMaxLength(1)
                .HasColumnName("code");
            // Libelle maps to a column named type_posologie, not libelle, so raw SQL against this
            // table must use that column name.
            entity.Property(e => e.Libelle)
                .HasMaxLength(30)
                .HasColumnName("type_posologie");
        });
    }
}
