using Microsoft.SharePoint;
using Microsoft.SharePoint.Publishing;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Xml;
using System.Xml.Serialization;
namespace SPConfigurator
{
    /// <summary>
    /// This class handles events raised during feature activation, deactivation, installation, uninstallation, and upgrade.
    /// </summary>
    /// <remarks>
    /// The GUID attached to this class may be used during packaging and should not be modified.
    /// </remarks>

    #region Feature Receiver

    [Guid("4e0d8d63-44c7-4b76-a832-988d3df30c98")]
    public class SPConfigurator : SPFeatureReceiver
    {
        const string TEMPVAR = "TEMP";                      // temporary location for file log
        const string LogTextPath = "SPConfiguratorLog.txt"; // temp path for file log
        
        /// <summary>
        /// REM: Logs data to the TEMP directory on the machine
        /// </summary>
        /// <param name="toLog">What text gets logged</param>
        static void LogToTempFolder(string toLog)
        {
            // If TEMP is unset, the path is just the file name, so the log goes to the process's
            // current directory.
            string tmpPath = System.IO.Path.Combine(System.Environment.GetEnvironmentVariable(TEMPVAR) ?? string.Empty, LogTextPath);
            // CreateText overwrites the file, so only the latest message is kept.
            using (System.IO.StreamWriter textFile = System.IO.File.CreateText(tmpPath))
            {
                // Only the time of day is written, with no date.
                textFile.WriteLine(toLog + ": " + DateTime.Now.ToLongTimeString());
                textFile.Flush();
            }
        }
        
        public override void FeatureActivated(SPFeatureReceiverProperties properties)
        {
            
            // A new instance is created for each event, so nothing in memory carries over to
            // deactivation. Retract depends on the file saved on disk.
            AppSettingsModifier app = new AppSettingsModifier();
            app.LoadSPSiteWithSDP(properties);
        }


        public override void FeatureInstalled(SPFeatureReceiverProperties properties)
        {
        }


        /// <summary>
        /// Runs before the feature is removed, so the site can still be read and changed.
        /// </summary>
        public override void FeatureDeactivating(SPFeatureReceiverProperties properties)
        {
            AppSettingsModifier app = new AppSettingsModifier();
            app.RetractSettings(properties);
        }


        public override void FeatureUninstalling(SPFeatureReceiverProperties properties)
        {
        }

        /// <summary>
        /// This class modifies the values inside of SharePoint UI and adds this to our application
        /// </summary>
        public class AppSettingsModifier
        {
            /// <summary>
            /// Both paths are relative to the feature's RootDirectory.
            /// </summary>
            private const string XMLCONFIGFILE = @"/Config/AppConfig.xml";                  // this is copied in with this name during build
            /// <summary>
            /// Written on activation and read on deactivation. Despite the extension, it holds
            /// XmlSerializer output.
            /// </summary>
            private const string XMLRETRACTCONFIGFILE = @"/Config/RetractAppConfig.bin";    // name of the XML retract file
            
            SPSite site;                                // SPSite object 
            SPListItem SPListItem;                      // needed but doesn't appear to be used
            SPWeb web;                                  // SPWeb object
            PublishingWeb publishingWeb;                // needed but doesn't appear to be used
            SPListCollection lists;                     // List collection
            SPContentTypeCollection contentypes;        // needed but doesn't appear to be used
            SPAudit siteAudit;                          // the auditing object is used to query auditing enabled/disabled
            private XmlDocument xmlDoc = new XmlDocument();
            
            private AppSettingsContainer AppSettings;                   // used to store settings from our configuration file
            private AppSettingsContainer ExistingAppSettingsBeforeSDP;  // used to store settings before we tweek them.
            private AppSettingsContainer CurrentAppSettingsAfterSDP;    // used to store settings as they are on the site now

            /// <summary>
            /// Constructor for accessing the web site
            /// </summary>
            /// <remarks>This is used when the user wants to directly modify a web site thru the front end</remarks>
            public AppSettingsModifier()
            {
            }

