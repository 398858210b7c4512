// Does SharePoint's part for the feature: sets up a stand-in publishing site, activates the feature on it,
// prints the site, deactivates the feature and prints the site again.
using System;
using System.IO;
using Microsoft.Office.RecordsManagement.InformationPolicy;
using Microsoft.SharePoint;

namespace ActivateFeature
{
    public static class Program
    {
        /// <summary>
        /// A publishing site at the URL that the shipped Config/AppConfig.xml names, with the list that it names
        /// </summary>
        public static SPSite CreateSite()
        {
            // Tests match this URL against the config's title and site-policy entries; a config
            // that names another URL leaves the title and the site policies alone.
            SPSite site = new SPSite("http://sharepoint/sites/bestpractice");
            // Without this flag the web is not a publishing web, and activation is expected to
            // throw ArgumentException, log the failure and leave the site unchanged.
            site.RootWeb.PublishingFeatureActivated = true;
            site.RootWeb.Title = "Publishing Site";
            site.RootWeb.MasterUrl = "/_catalogs/masterpage/nightandday.master";
            site.RootWeb.CustomMasterUrl = "/_catalogs/masterpage/v4.master";
            // Only View is audited before activation, and deactivation is expected to restore
            // exactly this value.
            site.Audit.AuditFlags = SPAuditMaskType.View;
            SPList list = site.RootWeb.Lists.Add("Documents");
            list.ContentTypesEnabled = true;
            // The order matters: tests read index 0 as the unsealed type and index 1 as the sealed
            // one, which keeps any policy it already has.
            list.ContentTypes.Add(new SPContentType { Name = "Document" });
            list.ContentTypes.Add(new SPContentType { Name = "Sealed Document", Sealed = true });
            return site;
        }

        /// <param name="args">The feature folder; by default the folder that holds the shipped Config</param>
        public static void Main(string[] args)
        {
            SPSite site = CreateSite();
            // With no argument, the program's base directory is used; GetFullPath makes a relative
            // argument absolute, and any trailing separator is trimmed, so "feature/" ends up as
            // an absolute path ending in "feature".
            SPFeatureReceiverProperties properties = new SPFeatureReceiverProperties
            {
                Feature = new SPFeature { Parent = site },
                Definition = new SPFeatureDefinition { RootDirectory = Path.TrimEndingDirectorySeparator(Path.GetFullPath(args.Length > 0 ? args[0] : AppContext.BaseDirectory)) },
            };
            Console.WriteLine("Feature folder: " + properties.Definition.RootDirectory);

            // One receiver and one properties object serve both calls, so deactivation sees the
            // same site and feature folder as activation.
            SPConfigurator.SPConfigurator receiver = new SPConfigurator.SPConfigurator();
            receiver.FeatureActivated(properties);
            Print("After FeatureActivated", site);
            receiver.FeatureDeactivating(properties);
            Print("After FeatureDeactivating", site);
        }

        static void Print(string heading, SPSite site)
        {
            SPWeb web = site.RootWeb;
            Console.WriteLine();
            Console.WriteLine(heading + ": " + site.Url);
            Console.WriteLine("  Title: " + web.Title);
            Console.WriteLine("  Master page: " + web.MasterUrl);
            Console.WriteLine("  System master page: " + web.CustomMasterUrl);
            Console.WriteLine("  Audit flags: " + site.Audit.AuditFlags);
            for (int i = 0; i < web.Lists.Count; i++)
            {
                SPList list = web.Lists[i];
                Console.WriteLine("  List " + list.Title + ": content-type management " + (list.ContentTypesEnabled ? "on" : "off"));
                for (int j = 0; j < list.ContentTypes.Count; j++)
                {
                    SPContentType ct = list.ContentTypes[j];
                    // GetPolicy returns null for a content type with no policy assigned, and that
                    // prints as "none".
                    Console.WriteLine("    Content type " + ct.Name + (ct.Sealed ? " (sealed)" : "") + ": policy " + (Policy.GetPolicy(ct)?.Name ?? "none"));
                }
            }
            // Catalogues are kept per SPSite instance, so a freshly built PolicyCatalog still
            // lists every policy added for this site.
            PolicyCollection catalogue = new PolicyCatalog(site).PolicyList;
            for (int i = 0; i < catalogue.Count; i++)
                Console.WriteLine("  Site policy: " + catalogue[i].Name);
        }
    }
}
