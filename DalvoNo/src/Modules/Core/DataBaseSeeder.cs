/*
 * Fills the application database with startup and sample data: attribute sets, a workstation,
 * medicines and an opening stock copied from the CHIFA officine database, clients, depots,
 * suppliers and partner pharmacies. Each step gets a fresh context from the matching factory. A
 * TaskCompletionSource links the depot step to the opening-stock step. A continuation of the depot
 * task completes it whether that task succeeds or fails, and the stock step blocks on it before
 * saving.
 */
using Bogus;
using Microsoft.EntityFrameworkCore;
using DalvoNo.Models;

using System;
using System.Linq;
using System.Threading.Tasks;

using Task = System.Threading.Tasks.Task;

namespace DalvoNo.Modules.Core;

/// <summary>
/// Each seeding step invokes the factories itself, and every context it creates is disposed when
/// that step ends.
/// </summary>
public class DataBaseSeeder(Func<DbContext> dbContextFactory, Func<CHIFA.Models.ChifaOfficineContext> dbChifOffContextFactory)
{
    private readonly Func<DbContext> _dbContextFactory = dbContextFactory;
    private readonly Func<CHIFA.Models.ChifaOfficineContext> _dbChifOffContextFactory = dbChifOffContextFactory;

    /// <summary>
    /// Returns as soon as the tasks are scheduled, so callers cannot tell when seeding has
    /// finished.
    /// </summary>
    public void SeedDataBase()
    {
        var depotsReady = new TaskCompletionSource<bool>();
        // Each seeding step runs as its own fire-and-forget task with its own context, so the
        // steps run concurrently in no fixed order (except that the opening stock waits for the
        // depot step) and exceptions are not observed by the caller.
        Task.Run(() =>
        {
            using DbContext ctx = _dbContextFactory.Invoke();
            // The batch of 10000 random attribute sets is added only while the table holds 100
            // rows or fewer. With 101 rows or more, this step does nothing.
            if (ctx.Set<AttributSet>().Count() > 100) return;
            for (int i = 0; i < 10000; i++)
            {
                ctx.Add<AttributSet>(new AttributSet {
                    Nom = Guid.NewGuid().ToString(),
                    Description = Guid.NewGuid().ToString()
                });
            }
            ctx.SaveChanges();
        });

        Task.Run(() =>
        {
            using DbContext ctx = _dbContextFactory.Invoke();
            // A single workstation is created only when none exists, and its serial number is
            // taken from Helpers.NumeroSerieDisque.
            if (ctx.Set<PosteSet>().Any()) return;
            ctx.Add(new PosteSet
            {
                NomPC = $"PC 1", NomCaisse = $"Caisse 1", DescriptionCaisse = $"Caisse principale", FondCaisse = 1000, IsCaisse = true, IsCaisseActive = true, NumeroSerie = DalvoNo.Core.Utils.Helpers.NumeroSerieDisque 
            });
            ctx.SaveChanges();
        });


        Task.Run(() =>
        {
            using DbContext ctx = _dbContextFactory.Invoke() ;
            using CHIFA.Models.ChifaOfficineContext ctx1 = _dbChifOffContextFactory.Invoke();
            // Medicines are copied only into an empty table, and the opening stock below is added
            // only in that same run.
            if (!ctx.Set<SPMedicament>().Any())
            {
                // The projection is read from the CHIFA context. CodeCNAS takes NumEnr, and the
                // name joins name, dosage, form code and packaging with single spaces, so parts N,
                // D, F and C give "N D F C".
                var medicaments =  ctx1.Set<CHIFA.Models.Medicament>().Select(m => new SPMedicament { 
                    CodeCNAS = m.NumEnr,NomCommercial = m.NomCom + " " + m.Dosage + " " + m.CodeForme + " " + m.Conditionnement,

                });
                ctx.AddRange(medicaments);
                // Saving here stores the new medicines, so the lookups below can read back their
                // Id values for ProduitId.
                ctx.SaveChanges();
            }
            else return;
 
            // Distinct works on the (NumEnr, Ppa) pair. A medicine invoiced at two prices, say 100
            // and 120, therefore yields two stock lines of 30 units each.
            var listNums = ctx1.DetailFacts.Select(d => new { d.NumEnr, d.Ppa }).Distinct().ToList();
            EntreeRegularisationSet entreeRegularisationSet = new EntreeRegularisationSet();
            foreach (var item in listNums)
            {
                // This runs one database query per pair, and pairs whose NumEnr matches no
                // CodeCNAS are skipped.
                var medic = ctx.Set<SPMedicament>().FirstOrDefault(l => l.CodeCNAS == item.NumEnr);
                if (medic == null) continue;
                // Every line is 30 units, expiring six months from now, in depot 1; depots are
                // seeded by a concurrent task, which is waited for before this saves.
                entreeRegularisationSet.LigneEntrees.Add(
                    new LigneEntreeSet { 
                        ProduitId = medic.Id,
                        Qte = 30,
                        PrixVente = item.Ppa,
                        Expiration = DateTime.Now.AddMonths(6),
                        DepotSetId = 1
                    }
                );
            }
            // Blocks this thread-pool thread until the depot task has completed.
            depotsReady.Task.Wait();
            ctx.Set<EntreeRegularisationSet>().Add(entreeRegularisationSet);
            ctx.SaveChanges();
        });

        // Each generated client gets random person, phone and address values. DateNaissance stores
        // the birth date as text in the current culture's format.
        Faker<ClientSet> clientFaker =
            new Faker<ClientSet>()
            .RuleFor(c => c.Nom, f => f.Person.FirstName)
            .RuleFor(c => c.Prenom, f => f.Person.LastName)
            .RuleFor(c => c.DateNaissance, f => f.Person.DateOfBirth.ToString())
            .RuleFor(c => c.Telephone, f => f.Phone.PhoneNumber())
            .RuleFor(c => c.Adresse, f => f.Address.FullAddress());

        Task.Run(async () =>
        {
            using DbContext context = _dbContextFactory.Invoke();
            // There is no emptiness check here, so every call adds 5 batches of 10, that is 50
            // clients, each batch saved separately.
            for (int i = 0; i < 5; i++)
            {
                
                await context.Set<ClientSet>().AddRangeAsync(clientFaker.Generate(10));
                await context.SaveChangesAsync();
            }
            
        });


        Task.Run(async () =>
        {
            using DbContext context = _dbContextFactory.Invoke();
            if (!await context.Set<DepotSet>().AnyAsync())
            {
                for (int i = 0; i < 3; i++)
                {
                    await context.Set<DepotSet>().AddAsync(new DepotSet
                    {
                        Designation = Guid.NewGuid().ToString()
                    });
                }

                await context.SaveChangesAsync();
            }

        }).ContinueWith(t => depotsReady.TrySetResult(true));
        Task.Run(async () =>
        {
            using DbContext context = _dbContextFactory.Invoke();
            await context.SaveChangesAsync();

        });
        Task.Run(async () =>
        {
            using DbContext context = _dbContextFactory.Invoke();
            // Twenty suppliers with random names are added only into an empty table. Otherwise the
            // final save has nothing to write.
            if (!context.Set<FournisseurSet>().Any())
            {
                for (int i = 0; i < 20; i++)
                {
                    await context.Set<FournisseurSet>().AddAsync(new FournisseurSet
                    {
                        Nom = Guid.NewGuid().ToString()
                    });
                }
            }
            await context.SaveChangesAsync();

        });
        Task.Run(async () =>
        {
            using DbContext context = _dbContextFactory.Invoke();
            // The same rule holds for twenty partner pharmacies, whose names are prefixed with
            // "Pharm__".
            if (!context.Set<PharmaciePartenaireSet>().Any())
            {
                for (int i = 0; i < 20; i++)
                {
                    await context.Set<PharmaciePartenaireSet>().AddAsync(new PharmaciePartenaireSet
                    {
                        Nom = "Pharm__" + Guid.NewGuid().ToString()
                    });
                }
            }
            await context.SaveChangesAsync();

        });
    }
}