            /// <summary>
            /// This function loads existing settings from the SPSite and stores them in an appSetting container to use and later apply
            /// to the web site so we can always retract the settings
            /// </summary>
            /// <param name="properties">The properties of a feature defined on a SharePoint site. Feature event handlers implement this class.</param>
            /// <param name="site">Represents a SharePoint site collection. No inheritable members. Contains a collection of SPWeb objects, each of which represents a SharePoint web site.</param>
            private AppSettingsContainer LoadExistingAppSettingsFromSPSite(SPFeatureReceiverProperties properties, SPSite site)
            {
                // Master page entries follow the config's order and types. With duplicate types,
                // the retract lookup uses the first one.
                ExistingAppSettingsBeforeSDP = new AppSettingsContainer();

                List<ApplyMasterPage> MasterPage = new List<ApplyMasterPage>();

					if (AppSettings.ApplyMasterPages != null)
					{
						 MasterPage = new List<ApplyMasterPage>();
						 foreach (ApplyMasterPage AMP in AppSettings.ApplyMasterPages)
						 {
							 ApplyMasterPage CurrentMasterPage = new ApplyMasterPage();
							 switch (AMP.MasterPageType)
							 {
								 case MasterPageType.RegularMasterPage:
									 CurrentMasterPage.Name = web.MasterUrl;
									 CurrentMasterPage.MasterPageType = MasterPageType.RegularMasterPage;
									 break;
								 case MasterPageType.SystemMasterPage:
									 CurrentMasterPage.Name = web.CustomMasterUrl;
									 CurrentMasterPage.MasterPageType = MasterPageType.SystemMasterPage;
									 break;
							 }
							 MasterPage.Add(CurrentMasterPage);
						 }
					}

					// With no master pages in the config, this is an empty list rather than null.
					ExistingAppSettingsBeforeSDP.ApplyMasterPages = MasterPage;

					// Site is null for a web-scoped feature. Audit, list and title snapshots then
					// stay null, and the retract path skips those three sections.
					if (site != null)
					{
						AppSettingsContainer CurrentAppSettings = LoadCurrentAppSettingsFromSPSite(properties, site);
						ExistingAppSettingsBeforeSDP.AuditControl = CurrentAppSettings.AuditControl;
						ExistingAppSettingsBeforeSDP.ListSettings = CurrentAppSettings.ListSettings;
						// Every configured title entry records the root web's current title,
						// whatever its Site value. On retract, only entries whose Site equals
						// site.Url are applied.
						ExistingAppSettingsBeforeSDP.WebTitles = AppSettings.WebTitles?.Select(WT => new Title { Site = WT.Site, Name = site.RootWeb.Title }).ToList();
					}

					return ExistingAppSettingsBeforeSDP;
            }
            

            private AppSettingsContainer LoadCurrentAppSettingsFromSPSite(SPFeatureReceiverProperties properties, SPSite site)
            {
                CurrentAppSettingsAfterSDP = new AppSettingsContainer();

                // Left empty; expiration policies are never snapshotted.
                List<ExpirationPolicy> ExpPolicies = new List<ExpirationPolicy>();

                List<ApplyMasterPage> MasterPage = new List<ApplyMasterPage>();

                // A fresh AuditControls has every field null, so each check below always fills the
                // field. The snapshot therefore holds all eight values, which lets the retract
                // path cast them to bool.
                AuditControls AuditCtrl = new AuditControls();

                List<ListContentTypeManagement> ListCMgmt = new List<ListContentTypeManagement>();

                if (AppSettings.ApplyMasterPages != null)
                {
                    MasterPage = new List<ApplyMasterPage>();
                    foreach (ApplyMasterPage AMP in AppSettings.ApplyMasterPages)
                    {
                        ApplyMasterPage CurrentMasterPage = new ApplyMasterPage();
                        switch (AMP.MasterPageType)
                        {
                            case MasterPageType.RegularMasterPage:
                                CurrentMasterPage.Name = web.MasterUrl;
                                CurrentMasterPage.MasterPageType = MasterPageType.RegularMasterPage;
                                break;
                            case MasterPageType.SystemMasterPage:
                                CurrentMasterPage.Name = web.CustomMasterUrl;
                                CurrentMasterPage.MasterPageType = MasterPageType.SystemMasterPage;
                                break;
                        }
                        MasterPage.Add(CurrentMasterPage);
                    }
                }
                // All eight audit fields are recorded even when the config names only some. The
                // apply step uses just the ones the config names.
                if (AppSettings.AuditControl != null)
                {
                    siteAudit = site.Audit;
                    if (AuditCtrl.CheckingInOut == null)
                    {
                        // A paired setting counts as on only if both of its bits are set. Example:
                        // CheckIn set and CheckOut clear gives false.
                        AuditCtrl.CheckingInOut = ((siteAudit.AuditFlags & SPAuditMaskType.CheckIn) == SPAuditMaskType.CheckIn && (siteAudit.AuditFlags & SPAuditMaskType.CheckOut) == SPAuditMaskType.CheckOut);
                    }
                    if (AuditCtrl.DeletingRestoring == null)
                    {
                        AuditCtrl.DeletingRestoring = ((siteAudit.AuditFlags & SPAuditMaskType.Delete) == SPAuditMaskType.Delete && (siteAudit.AuditFlags & SPAuditMaskType.Undelete) == SPAuditMaskType.Undelete);
                    }
                    if (AuditCtrl.EditingItems == null)
                    {
                        AuditCtrl.EditingItems = ((siteAudit.AuditFlags & SPAuditMaskType.Update) == SPAuditMaskType.Update);
                    }
                    if (AuditCtrl.EditingUsersPermissions == null)
                    {
                        AuditCtrl.EditingUsersPermissions = ((siteAudit.AuditFlags & SPAuditMaskType.SecurityChange) == SPAuditMaskType.SecurityChange);
                    }
                    if (AuditCtrl.EditingContentTypes == null)
                    {
                        AuditCtrl.EditingContentTypes = ((siteAudit.AuditFlags & SPAuditMaskType.SchemaChange) == SPAuditMaskType.SchemaChange) && ((siteAudit.AuditFlags & SPAuditMaskType.ProfileChange) == SPAuditMaskType.ProfileChange);
                    }
                    if (AuditCtrl.MovingCopying == null)
                    {
                        AuditCtrl.MovingCopying = ((siteAudit.AuditFlags & SPAuditMaskType.Move) == SPAuditMaskType.Move) && ((siteAudit.AuditFlags & SPAuditMaskType.Copy) == SPAuditMaskType.Copy);
                    }
                    if (AuditCtrl.OpeningDownloadingDocuments == null)
                    {
                        AuditCtrl.OpeningDownloadingDocuments = ((siteAudit.AuditFlags & SPAuditMaskType.View) == SPAuditMaskType.View);
                    }
                    if (AuditCtrl.SearchingSiteContent == null)
                    {
                        AuditCtrl.SearchingSiteContent = ((siteAudit.AuditFlags & SPAuditMaskType.Search) == SPAuditMaskType.Search);
                    }
                }
                if (AppSettings.ListSettings != null)
                {
                    foreach (ListContentTypeManagement list in AppSettings.ListSettings)
                    {
                        ListContentTypeManagement CurrentListCTMgmt = new ListContentTypeManagement();
                        try
                        {
                            // The title indexer throws when no such list exists. The error is
                            // logged and the entry is still added with default values, so it has a
                            // null Name.
                            SPList spList = lists[list.Name];
                            CurrentListCTMgmt.AllowContentTypeManagement = spList.ContentTypesEnabled;
                            CurrentListCTMgmt.Name = list.Name;
                        }
                        catch (Exception lex)
                        {
                            LogToTempFolder(lex.Message);
                        }
                        ListCMgmt.Add(CurrentListCTMgmt);
                    }
                }
                
                CurrentAppSettingsAfterSDP.ExpirationPolicies = ExpPolicies;
                CurrentAppSettingsAfterSDP.ApplyMasterPages = MasterPage;
                CurrentAppSettingsAfterSDP.AuditControl = AuditCtrl;
                CurrentAppSettingsAfterSDP.ListSettings = ListCMgmt;
                return CurrentAppSettingsAfterSDP;
            }

