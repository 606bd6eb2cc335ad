-- Dimension des dates (DimDate) : un jour par ligne, du 1er janvier 2010 au 31 décembre 2040.
-- Exécuté par StatistiquesSchemaDeployer quand DimDate est vide. Week-end : vendredi et samedi.
-- Fériés : les fêtes civiles à date fixe (les fêtes religieuses, lunaires, ne sont pas calculées ici).
INSERT INTO "DimDate" ("DateKey", "Date", "Annee", "Trimestre", "Mois", "NomMois", "SemaineISO",
                       "JourSemaine", "NomJourSemaine", "JourDuMois", "RangJourSemaineDansMois",
                       "JourDeLAnnee", "EstWeekend", "EstFerie", "EstRamadan", "SaisonPharma")
SELECT to_char(d, 'YYYYMMDD')::int,
       d::timestamp,
       extract(year FROM d)::int,
       extract(quarter FROM d)::int,
       extract(month FROM d)::int,
       (ARRAY['Janvier','Février','Mars','Avril','Mai','Juin','Juillet','Août','Septembre','Octobre','Novembre','Décembre'])[extract(month FROM d)::int],
       extract(week FROM d)::int,
       extract(isodow FROM d)::int,
       (ARRAY['Lundi','Mardi','Mercredi','Jeudi','Vendredi','Samedi','Dimanche'])[extract(isodow FROM d)::int],
       extract(day FROM d)::int,
       ((extract(day FROM d)::int - 1) / 7) + 1,
       extract(doy FROM d)::int,
       extract(isodow FROM d)::int IN (5, 6),
       to_char(d, 'MM-DD') IN ('01-01', '01-12', '05-01', '07-05', '11-01'),
       false,
       CASE WHEN extract(month FROM d) IN (12, 1, 2) THEN 'Hiver'
            WHEN extract(month FROM d) IN (3, 4, 5) THEN 'Printemps'
            WHEN extract(month FROM d) IN (6, 7, 8) THEN 'Ete'
            ELSE 'Automne' END
  FROM generate_series(date '2010-01-01', date '2040-12-31', interval '1 day') AS g(d0)
 CROSS JOIN LATERAL (SELECT g.d0::date AS d) x
ON CONFLICT ("DateKey") DO NOTHING;
