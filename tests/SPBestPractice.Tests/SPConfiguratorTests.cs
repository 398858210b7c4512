using System;
using System.IO;
using Microsoft.Office.RecordsManagement.InformationPolicy;
using Microsoft.SharePoint;
using Xunit;
using AppSettingsModifier = SPConfigurator.SPConfigurator.AppSettingsModifier;

namespace SPBestPractice.Tests
{
    // One class, so that the tests, which each point TEMP at their own folder, run one at a time.
    public class SPConfiguratorTests : IDisposable
    {
        const string DefaultMaster = "/_catalogs/masterpage/default.master";

        readonly string feature = Directory.CreateTempSubdirectory("spfeature").FullName;
        readonly SPSite site = ActivateFeature.Program.CreateSite();

        public SPConfiguratorTests()
        {
            Environment.SetEnvironmentVariable("TEMP", feature);
            WriteFeature(site.Url);
        }

        SPContentType document => site.RootWeb.Lists["Documents"].ContentTypes[0];
        SPContentType locked => site.RootWeb.Lists["Documents"].ContentTypes[1];

        public void Dispose() => Directory.Delete(feature, true);

        string LogPath => Path.Combine(feature, "SPConfiguratorLog.txt");

        static string Manifest(string policy) => "<Policy><Name>" + policy + "</Name></Policy>";

        void WriteFeature(string siteUrl)
        {
            Directory.CreateDirectory(Path.Combine(feature, "Config"));
            Directory.CreateDirectory(Path.Combine(feature, "ExpirationPolicy"));
            File.WriteAllText(Path.Combine(feature, "ExpirationPolicy", "Retention.xml"), Manifest("Retention"));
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
            site.Audit.AuditFlags = SPAuditMaskType.Delete;

            new SPConfigurator.SPConfigurator().FeatureActivated(Properties);

            SPWeb web = site.RootWeb;
            Assert.Equal("Best Practice", web.Title);
            Assert.Equal("/_catalogs/masterpage/custom.master", web.MasterUrl);
            Assert.Equal("/_catalogs/masterpage/system.master", web.CustomMasterUrl);
            Assert.Equal(SPAuditMaskType.CheckIn | SPAuditMaskType.CheckOut | SPAuditMaskType.Search, site.Audit.AuditFlags);
            Assert.False(web.Lists["Documents"].ContentTypesEnabled);
            Assert.Equal(1, Catalogue.Count);
            Assert.Equal("Retention", Catalogue[0].Name);
            Assert.Equal("Retention", Policy.GetPolicy(document).Name);
            Assert.Null(Policy.GetPolicy(locked));
            Assert.False(File.Exists(LogPath));
        }

        [Fact]
        public void TheShippedConfigActivatesTheFeatureOnTheExampleSite()
        {
            new SPConfigurator.SPConfigurator().FeatureActivated(PropertiesFor(AppContext.BaseDirectory));

            Assert.Equal("Best Practice Site", site.RootWeb.Title);
            Assert.False(File.Exists(LogPath));
        }

        [Fact]
        public void DeactivationPutsTheMasterPagesBackToDefault()
        {
            new SPConfigurator.SPConfigurator().FeatureActivated(Properties);
            new SPConfigurator.SPConfigurator().FeatureDeactivating(Properties);

            Assert.Equal(DefaultMaster, site.RootWeb.MasterUrl);
            Assert.Equal(DefaultMaster, site.RootWeb.CustomMasterUrl);
        }

        [Fact]
        public void ActivationSavesTheEarlierMasterPagesForDeactivation()
        {
            site.RootWeb.MasterUrl = "/_catalogs/masterpage/earlier.master";
            site.RootWeb.CustomMasterUrl = "/_catalogs/masterpage/earliersystem.master";

            new SPConfigurator.SPConfigurator().FeatureActivated(Properties);

            Assert.Equal(new[]
            {
                new AppSettingsModifier.ApplyMasterPage { Name = "/_catalogs/masterpage/earlier.master", MasterPageType = AppSettingsModifier.MasterPageType.RegularMasterPage },
                new AppSettingsModifier.ApplyMasterPage { Name = "/_catalogs/masterpage/earliersystem.master", MasterPageType = AppSettingsModifier.MasterPageType.SystemMasterPage },
            }, new AppSettingsModifier().LoadSettingsForRetract(feature + "/Config/RetractAppConfig.bin").ApplyMasterPages);
            new SPConfigurator.SPConfigurator().FeatureDeactivating(Properties);
            Assert.False(File.Exists(LogPath));
        }

        [Fact]
        public void AnotherSiteUrlLeavesTheTitleAndTheSitePoliciesAlone()
        {
            WriteFeature("http://sharepoint/sites/other");
            site.RootWeb.Title = "Old title";

            new SPConfigurator.SPConfigurator().FeatureActivated(Properties);

            Assert.Equal("Old title", site.RootWeb.Title);
            Assert.Equal(0, Catalogue.Count);
            Assert.Null(Policy.GetPolicy(document));
        }

        [Fact]
        public void APolicyAlreadyCataloguedIsNotAddedAgain()
        {
            PolicyCollection.Add(site, Manifest("Retention"));

            new SPConfigurator.SPConfigurator().FeatureActivated(Properties);

            Assert.Equal(1, Catalogue.Count);
        }

        [Fact]
        public void OnlyUnsealedContentTypesTakeThePolicyInPlaceOfTheirOwn()
        {
            PolicyCollection.Add(site, Manifest("Old"));
            Policy.CreatePolicy(document, Catalogue[0]);
            Policy.CreatePolicy(locked, Catalogue[0]);

            new SPConfigurator.SPConfigurator().FeatureActivated(Properties);

            Assert.Equal("Retention", Policy.GetPolicy(document).Name);
            Assert.Equal("Old", Policy.GetPolicy(locked).Name);
        }

        [Fact]
        public void AnErrorIsWrittenToTheLogInTemp()
        {
            site.RootWeb.PublishingFeatureActivated = false;

            new SPConfigurator.SPConfigurator().FeatureActivated(Properties);

            Assert.Contains("The SPWeb must be a PublishingWeb", File.ReadAllText(LogPath));
        }
    }
}