            /// <summary>
            /// This method opens up the XML file describing the things that we need to open on the site
            /// </summary>
            /// <param name="properties">The properties of a feature defined on a SharePoint site. Feature event handlers implement this class.</param>
            private AppSettingsContainer LoadSettingsFromAppConfig(SPFeatureReceiverProperties properties)
            {
                // DTDs and external entities referenced by the file are not fetched.
                xmlDoc.XmlResolver = null;
                // RootDirectory has no trailing separator, so the constant supplies the leading
                // slash.
                xmlDoc.Load(properties.Definition.RootDirectory + XMLCONFIGFILE);
                
                XmlElement root;
                AppSettingsContainer LoadFromAppSettings = new AppSettingsContainer();
                
                root = xmlDoc.DocumentElement;
                
                List<Title> WebTitles = new List<Title>();
                List<ExpirationPolicy> ExpPolicies = new List<ExpirationPolicy>();
                List<ApplyMasterPage> MasterPage = new List<ApplyMasterPage>();
                AuditControls AuditCtrl = new AuditControls();
                List<ListContentTypeManagement> ListCMgmt = new List<ListContentTypeManagement>();
                
                // Unrecognised section names are ignored. A section that is absent leaves its
                // property null, and the later steps read null as "leave this setting alone".
                foreach (XmlNode node in root.ChildNodes)
                {
                    switch (node.Name)
                    {
                        case "WebTitles":
                            // Every child of a section must be an element. An XML comment inside a
                            // section throws InvalidCastException.
                            foreach (XmlElement el in node.ChildNodes)
                            {
                                Title webTitle = new Title();
                                // GetAttribute returns an empty string when the attribute is
                                // absent.
                                webTitle.Name = el.GetAttribute("Name");
                                webTitle.Site = el.GetAttribute("Site");
                                WebTitles.Add(webTitle);
                            }
                            LoadFromAppSettings.WebTitles = WebTitles;
                            break;
                        case "ExpirationPolicies":
                            foreach (XmlElement el in node.ChildNodes)
                            {
                                ExpirationPolicy expirationPolicy = new ExpirationPolicy();
                                expirationPolicy.Type = el.GetAttribute("Type");
                                expirationPolicy.Name = el.GetAttribute("Name");
                                expirationPolicy.Policy = el.GetAttribute("Policy");
                                ExpPolicies.Add(expirationPolicy);
                            }
                            LoadFromAppSettings.ExpirationPolicies = ExpPolicies;
                            break;
                        case "MasterPages":
                            foreach (XmlElement el in node.ChildNodes)
                            {
                                ApplyMasterPage ApplyMasterPage = new ApplyMasterPage();
                                // Any other element name keeps the enum default, SystemMasterPage.
                                switch (el.Name)
                                {
                                    case "ApplySystemMasterPage":
                                        ApplyMasterPage.MasterPageType = MasterPageType.SystemMasterPage;
                                        break;
                                    case "ApplyMasterPage":
                                        ApplyMasterPage.MasterPageType = MasterPageType.RegularMasterPage;
                                        break;
                                }
                                foreach (XmlAttribute att in el.Attributes)
                                {
                                    switch (att.Name)
                                    {
                                        case "Name":
                                            ApplyMasterPage.Name = att.Value;
                                            break;
                                    }
                                }
                                MasterPage.Add(ApplyMasterPage);
                            }
                            LoadFromAppSettings.ApplyMasterPages = MasterPage;
                            break;
                        case "ListSettings":
                            foreach (XmlElement el in node.ChildNodes)
                            {
                                ListContentTypeManagement ListManagement = new ListContentTypeManagement();
                                ListManagement.Name = el.GetAttribute("Name");
                                // Boolean.Parse accepts "true" or "false" in any case. A missing
                                // attribute gives an empty string, which throws FormatException.
                                // Nothing here catches it, so the feature event fails.
                                ListManagement.AllowContentTypeManagement = Boolean.Parse(el.GetAttribute("AllowContentTypeManagement"));
                                ListCMgmt.Add(ListManagement);
                            }
                            LoadFromAppSettings.ListSettings = ListCMgmt;
                            break;
                        case "AuditControl":
                            // Audit elements that are absent stay null, so those flags are left as
                            // they are.
                            foreach (XmlElement el in node.ChildNodes)
                            {
                                switch (el.Name)
                                {
                                    case "OpeningDownloadingDocuments":
                                        AuditCtrl.OpeningDownloadingDocuments = Boolean.Parse(el.InnerText);
                                        break;
                                    case "EditingItems":
                                        AuditCtrl.EditingItems = Boolean.Parse(el.InnerText);
                                        break;
                                    case "CheckingInOut":
                                        AuditCtrl.CheckingInOut = Boolean.Parse(el.InnerText);
                                        break;
                                    case "MovingCopying":
                                        AuditCtrl.MovingCopying = Boolean.Parse(el.InnerText);
                                        break;
                                    case "DeletingRestoring":
                                        AuditCtrl.DeletingRestoring = Boolean.Parse(el.InnerText);
                                        break;
                                    case "EditingContentTypes":
                                        AuditCtrl.EditingContentTypes = Boolean.Parse(el.InnerText);
                                        break;
                                    case "SearchingSiteContent":
                                        AuditCtrl.SearchingSiteContent = Boolean.Parse(el.InnerText);
                                        break;
                                    case "EditingUsersPermissions":
                                        AuditCtrl.EditingUsersPermissions = Boolean.Parse(el.InnerText);
                                        break;
                                }
                            }
                            LoadFromAppSettings.AuditControl = AuditCtrl;
                            break;
                   }
                }
                
                return LoadFromAppSettings;
            }

