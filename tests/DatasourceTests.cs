/*
 * Xunit tests that drive each datasource through IDatasource against a JSON store. That store is
 * read by the Exchange client of stubs/, and useStore selects it through EWS_STUB_STORE before a
 * datasource is created. The job tests check fields, totals and records of the sample store,
 * including the subfolders read by the simple datasource. The other tests check refused settings,
 * failed logins and a missing user setting. readAll reads portion by portion as the host does and
 * checks each portion's size, and describe turns records into folder/name/label/number strings for
 * comparison.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BravaLor.Datasources.RUS2015.Exceptions;
using BravaLor.Datasources.RUS2015.Interface;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BravaLor.Datasources.ExchangeWebServices.RUS2015.Tests
{
    /// <summary>
    /// Drives the datasources through IDatasource, as the host does, against the sample store in
    /// stubs/ or a changed copy of it. One class, so that EWS_STUB_STORE is never set by two tests
    /// at once.
    /// </summary>
    public class DatasourceTests
    {
        /// <summary>
        /// This is the Url that Initialize must return in its settings, both when the settings name
        /// it and when autodiscover finds it.
        /// </summary>
        private const string StoreUrl = "https://mail.example.com/EWS/Exchange.asmx";

        /// <summary>
        /// The records of the sample Contacts folder: the distribution list and Eva Fors, who has no
        /// number, give none.
        /// </summary>
        private static readonly string[] ContactsFolderRecords =
        {
            "Contacts/Carl Dahl/BusinessPhone/+46 8 555 0102",
            "Contacts/Carl Dahl/HomePhone/+46 8 555 0103",
            "Contacts/Carl Dahl/MobilePhone/+46 70 555 0104",
            "Contacts/Gustav Holm/MobilePhone/+46 70 555 0105",
            "Contacts/Ida Jung/BusinessPhone/+49 30 555 0106"
        };

        #region Jobs
        [Fact]
        public void ContactsFolderGivesOneRecordPerPhoneNumber()
        {
            useStore();
            IDatasource datasource = new ExchangeWebservicesDatasource();

            string settings = datasource.Initialize(sampleText("settings-url.json"), true);

            Assert.Equal(StoreUrl, (string)JObject.Parse(settings)["Url"]);
            Assert.Equal(new[] { "DisplayName", "StoreId", "EntryId", "OwaUrl", "PhoneLabel", "PhoneNumber" }, datasource.AutoCreateFields().Select(f => f.Identifier));
            // The total counts phone numbers, not contacts: Carl Dahl 3 + Gustav Holm 1 + Ida Jung
            // 1 = 5.
            Assert.Equal(5, datasource.GetTotalRecords());
            // A portion of 2 is smaller than the 5 records, so reading must span several
            // ReadNextData calls and keep order across them.
            List<ExchangeContactPhoneRecord> records = readAll(datasource, 2);
            Assert.Equal(ContactsFolderRecords, records.Select(describe));
            // hex gives two lowercase digits per character. The StoreId must therefore end with
            // the server name and the mailbox's UserDN, each followed by a 00 byte, in lowercase
            // hex, unlike the uppercase pattern checked for EntryId.
            string storeId = hex("mail.example.com") + "00" + hex("/o=Example/ou=Exchange Administrative Group/cn=Recipients/cn=anna.berg") + "00";
            Assert.All(records, r =>
            {
                Assert.Matches("^([0-9A-F]{2})+$", r.EntryId);
                Assert.StartsWith("00000000", r.StoreId);
                Assert.EndsWith(storeId, r.StoreId);
                Assert.StartsWith("https://mail.example.com/owa/?ItemID=", r.OwaUrl);
            });
            // Five records but only three distinct EntryIds and OwaUrls: each contact has one of
            // each, shared by all of its phone numbers.
            Assert.Equal(3, records.Select(r => r.EntryId).Distinct().Count());
            Assert.Equal(3, records.Select(r => r.OwaUrl).Distinct().Count());

            // An empty Contacts folder reads as no records.
            useStore(store => store["Mailboxes"][0]["Contacts"]["Items"] = new JArray());
            datasource = new ExchangeWebservicesDatasource();
            datasource.Initialize(sampleText("settings-url.json"), true);
            Assert.Equal(0, datasource.GetTotalRecords());
            Assert.Empty(readAll(datasource, 2));
        }

        [Fact]
        public void SimpleDatasourceReadsTheContactsFolderAndEverySubfolder()
        {
            useStore();
            IDatasource datasource = new ExchangeWebservicesSimpleDatasource();

            datasource.Initialize(sampleText("settings-url.json"), true);

            Assert.Equal(new[] { "DisplayName", "FolderName", "StoreId", "EntryId", "OwaUrl", "PhoneLabel", "PhoneNumber" }, datasource.AutoCreateFields().Select(f => f.Identifier));
            Assert.Equal(7, datasource.GetTotalRecords());
            string[] expected = ContactsFolderRecords.Concat(new[]
            {
                "Suppliers/Karl Lund/BusinessFax/+46 31 555 0108",
                "Suppliers/Karl Lund/BusinessPhone/+46 31 555 0107",
                "Former Suppliers/Maja Nord/HomePhone/+46 40 555 0109"
            }).ToArray();
            Assert.Equal(expected, readAll(datasource, 2).Select(describe));
            datasource.FinalizeDatasource();
        }

        [Theory]
        [InlineData(typeof(ExchangeWebservicesDatasource))]
        [InlineData(typeof(ExchangeWebservicesSimpleDatasource))]
        public void InitializeWithoutUrlFindsTheServerByAutodiscover(Type DatasourceType)
        {
            useStore();
            IDatasource datasource = create(DatasourceType);

            string settings = datasource.Initialize(sampleText("settings-autodiscover.json"), true);

            Assert.Equal(StoreUrl, (string)JObject.Parse(settings)["Url"]);
            // Only the Contacts records are compared, because the simple datasource also returns
            // records from subfolders.
            Assert.Equal(ContactsFolderRecords, readAll(datasource, 100).Select(describe).Where(r => r.StartsWith("Contacts/")));
        }
        #endregion

        #region Rules and Error Paths
        [Theory]
        [InlineData(typeof(ExchangeWebservicesDatasource))]
        [InlineData(typeof(ExchangeWebservicesSimpleDatasource))]
        public void InitializeRefusesIncompleteSettings(Type DatasourceType)
        {
            useStore();

            // Assert.Throws matches the exact type. Settings that parse to null must give a plain
            // ArgumentException, while a missing UserName or Password gives ArgumentNullException
            // naming that parameter.
            Assert.Throws<ArgumentException>(() => create(DatasourceType).Initialize("null", true));
            Assert.Equal("UserName", Assert.Throws<ArgumentNullException>(() => create(DatasourceType).Initialize("{\"Password\":\"Secret-123\"}", true)).ParamName);
            Assert.Equal("Password", Assert.Throws<ArgumentNullException>(() => create(DatasourceType).Initialize("{\"UserName\":\"anna.berg@example.com\"}", true)).ParamName);
        }

        [Theory]
        [InlineData(typeof(ExchangeWebservicesDatasource))]
        [InlineData(typeof(ExchangeWebservicesSimpleDatasource))]
        public void ConnectingWithoutUrlFailsAsAuthentication(Type DatasourceType)
        {
            useStore();
            // These settings have no Url, so the connection goes through autodiscover. There, the
            // 401 for a wrong password must come back as AuthenticationFailedException.
            Assert.Throws<AuthenticationFailedException>(() => create(DatasourceType).Initialize("{\"UserName\":\"anna.berg@example.com\",\"Password\":\"wrong\"}", true));

            // The datasources accept an autodiscover redirection only to https.
            useStore(store => store["AutodiscoverUrl"] = "http://autodiscover.example.com/autodiscover/autodiscover.xml");
            Assert.Throws<AuthenticationFailedException>(() => create(DatasourceType).Initialize(sampleText("settings-autodiscover.json"), true));
        }

        [Theory]
        [InlineData(typeof(ExchangeWebservicesDatasource))]
        [InlineData(typeof(ExchangeWebservicesSimpleDatasource))]
        public void MissingUserSettingLeavesStoreIdEmpty(Type DatasourceType)
        {
            // Without UserDN, GetUserSettings returns no such setting. Records must still be read,
            // each with an empty StoreId.
            useStore(store => ((JObject)store["Mailboxes"][0]).Remove("UserDN"));
            IDatasource datasource = create(DatasourceType);

            datasource.Initialize(sampleText("settings-url.json"), true);

            List<ExchangeContactPhoneRecord> records = readAll(datasource, 100);
            Assert.NotEmpty(records);
            Assert.All(records, r => Assert.Equal("", r.StoreId));
        }
        #endregion

        #region Helpers
        private static string samplePath(string Name)
        {
            return Path.Combine(AppContext.BaseDirectory, "stubs", Name);
        }

        private static string sampleText(string Name)
        {
            return File.ReadAllText(samplePath(Name));
        }

        /// <summary>
        /// Points the stand-in server at the sample store, or at a copy changed by Change.
        /// </summary>
        private static void useStore(Action<JObject> Change = null)
        {
            string path = samplePath("sample-store.json");
            if (Change != null)
            {
                JObject store = JObject.Parse(File.ReadAllText(path));
                Change(store);
                // A changed store goes to a new temporary file, so the sample file in stubs/ stays
                // unchanged for the other tests.
                path = Path.GetTempFileName();
                File.WriteAllText(path, store.ToString());
            }
            // This must happen before the datasource connects, since the client reads the file
            // only when a call first needs the server.
            Environment.SetEnvironmentVariable("EWS_STUB_STORE", path);
        }

        private static IDatasource create(Type DatasourceType)
        {
            return (IDatasource)Activator.CreateInstance(DatasourceType);
        }

        /// <summary>
        /// Reads as the host does, portion by portion until FinishedReading.
        /// </summary>
        private static List<ExchangeContactPhoneRecord> readAll(IDatasource Datasource, int Portion)
        {
            List<ExchangeContactPhoneRecord> records = new List<ExchangeContactPhoneRecord>();
            Datasource.PrepareForRead();
            for (int call = 0; !Datasource.FinishedReading; call++)
            {
                // After 50 calls, the test fails instead of looping forever on a datasource that
                // never sets FinishedReading.
                Assert.True(call < 50, "FinishedReading was never set.");
                List<ExchangeContactPhoneRecord> portion = Datasource.ReadNextData(Portion).Cast<ExchangeContactPhoneRecord>().ToList();
                // Each portion holds at most Portion records, and an empty portion is allowed.
                Assert.InRange(portion.Count, 0, Portion);
                records.AddRange(portion);
            }
            return records;
        }

        private static string describe(ExchangeContactPhoneRecord Record)
        {
            return Record.FolderName + "/" + Record.DisplayName + "/" + Record.PhoneLabel + "/" + Record.PhoneNumber;
        }

        private static string hex(string Text)
        {
            // Each character becomes its code in at least two hex digits, e.g. "m" gives "6d".
            return string.Concat(Text.Select(c => ((int)c).ToString("x2")));
        }
        #endregion
    }
}
