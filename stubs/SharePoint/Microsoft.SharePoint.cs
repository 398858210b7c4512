// Stand-in for SharePoint 2010's server object model (Microsoft.SharePoint): SharePoint is a server farm
// that can't be had here. An in-memory site with only the members that SPBestPractice.cs calls, plus what
// SharePoint's side needs to set a site up. Changes stand at once, so each Update() has nothing left to save.
using System;
using System.Collections.Generic;

namespace Microsoft.SharePoint
{
    public abstract class SPFeatureReceiver
    {
        public virtual void FeatureActivated(SPFeatureReceiverProperties properties) { }
        public virtual void FeatureDeactivating(SPFeatureReceiverProperties properties) { }
        public virtual void FeatureInstalled(SPFeatureReceiverProperties properties) { }
        public virtual void FeatureUninstalling(SPFeatureReceiverProperties properties) { }
    }

    public class SPFeatureReceiverProperties
    {
        public SPFeature Feature { get; set; }
        public SPFeatureDefinition Definition { get; set; }
    }

    public class SPFeature
    {
        /// <summary>The SPSite or SPWeb that the feature is activated on.</summary>
        public object Parent { get; set; }
    }

    public class SPFeatureDefinition
    {
        /// <summary>The feature's folder.</summary>
        public string RootDirectory { get; set; }
    }

    public class SPSite
    {
        /// <summary>
        /// Any URL gives a new empty site here, whereas SharePoint opens an existing site.
        /// </summary>
        public SPSite(string url)
        {
            Url = url;
        }

        public string Url { get; }
        public SPWeb RootWeb { get; } = new SPWeb();
        public SPAudit Audit { get; } = new SPAudit();
    }

    public class SPWeb
    {
        public string Title { get; set; }
        public string MasterUrl { get; set; }
        public string CustomMasterUrl { get; set; }
        public SPListCollection Lists { get; } = new SPListCollection();
        /// <summary>Set by SharePoint's side when it makes this web a publishing web.</summary>
        public bool PublishingFeatureActivated { get; set; }

        public void Update() { }
    }

    public class SPListCollection
    {
        private readonly List<SPList> lists = new List<SPList>();

        public int Count => lists.Count;
        public SPList this[int index] => lists[index];
        public SPList this[string title] =>
            lists.Find(list => list.Title == title) ?? throw new ArgumentException("List '" + title + "' does not exist.", nameof(title));

        /// <summary>
        /// This returns the list, unlike SharePoint, whose Add also takes a description and
        /// template and returns a Guid.
        /// </summary>
        public SPList Add(string title)
        {
            SPList list = new SPList { Title = title };
            lists.Add(list);
            return list;
        }
    }

    public class SPList
    {
        public string Title { get; set; }
        public bool ContentTypesEnabled { get; set; }
        public SPContentTypeCollection ContentTypes { get; } = new SPContentTypeCollection();

        public void Update() { }
    }

    public class SPContentTypeCollection
    {
        private readonly List<SPContentType> contentTypes = new List<SPContentType>();

        public int Count => contentTypes.Count;
        public SPContentType this[int index] => contentTypes[index];

        public void Add(SPContentType contentType) => contentTypes.Add(contentType);
    }

    public class SPContentType
    {
        public string Name { get; set; }
        public bool Sealed { get; set; }
    }

    public class SPListItem
    {
    }

    public class SPAudit
    {
        public SPAuditMaskType AuditFlags { get; set; }

        public void Update() { }
    }

    [Flags]
    public enum SPAuditMaskType
    {
        CheckOut = 1 << 0,
        CheckIn = 1 << 1,
        View = 1 << 2,
        Delete = 1 << 3,
        Update = 1 << 4,
        ProfileChange = 1 << 5,
        SchemaChange = 1 << 6,
        Undelete = 1 << 7,
        Move = 1 << 8,
        Copy = 1 << 9,
        Search = 1 << 10,
        SecurityChange = 1 << 11,
    }
}