            /// <summary>
            /// This function tweaks the SPSite settings to match what is defined in the XML file
            /// </summary>
            /// <param name="properties"></param>
            /// <remarks>
            /// 1) Initialize this web object - The web object provides the loaded site to work with.
            /// 2) Loads up which settings that we are to change from the XMLFile - The LoadSettingsFromAppConfig function provides us information to be able to 
            /// compare our current site settings with the settings in the configuration file. This is used so we can change the settings on the site but allows us
            /// an easy way to undo the changed settings on the site.
            /// 3) Loads up the site settings for the web site we are going to be modifiying. - The LoadSettingsFromSPSite enables us to store all the site values we are going to
            /// change so we can revert the setttings when we are deactivating the feature.
            /// 4) Applies the XMLFile settings to the web site. - ApplySettingstoSPSite takes the settings stored in the XML file and adjusts them to fit.
            /// </remarks>
            public void LoadSPSiteWithSDP(SPFeatureReceiverProperties properties)
            {
                // InitWeb must run first because it sets site, web and lists. The config is loaded
                // before the snapshot, since the snapshot covers only the sections the config
                // names. The snapshot is taken before ApplySettingstoSPSite so it holds the values
                // as they were before the change.
                InitWeb(properties);
                AppSettings = LoadSettingsFromAppConfig(properties);
                ExistingAppSettingsBeforeSDP = LoadExistingAppSettingsFromSPSite(properties, site);
                // A failed write is only logged and activation still goes ahead. Deactivation then
                // reads no saved state.
                SaveExistingAppSettingsinXML(properties.Definition.RootDirectory + XMLRETRACTCONFIGFILE, ExistingAppSettingsBeforeSDP);

                ApplySettingstoSPSite(AppSettings, ExistingAppSettingsBeforeSDP, null, true, properties);
            }

