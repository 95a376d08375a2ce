/*
 * Integration tests that build a Site fixture, resolve services from it and check their effects by
 * querying the fixture's databases directly. The first test calls ISqlService against the ALVEDOR
 * and BNWINA databases in sequence. The second reads bnSettings.xml through IMandantenService,
 * then rewrites bnContrl.ini and empties logFirmen between calls to see how the grouping changes.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using bnNETElasticSearchManagementService.Services.Contracts;
using Xunit;

namespace Tests
{
    public class SqlTests
    {
        [Fact]
        public async Task SqlService_writes_logGrunddaten_cleans_artikel_deleted_and_enables_the_trigger()
        {
            using var site = new Site();
            var sql = site.Resolve<ISqlService>();
            var alvedor = site.Db("ALVEDOR");
            // Counts the logGrunddaten rows holding one GrdFeld value, so the test can tell
            // whether a write replaced a row or added a second one.
            int Count(string feld) => Convert.ToInt32(site.Sql("ALVEDOR", $"SELECT COUNT(*) FROM logGrunddaten WHERE GrdFeld = '{feld}'"));

            await sql.WriteLogGrunddatenFeldAsync(alvedor, "Feld", "eins");
            await sql.WriteLogGrunddatenFeldAsync(alvedor, "Feld", "zwei");
            Assert.Equal("zwei", await sql.ReadLogGrunddatenFeldAsync(alvedor, "Feld"));
            // Two writes to the same field leave a single row, and that row holds the later value.
            Assert.Equal(1, Count("Feld"));
            // A field that was never written reads back as an empty string.
            Assert.Equal("", await sql.ReadLogGrunddatenFeldAsync(alvedor, "Fehlt"));

            await sql.WriteConfigToDatabaseAsync(alvedor, "host", "9200");
            Assert.Equal("host", await sql.ReadLogGrunddatenFeldAsync(alvedor, "ElasticServer"));
            Assert.Equal("9200", await sql.ReadLogGrunddatenFeldAsync(alvedor, "ElasticPort"));
            // Writing the config with only a server and a port creates no user or password rows.
            Assert.Equal(0, Count("ElasticUser") + Count("ElasticPassword"));

            var bnwina = site.Db("BNWINA");
            // With this cutoff exactly one row is removed, and A2 is the only row left afterwards.
            Assert.Equal(1, await sql.RemoveArtikelDeletedRowsOlderThan(bnwina, new DateTime(2030, 1, 1)));
            Assert.Equal("A2", site.Sql("BNWINA", "SELECT Schluessel FROM artikel_deleted"));

            // The trigger starts out disabled in the fixture, so this check shows that the enable
            // call changes its state.
            Assert.True(await sql.ArtikelDeletedTriggerDisabledAsync(bnwina));
            await sql.EnableArtikelDeletedTriggerAsync(bnwina);
            Assert.False(await sql.ArtikelDeletedTriggerDisabledAsync(bnwina));
        }

        [Fact]
        public async Task GetUniqueDbsAsync_groups_the_databases_per_area_with_their_tenants_and_catalogues()
        {
            using var site = new Site();
            var mandanten = site.Resolve<IMandantenService>();
            var bnSettings = Path.Combine(site.BnWin, "bnSettings.xml");

            var dbs = await mandanten.GetUniqueDbsAsync(bnSettings);

            // The keys are compared in order, so the result must keep the areas in this order.
            Assert.Equal(new[] { "aktivitaetenmanagement", "adressen", "artikel", "referenzdaten", "archivdaten", "archiv_blobs" }, dbs.Keys);
            // Each adressen entry is written as database:tenants, so each tenant here has its own
            // address database.
            Assert.Equal(new[] { "BNWINS:DEFAULT", "BNWINS_NORD:NORD" }, dbs["adressen"].Select(d => d.Database + ":" + string.Join(",", d.Mandaten)));
            var artikel = Assert.Single(dbs["artikel"]);
            Assert.Equal("bnwina", artikel.Database);
            Assert.Equal(new[] { "DEFAULT", "NORD" }, artikel.Mandaten);
            // Catalogues are looked up per tenant within the database entry.
            Assert.Equal(new[] { "DATANORM", "IDS" }, artikel.Kataloge["DEFAULT"]);
            Assert.Equal("BNWINARCHIV", Assert.Single(dbs["archiv_blobs"]).Database);

            // A tenant without DATACVER gets no article databases.
            File.WriteAllText(Path.Combine(site.BnWin, "bnContrl.ini"), $"[SQLConnect]\nALVEDORUser={site.Db("ALVEDOR")}\nDATACVER_nord={site.Db("DATACVER")}\n");
            Assert.Equal(new[] { "NORD" }, Assert.Single((await mandanten.GetUniqueDbsAsync(bnSettings))["artikel"]).Mandaten);

            // Without tenants in logFirmen only the tenant "default" is taken.
            site.Sql("ALVEDOR", "DELETE FROM logFirmen");
            dbs = await mandanten.GetUniqueDbsAsync(bnSettings);
            Assert.Equal("DEFAULT", Assert.Single(Assert.Single(dbs["adressen"]).Mandaten));
        }
    }
}
