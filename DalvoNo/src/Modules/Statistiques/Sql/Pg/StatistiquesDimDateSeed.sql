-- Date dimension seed (PostgreSQL), run by StatistiquesSchemaDeployer when "DimDate" is empty.
-- One row per day from 2015-01-01 to 2040-12-31. DateKey is yyyymmdd; JourSemaine is the ISO day
-- (1 = lundi ... 7 = dimanche); the weekend is vendredi and samedi; EstFerie marks the fixed-date
-- public holidays (the lunar ones and Ramadan move every year and are not computed here, so
-- EstRamadan stays false). SaisonPharma: Hiver (déc.-févr.), Printemps (mars-mai), Ete
-- (juin-août), Automne (sept.-nov.). Rows already present are left as they are.
INSERT INTO "DimDate" ("DateKey", "Date", "Annee", "Trimestre", "Mois", "NomMois", "SemaineISO",
                       "JourSemaine", "NomJourSemaine", "JourDuMois", "RangJourSemaineDansMois",
                       "JourDeLAnnee", "EstWeekend", "EstFerie", "EstRamadan", "SaisonPharma",
                       "Libelle", "JourFeerie")
SELECT CAST(to_char(d, 'YYYYMMDD') AS integer),
       d,
       EXTRACT(YEAR FROM d)::int,
       EXTRACT(QUARTER FROM d)::int,
       EXTRACT(MONTH FROM d)::int,
       (ARRAY['Janvier','Février','Mars','Avril','Mai','Juin','Juillet','Août','Septembre','Octobre','Novembre','Décembre'])[EXTRACT(MONTH FROM d)::int],
       EXTRACT(WEEK FROM d)::int,
       EXTRACT(ISODOW FROM d)::int,
       (ARRAY['Lundi','Mardi','Mercredi','Jeudi','Vendredi','Samedi','Dimanche'])[EXTRACT(ISODOW FROM d)::int],
       EXTRACT(DAY FROM d)::int,
       (EXTRACT(DAY FROM d)::int - 1) / 7 + 1,
       EXTRACT(DOY FROM d)::int,
       EXTRACT(ISODOW FROM d)::int IN (5, 6),
       f.nom IS NOT NULL,
       false,
       CASE WHEN EXTRACT(MONTH FROM d)::int IN (12, 1, 2) THEN 'Hiver'
            WHEN EXTRACT(MONTH FROM d)::int IN (3, 4, 5) THEN 'Printemps'
            WHEN EXTRACT(MONTH FROM d)::int IN (6, 7, 8) THEN 'Ete'
            ELSE 'Automne' END,
       (ARRAY['Lundi','Mardi','Mercredi','Jeudi','Vendredi','Samedi','Dimanche'])[EXTRACT(ISODOW FROM d)::int]
           || ' ' || EXTRACT(DAY FROM d)::int || ' '
           || lower((ARRAY['Janvier','Février','Mars','Avril','Mai','Juin','Juillet','Août','Septembre','Octobre','Novembre','Décembre'])[EXTRACT(MONTH FROM d)::int])
           || ' ' || EXTRACT(YEAR FROM d)::int,
       f.nom
FROM generate_series(DATE '2015-01-01', DATE '2040-12-31', INTERVAL '1 day') AS g(jour)
CROSS JOIN LATERAL (SELECT g.jour::timestamp AS d) x
LEFT JOIN (VALUES ('01-01', 'Nouvel An'),
                  ('01-12', 'Yennayer'),
                  ('05-01', 'Fête du Travail'),
                  ('07-05', 'Fête de l''Indépendance'),
                  ('11-01', 'Fête de la Révolution')) AS f(jour_mois, nom)
       ON f.jour_mois = to_char(d, 'MM-DD')
ON CONFLICT ("DateKey") DO NOTHING;