            /// <summary>
            /// Applies the settings from App settings container onto the SPSite object
            /// </summary>
            /// <param name="AppSettings"></param>
            /// <remarks>The following code will set the actions against the aspects on our web site, we can undo things later by calling the retract settings method</remarks>
            private void ApplySettingstoSPSite(AppSettingsContainer AppSettings, AppSettingsContainer ExistingAppSettingsBeforeSDP, AppSettingsContainer CurrentAppSettingsBeforeSDP, bool DeployOrRetract, SPFeatureReceiverProperties properties)
            {
                // Each section has its own try block, so a failure in one section does not stop
                // the others.
                try
                {
                        // Expiration policies are applied only on activation; the snapshot records
                        // nothing for them.
                        if (AppSettings.ExpirationPolicies != null && DeployOrRetract == true)
                        {

                            try
                            {
                                foreach (ExpirationPolicy EP in AppSettings.ExpirationPolicies)
                                {
                                    if (EP.Type == "Site")
                                    {
                                        if (site != null)
                                        {
                                            // This is an exact, case-sensitive string comparison
                                            // with the site URL.
                                            if (site.Url == EP.Name)
                                            {
                                                Microsoft.Office.RecordsManagement.InformationPolicy.PolicyCatalog PolCatalog = new Microsoft.Office.RecordsManagement.InformationPolicy.PolicyCatalog(site);
                                                Microsoft.Office.RecordsManagement.InformationPolicy.PolicyCollection PolCollection = PolCatalog.PolicyList;
                                                bool PolicyIsNew = true;
                                                for (int i = 0; i < PolCollection.Count; i++)
                                                {
                                                    if (PolCollection[i].Name == EP.Policy)
                                                    {
                                                        PolicyIsNew = false;
                                                        break;
                                                    }
                                                }
                                                // A policy is added only when no catalogued policy
                                                // has the same name, so activating again does not
                                                // add a second copy.
                                                if (PolicyIsNew)
                                                {
                                                    XmlDocument xmlDoc = new XmlDocument();
                                                    xmlDoc.XmlResolver = null;
                                                    // The manifest file name is built from the Policy
                                                    // attribute.
                                                    xmlDoc.Load(properties.Definition.RootDirectory + @"/ExpirationPolicy/" + EP.Policy + ".xml");
                                                    // An invalid manifest throws into the surrounding
                                                    // catch, which stops all remaining expiration policy
                                                    // entries, including the ContentType pass.
                                                    Microsoft.Office.RecordsManagement.InformationPolicy.Policy.ValidateManifest(xmlDoc.OuterXml);
                                                    Microsoft.Office.RecordsManagement.InformationPolicy.PolicyCollection.Add(site, xmlDoc.OuterXml);
                                                }
                                            }
                                        }
                                    }
                                    
                                }
                                
                                // This pass runs after all site-level policies have been added, so
                                // a ContentType entry can use a policy the first pass just
                                // created.
                                foreach (ExpirationPolicy EP in AppSettings.ExpirationPolicies)
                                {
                                    if (EP.Type == "ContentType")
                                    {
                                        if (site != null)
                                        {
                                            Microsoft.Office.RecordsManagement.InformationPolicy.PolicyCatalog PolCatalog = new Microsoft.Office.RecordsManagement.InformationPolicy.PolicyCatalog(site);
                                            Microsoft.Office.RecordsManagement.InformationPolicy.PolicyCollection PolCollection = PolCatalog.PolicyList;
                                            bool PolicyIsCatalogued = false;
                                            for (int i = 0; i < PolCollection.Count; i++)
                                            {
                                                if (PolCollection[i].Name == EP.Policy)
                                                {
                                                    PolicyIsCatalogued = true;
                                                    break;
                                                }
                                            }
                                            if (PolicyIsCatalogued)
                                            {
                                                if (lists[EP.Name] != null)
                                                {
                                                    SPList list = lists[EP.Name];
                                                    if (list.ContentTypesEnabled)
                                                    {
                                                        for (int i = 0; i < list.ContentTypes.Count; i++)
                                                        {
                                                            SPContentType ct = list.ContentTypes[i];
                                                            // PolicyIsCatalogued guarantees a match below. If
                                                            // several policies share the name, the last one
                                                            // wins.
                                                            Microsoft.Office.RecordsManagement.InformationPolicy.Policy currentPolicy = PolCollection[0];
                                                            for (int j = 0; j < PolCollection.Count; j++)
                                                            {
                                                                if (PolCollection[j].Name == EP.Policy)
                                                                {
                                                                    currentPolicy = PolCollection[j];
                                                                }
                                                            }
                                                            // An existing policy on the content type is
                                                            // replaced, not merged. Sealed content types are
                                                            // skipped in both cases.
                                                            if (Microsoft.Office.RecordsManagement.InformationPolicy.Policy.GetPolicy(ct) != null)
                                                            {
                                                                if (ct.Sealed == false)
                                                                {
                                                                    Microsoft.Office.RecordsManagement.InformationPolicy.Policy.DeletePolicy(ct);
                                                                    Microsoft.Office.RecordsManagement.InformationPolicy.Policy.CreatePolicy(ct, currentPolicy);
                                                                }
                                                            }
                                                            else
                                                            {
                                                                if (ct.Sealed == false)
                                                                {
                                                                    Microsoft.Office.RecordsManagement.InformationPolicy.Policy.CreatePolicy(ct, currentPolicy);
                                                                }
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }

                            }
                            catch (Exception fex)
                            {
                                LogToTempFolder(fex.Message);
                            }
                        }

                        // Activation applies the config titles and retract applies the saved ones.
                        // Retract also needs the config file to still contain a WebTitles section.
                        if (AppSettings.WebTitles != null && (DeployOrRetract == true || ExistingAppSettingsBeforeSDP.WebTitles != null))
                        {
                            try
                            {
                                foreach (Title WT in DeployOrRetract ? AppSettings.WebTitles : ExistingAppSettingsBeforeSDP.WebTitles)
                                {
                                    if (site != null)
                                    {
                                        if (site.Url == WT.Site)
                                        {
                                            web = site.RootWeb;
                                            // The title is persisted by web.Update at the end of
                                            // the method.
                                            web.Title = WT.Name;
                                        }
                                    }
                                    
                                }
                            }
                            catch (Exception xf)
                            {
                                LogToTempFolder(xf.Message);
                            }
                        }

                        // Master URLs are also persisted only by the final web.Update.
                        if (AppSettings.ApplyMasterPages != null && DeployOrRetract == true)
                        {
                            try
                            {
                                foreach (ApplyMasterPage AMP in AppSettings.ApplyMasterPages)
                                {
                                    switch (AMP.MasterPageType)
                                    {
                                        case MasterPageType.SystemMasterPage:
                                            web.CustomMasterUrl = AMP.Name;
                                            break;
                                        case MasterPageType.RegularMasterPage:
                                            web.MasterUrl = AMP.Name;
                                            break;
                                    }
                                }
                            }
                            catch (Exception xf)
                            {
                                LogToTempFolder(xf.Message);
                            }
                        }
                        else if (AppSettings.ApplyMasterPages != null && DeployOrRetract == false)
                        {
                            try
                            {
                                foreach (ApplyMasterPage AMP in AppSettings.ApplyMasterPages)
                                {
                                    // Find on a list of structs returns a default entry with a
                                    // null Name when no saved entry has this type. A null saved
                                    // list also yields null here. Either way the page falls back
                                    // to the default master page, which is what happens when no
                                    // retract file could be read.
                                    string SavedMasterPage = ExistingAppSettingsBeforeSDP.ApplyMasterPages?.Find(m => m.MasterPageType == AMP.MasterPageType).Name ?? @"/_catalogs/masterpage/default.master";
                                    switch (AMP.MasterPageType)
                                    {
                                        case MasterPageType.SystemMasterPage:
                                            web.CustomMasterUrl = SavedMasterPage;
                                            break;
                                        case MasterPageType.RegularMasterPage:
                                            web.MasterUrl = SavedMasterPage;
                                            break;
                                    }
                                }
                            }
                            catch (Exception xf)
                            {
                                LogToTempFolder(xf.Message);
                            }
                        }

                        // Activation applies the config values and retract applies the saved
                        // snapshot.
                        if (AppSettings.AuditControl != null && (DeployOrRetract == true || ExistingAppSettingsBeforeSDP.AuditControl != null))
                        {
                            try
                            {
                                siteAudit = site.Audit;
                                AuditControls AuditCtrl = DeployOrRetract ? AppSettings.AuditControl : ExistingAppSettingsBeforeSDP.AuditControl;
                                // The current mask is taken as the base, so audit bits not handled
                                // below keep their values.
                                SPAuditMaskType auditMask = siteAudit.AuditFlags;

                                // Each flag is changed only when the config file names it, even on
                                // retract, so a flag left out of the config is never touched.
                                // Paired flags are set or cleared together. Example: if only
                                // CheckIn was set before activation, the snapshot records
                                // CheckingInOut as false, so retract clears both CheckIn and
                                // CheckOut.
                                if (AppSettings.AuditControl.CheckingInOut != null)
                                    auditMask = (bool)AuditCtrl.CheckingInOut ? auditMask | SPAuditMaskType.CheckOut | SPAuditMaskType.CheckIn : auditMask & ~(SPAuditMaskType.CheckOut | SPAuditMaskType.CheckIn);

                                if (AppSettings.AuditControl.DeletingRestoring != null)
                                    auditMask = (bool)AuditCtrl.DeletingRestoring ? auditMask | SPAuditMaskType.Undelete | SPAuditMaskType.Delete : auditMask & ~(SPAuditMaskType.Undelete | SPAuditMaskType.Delete);

                                if (AppSettings.AuditControl.EditingItems != null)
                                    auditMask = (bool)AuditCtrl.EditingItems ? auditMask | SPAuditMaskType.Update : auditMask & ~SPAuditMaskType.Update;

                                if (AppSettings.AuditControl.EditingUsersPermissions != null)
                                    auditMask = (bool)AuditCtrl.EditingUsersPermissions ? auditMask | SPAuditMaskType.SecurityChange : auditMask & ~SPAuditMaskType.SecurityChange;

                                if (AppSettings.AuditControl.EditingContentTypes != null)
                                    auditMask = (bool)AuditCtrl.EditingContentTypes ? auditMask | SPAuditMaskType.SchemaChange | SPAuditMaskType.ProfileChange : auditMask & ~(SPAuditMaskType.SchemaChange | SPAuditMaskType.ProfileChange);

                                if (AppSettings.AuditControl.MovingCopying != null)
                                    auditMask = (bool)AuditCtrl.MovingCopying ? auditMask | SPAuditMaskType.Move | SPAuditMaskType.Copy : auditMask & ~(SPAuditMaskType.Move | SPAuditMaskType.Copy);

                                if (AppSettings.AuditControl.OpeningDownloadingDocuments != null)
                                    auditMask = (bool)AuditCtrl.OpeningDownloadingDocuments ? auditMask | SPAuditMaskType.View : auditMask & ~SPAuditMaskType.View;

                                if (AppSettings.AuditControl.SearchingSiteContent != null)
                                    auditMask = (bool)AuditCtrl.SearchingSiteContent ? auditMask | SPAuditMaskType.Search : auditMask & ~SPAuditMaskType.Search;

                                siteAudit.AuditFlags = auditMask;

                                // The new flags are not persisted until Update is called.
                                siteAudit.Update();
                            }
                            catch (Exception xf)
                            {
                                LogToTempFolder(xf.Message);
                            }

                        }

                        // Lists are matched by title. A saved entry whose Name matches no list
                        // title is ignored.
                        if (AppSettings.ListSettings != null && (DeployOrRetract == true || ExistingAppSettingsBeforeSDP.ListSettings != null))
                        {
                            try
                            {
                                foreach (ListContentTypeManagement LCTM in DeployOrRetract ? AppSettings.ListSettings : ExistingAppSettingsBeforeSDP.ListSettings)
                                {
                                    for (int i = 0; i < lists.Count; i++)
                                    {
                                        if (lists[i].Title == LCTM.Name)
                                        {
                                            SPList list = lists[LCTM.Name];
                                            list.ContentTypesEnabled = LCTM.AllowContentTypeManagement;
                                            list.Update();
                                        }
                                    }
                                }
                            }
                            catch (Exception xf)
                            {
                                LogToTempFolder(xf.Message);
                            }
                        }
                    // Runs even if a section above failed, so the changes that did succeed are
                    // still saved.
                    web.Update();
                }
                catch (Exception ex)
                {
                    LogToTempFolder(ex.Message);
                }
            }

            /// <summary>
            /// Serializes out the site information so we can use it for retracting 
            /// </summary>
            /// <param name="filePath"></param>
            /// <param name="AppSettingsBeforeSDP"></param>
            /// <remarks>This serializes the appsettings class which contains the old values from the site
            /// and stores it on disk.</remarks>
            private void SaveExistingAppSettingsinXML(string filePath, AppSettingsContainer AppSettingsBeforeSDP)
            {
                try
                {
                    // XmlSerializer needs public types with parameterless constructors and public
                    // fields, which is how the nested types below are declared.
                    XmlSerializer fmt = new XmlSerializer(typeof(AppSettingsContainer));
                    // FileMode.Create overwrites any earlier snapshot, so activating again
                    // replaces the saved state with the site state at that moment.
                    System.IO.Stream fs = new System.IO.FileStream(filePath, System.IO.FileMode.Create, System.IO.FileAccess.Write, System.IO.FileShare.None);
                    fmt.Serialize(fs, AppSettingsBeforeSDP);
                    fs.Close();
                }
                catch (Exception ex)
                {
                    LogToTempFolder(ex.Message);
                }
            }

            /// <summary>
            /// Since we serialized out the original values to the disk, we deserialize it back into memory so we can use it in the retract
            /// </summary>
            /// <param name="filePath"></param>
            public AppSettingsContainer LoadSettingsForRetract(string filePath)
            {
                // Returned unchanged, with every field null, if the file is missing or cannot be
                // deserialized.
                AppSettingsContainer ExistingAppSettingsBeforeSDP = new AppSettingsContainer();

                try
                {
                    XmlSerializer fmt = new XmlSerializer(typeof(AppSettingsContainer));
                    System.IO.Stream fs = new System.IO.FileStream(filePath, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.None);
                    XmlReader reader = XmlReader.Create(fs);
                    ExistingAppSettingsBeforeSDP = (AppSettingsContainer)fmt.Deserialize(reader);
                    reader.Close();
                    fs.Close();
                }
                catch (Exception xex)
                {
                    LogToTempFolder(xex.Message);
                }

                return ExistingAppSettingsBeforeSDP;
            }

            /// <summary>
            /// Initializes our SPWeb object
            /// </summary>
            /// <param name="properties">The properties of a feature defined on a SharePoint site. Feature event handlers implement this class.</param>
            private void InitWeb(SPFeatureReceiverProperties properties)
            {
                // First we test if the feature get deactivated a a site scope or a web scope
                site = properties.Feature.Parent as SPSite;

                // If not an SPSite then it must be an SPWeb
                web = properties.Feature.Parent as SPWeb;

                try
                {
                    // For a site-scoped feature, all work is done on the root web.
                    if (site != null)
                        web = site.RootWeb;

                    // Getting a reference to Lists
                    lists = web.Lists;

                    // Check if current web is a publishing web
                    if (PublishingWeb.IsPublishingWeb(web))
                    {
                        publishingWeb = PublishingWeb.GetPublishingWeb(web);
                    }
                    else
                        throw new ArgumentException("The SPWeb must be a PublishingWeb", "web");
                }
                catch (Exception ex)
                {
                    // The error is logged and then rethrown, so a non-publishing web makes
                    // activation or deactivation fail before anything changes.
                    LogToTempFolder(ex.Message);
                    throw;
                }
            }

            /// <summary>
            /// Removes all settings from our webside, all the settings were stored in a XML file when we activated the site. This method
            /// therefore will bind in the settings we had orignally stored and then use those settings to retract our implemetation to
            /// the site as it was before, or the master pages to straight out of the box SharePoint where none were stored.
            /// </summary>
            public void RetractSettings(SPFeatureReceiverProperties properties)
            {
                InitWeb(properties);

                // The config is read again at deactivation, so the sections retracted are the ones
                // in the current config file, not those present at activation.
                AppSettings = LoadSettingsFromAppConfig(properties);

                // When the file cannot be read, this yields a container with every field null.
                AppSettingsContainer ExistingAppSettingsBeforeSDP = LoadSettingsForRetract(properties.Definition.RootDirectory + XMLRETRACTCONFIGFILE);
                ApplySettingstoSPSite(AppSettings, ExistingAppSettingsBeforeSDP, null, false, properties);
                
                return;
                
            }
            
            /// <summary>
            /// Container to store our appSettings in
            /// </summary>
            /// <remarks>Uses an XML serializer to store the data</remarks>
            [Serializable()]
            public class AppSettingsContainer
            {
                /// <summary>
                /// Public fields let XmlSerializer write and read them. A field that is null is
                /// left out of the output and comes back null.
                /// </summary>
                public List<ExpirationPolicy> ExpirationPolicies;
                public List<ApplyMasterPage> ApplyMasterPages;
                public AuditControls AuditControl;
                public List<ListContentTypeManagement> ListSettings;
                public List<ContentType> ContentTypes;
                public List<Title> WebTitles;

                public AppSettingsContainer()
                {
                }
            }
            /// <summary>
            /// This class represents our Titiles so we can further use this class as a serializable custom XML class
            /// </summary>
            [Serializable()]
            public struct Title
            {
                public string Site;
                public string Name;
            }
            /// <summary>
            /// This class represents expiration policies so we can further use this class as a serializable custom XML class
            /// </summary>
            [Serializable()]
            public struct ExpirationPolicy
            {
                public string Type;
                public string Name;
                public string Policy;
            }
            /// <summary>
            /// This class represents our master page class so we an further use this class to store and serialize the values to XML
            /// </summary>
            [Serializable()]
            public enum MasterPageType
            {
                /// <summary>
                /// SystemMasterPage is value 0 and so is the default for an unset ApplyMasterPage.
                /// </summary>
                SystemMasterPage, RegularMasterPage
            }
            /// <summary>
            /// Used to store a reference to what is a master page, either a regular master page or a system master page
            /// </summary>
            [Serializable()]
            public struct ApplyMasterPage
            {
                public string Name;
                public MasterPageType MasterPageType;
            }
            /// <summary>
            /// This class represents a storage object so we can serialize this class out to be stored on the disk. Doesn't look like this object is used
            /// </summary>
            [Serializable()]
            public struct ContentType
            {
                public string Name;
                /// <summary>
                /// Policy isn't used
                /// </summary>
                public string Policy;
            }
            /// <summary>
            /// What are the values for our content management?
            /// </summary>
            [Serializable()]
            public struct ListContentTypeManagement
            {
                public string Name;
                public bool AllowContentTypeManagement;
            }
            /// <summary>
            /// Keeps track of our audit controls so we can serialize it to and from XML
            /// </summary>
            [Serializable()]
            public class AuditControls
            {
                /// <summary>
                /// Null means the setting is not named in the config and must be left as it is.
                /// </summary>
                public bool? OpeningDownloadingDocuments;
                public bool? EditingItems;
                public bool? CheckingInOut;
                public bool? MovingCopying;
                public bool? DeletingRestoring;
                public bool? EditingContentTypes;
                public bool? SearchingSiteContent;
                public bool? EditingUsersPermissions;
            }
        }
    }
    #endregion
}
