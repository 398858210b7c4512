// Stand-in for SharePoint 2010's information policy object model (Microsoft.Office.RecordsManagement.InformationPolicy):
// SharePoint is a server farm that can't be had here. Each site has an in-memory catalogue of policies, each content
// type at most one policy. A manifest here is XML whose root Policy element holds a Name element.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Xml;
using Microsoft.SharePoint;

namespace Microsoft.Office.RecordsManagement.InformationPolicy
{
    public class PolicyCatalog
    {
        public PolicyCatalog(SPSite site)
        {
            PolicyList = PolicyCollection.Of(site);
        }

        public PolicyCollection PolicyList { get; }
    }

    public class PolicyCollection
    {
        private static readonly ConditionalWeakTable<SPSite, PolicyCollection> siteCatalogs = new ConditionalWeakTable<SPSite, PolicyCollection>();
        private readonly List<Policy> policies = new List<Policy>();

        internal static PolicyCollection Of(SPSite site) => siteCatalogs.GetOrCreateValue(site);

        public int Count => policies.Count;
        public Policy this[int index] => policies[index];

        /// <summary>Puts the policy that the manifest describes into the site's catalogue.</summary>
        public static void Add(SPSite site, string manifest) => Of(site).policies.Add(Policy.FromManifest(manifest));
    }

    public class Policy
    {
        private static readonly ConditionalWeakTable<SPContentType, Policy> contentTypePolicies = new ConditionalWeakTable<SPContentType, Policy>();

        private Policy(string name)
        {
            Name = name;
        }

        public string Name { get; }

        internal static Policy FromManifest(string manifest)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(manifest);
            string name = doc.DocumentElement.Name == "Policy" ? doc.DocumentElement["Name"]?.InnerText.Trim() : null;
            if (string.IsNullOrEmpty(name))
                throw new ArgumentException("The policy manifest names no policy.", nameof(manifest));
            return new Policy(name);
        }

        /// <summary>
        /// Only a Policy root with a non-empty Name is required here, unlike SharePoint, which
        /// validates the whole manifest against its schema.
        /// </summary>
        public static void ValidateManifest(string manifest) => FromManifest(manifest);

        public static Policy GetPolicy(SPContentType contentType) =>
            contentTypePolicies.TryGetValue(contentType, out Policy policy) ? policy : null;

        public static void DeletePolicy(SPContentType contentType) => contentTypePolicies.Remove(contentType);

        public static void CreatePolicy(SPContentType contentType, Policy policy) => contentTypePolicies.AddOrUpdate(contentType, policy);
    }
}
