// Stand-in for SharePoint 2010's publishing object model (Microsoft.SharePoint.Publishing): SharePoint is a
// server farm that can't be had here. A web is a publishing web only when SharePoint's side made it one.
using Microsoft.SharePoint;

namespace Microsoft.SharePoint.Publishing
{
    public class PublishingWeb
    {
        private PublishingWeb()
        {
        }

        public static bool IsPublishingWeb(SPWeb web) => web.PublishingFeatureActivated;

        /// <summary>
        /// The web is ignored here, unlike SharePoint, whose PublishingWeb wraps the given web.
        /// </summary>
        public static PublishingWeb GetPublishingWeb(SPWeb web) => new PublishingWeb();
    }
}
