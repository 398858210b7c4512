/*
 * Checks the feature receiver end to end against the site that ActivateFeature.Program.CreateSite
 * builds. xUnit makes a new instance for each test, so each test gets its own site and its own
 * temporary feature folder, holding Config/AppConfig.xml and an ExpirationPolicy/Retention.xml
 * manifest. Dispose deletes that folder. Policy catalogues and content-type policies are keyed by
 * object instance, so each fresh site also starts with an empty catalogue and no policies. Each
 * test runs the receiver with properties that point at the folder, then asserts on the site, the
 * policies and the log file.
 */
using System;
using System.IO;
using Microsoft.Office.RecordsManagement.InformationPolicy;
using Microsoft.SharePoint;
using Xunit;

namespace SPBestPractice.Tests
{
    // One class, so that the tests, which each point TEMP at their own folder, run one at a time.
    public class SPConfiguratorTests : IDisposable
    {
        const string DefaultMaster = "/_catalogs/masterpage/default.master";

        /// <summary>
        /// TEMP is set to this same path, so LogPath finds the log file and Dispose removes it
        /// along with everything else.
        /// </summary>
        readonly string feature = Directory.CreateTempSubdirectory("spfeature").FullName;
        readonly SPSite site = ActivateFeature.Program.CreateSite();

        public SPConfiguratorTests()
        {
            Environment.SetEnvironmentVariable("TEMP", feature);
            WriteFeature(site.Url);
        }

        /// <summary>
        /// CreateSite adds the unsealed Document type first and the sealed type second, and these
        /// indexes rely on that order.
        /// </summary>
        SPContentType document => site.RootWeb.Lists["Documents"].ContentTypes[0];
        SPContentType locked => site.RootWeb.Lists["Documents"].ContentTypes[1];

        public void Dispose() => Directory.Delete(feature, true);

        string LogPath => Path.Combine(feature, "SPConfiguratorLog.txt");

        /// <summary>
        /// Builds the smallest manifest the policy model accepts: a Policy root element holding a
        /// Name child.
        /// </summary>
        static string Manifest(string policy) => "<Policy><Name>" + policy + "</Name></Policy>";

        void WriteFeature(string siteUrl)
        {
            Directory.CreateDirectory(Path.Combine(feature, "Config"));
            Directory.CreateDirectory(Path.Combine(feature, "ExpirationPolicy"));
            File.WriteAllText(Path.Combine(feature, "ExpirationPolicy", "Retention.xml"), Manifest("Retention"));
            // The Title's Site attribute and the Site-type policy's Name both carry the site URL,
            // so they match the test site; passing another URL makes both entries miss.
            File.WriteAllText(Path.Combine(feature, "Config", "AppConfig.xml"), $@"<AppConfig>
  <WebTitles><Title Site=""{siteUrl}"" Name=""Best Practice"" /></WebTitles>
  <ExpirationPolicies>
    <ExpirationPolicy Type=""Site"" Name=""{siteUrl}"" Policy=""Retention"" />
    <ExpirationPolicy Type=""ContentType"" Name=""Documents"" Policy=""Retention"" />
  </ExpirationPolicies>
  <MasterPages>
    <ApplyMasterPage Name=""/_catalogs/masterpage/custom.master"" />
    <ApplySystemMasterPage Name=""/_catalogs/masterpage/system.master"" />
  </MasterPages>
  <ListSettings><List Name=""Documents"" AllowContentTypeManagement=""false"" /></ListSettings>
  <AuditControl>
    <CheckingInOut>true</CheckingInOut>
    <EditingItems>false</EditingItems>
    <SearchingSiteContent>true</SearchingSiteContent>
  </AuditControl>
</AppConfig>");
        }

        SPFeatureReceiverProperties PropertiesFor(string rootDirectory) => new SPFeatureReceiverProperties
        {
            Feature = new SPFeature { Parent = site },
            Definition = new SPFeatureDefinition { RootDirectory = rootDirectory },
        };

        SPFeatureReceiverProperties Properties => PropertiesFor(feature);

        PolicyCollection Catalogue => new PolicyCatalog(site).PolicyList;

        [Fact]
        public void ActivationAppliesTheConfig()
        {
            // Delete|Update goes in, and CheckIn|CheckOut|Search|Delete is expected out: Update is
            // cleared, CheckIn, CheckOut and Search are set, and Delete, which the config never
            // mentions, is kept.
            site.Audit.AuditFlags = SPAuditMaskType.Delete | SPAuditMaskType.Update;

            new SPConfigurator.SPConfigurator().FeatureActivated(Properties);

            SPWeb web = site.RootWeb;
            Assert.Equal("Best Practice", web.Title);
            Assert.Equal("/_catalogs/masterpage/custom.master", web.MasterUrl);
            Assert.Equal("/_catalogs/masterpage/system.master", web.CustomMasterUrl);
            Assert.Equal(SPAuditMaskType.CheckIn | SPAuditMaskType.CheckOut | SPAuditMaskType.Search | SPAuditMaskType.Delete, site.Audit.AuditFlags);
            Assert.False(web.Lists["Documents"].ContentTypesEnabled);
            Assert.Equal(1, Catalogue.Count);
            Assert.Equal("Retention", Catalogue[0].Name);
            Assert.Equal("Retention", Policy.GetPolicy(document).Name);
            // The sealed type is expected to get no policy, even though the config assigns
            // Retention to Documents.
            Assert.Null(Policy.GetPolicy(locked));
            Assert.False(File.Exists(LogPath));
        }

        [Fact]
        public void TheShippedConfigActivatesTheFeatureOnTheExampleSite()
        {
            // Reads the config copied next to the test binaries, the same default that
            // Program.Main uses.
            new SPConfigurator.SPConfigurator().FeatureActivated(PropertiesFor(AppContext.BaseDirectory));

            Assert.Equal("Best Practice Site", site.RootWeb.Title);
            Assert.False(File.Exists(LogPath));
        }

        [Fact]
        public void DeactivationPutsBackTheSettingsFromBeforeActivation()
        {
            new SPConfigurator.SPConfigurator().FeatureActivated(Properties);
            new SPConfigurator.SPConfigurator().FeatureDeactivating(Properties);

            // A second CreateSite supplies the values the site had before activation.
            SPSite before = ActivateFeature.Program.CreateSite();
            Assert.Equal(before.RootWeb.Title, site.RootWeb.Title);
            Assert.Equal(before.RootWeb.MasterUrl, site.RootWeb.MasterUrl);
            Assert.Equal(before.RootWeb.CustomMasterUrl, site.RootWeb.CustomMasterUrl);
            Assert.Equal(before.Audit.AuditFlags, site.Audit.AuditFlags);
            // CreateSite turns content-type management on and the config turns it off, so this
            // checks that the list setting was restored as well.
            Assert.True(site.RootWeb.Lists["Documents"].ContentTypesEnabled);
            Assert.False(File.Exists(LogPath));
        }

        [Fact]
        public void DeactivationWithNoSavedSettingsPutsTheMasterPagesBackToDefault()
        {
            new SPConfigurator.SPConfigurator().FeatureActivated(Properties);
            // With the saved settings file gone, deactivation is expected to set both master URLs
            // to DefaultMaster instead of CreateSite's values.
            File.Delete(Path.Combine(feature, "Config", "RetractAppConfig.bin"));
            new SPConfigurator.SPConfigurator().FeatureDeactivating(Properties);

            Assert.Equal(DefaultMaster, site.RootWeb.MasterUrl);
            Assert.Equal(DefaultMaster, site.RootWeb.CustomMasterUrl);
        }

        [Fact]
        public void AnotherSiteUrlLeavesTheTitleAndTheSitePoliciesAlone()
        {
            WriteFeature("http://sharepoint/sites/other");
            site.RootWeb.Title = "Old title";

            new SPConfigurator.SPConfigurator().FeatureActivated(Properties);

            Assert.Equal("Old title", site.RootWeb.Title);
            // A site URL that doesn't match also keeps Retention out of the catalogue and off the
            // Documents content type.
            Assert.Equal(0, Catalogue.Count);
            Assert.Null(Policy.GetPolicy(document));
        }

        [Fact]
        public void APolicyAlreadyCataloguedIsNotAddedAgain()
        {
            // Retention is already catalogued, so the count staying at 1 shows that activation
            // matches the existing policy rather than adding a second one.
            PolicyCollection.Add(site, Manifest("Retention"));

            new SPConfigurator.SPConfigurator().FeatureActivated(Properties);

            Assert.Equal(1, Catalogue.Count);
        }

        [Fact]
        public void OnlyUnsealedContentTypesTakeThePolicyInPlaceOfTheirOwn()
        {
            PolicyCollection.Add(site, Manifest("Old"));
            // Both content types start with the Old policy, and only the unsealed one should have
            // it replaced.
            Policy.CreatePolicy(document, Catalogue[0]);
            Policy.CreatePolicy(locked, Catalogue[0]);

            new SPConfigurator.SPConfigurator().FeatureActivated(Properties);

            Assert.Equal("Retention", Policy.GetPolicy(document).Name);
            Assert.Equal("Old", Policy.GetPolicy(locked).Name);
        }

        [Fact]
        public void ActivationOnAWebThatIsNotAPublishingWebFailsAndLeavesTheSiteAlone()
        {
            site.RootWeb.PublishingFeatureActivated = false;

            // The title check below shows that the failure happens before any setting is changed.
            Assert.Throws<ArgumentException>(() => new SPConfigurator.SPConfigurator().FeatureActivated(Properties));

            Assert.Contains("The SPWeb must be a PublishingWeb", File.ReadAllText(LogPath));
            Assert.Equal("Publishing Site", site.RootWeb.Title);
        }
    }
}
