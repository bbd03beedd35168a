/*
 * Serializable manifest that groups the applications offered in one session with product,
 * platform, image and publish-date details. Its list of ApplicationContract items is what callers
 * iterate when each application is handed to the download manager.
 */
using System;
using System.Collections.Generic;

namespace Torritix.Updater.WindowsService.DownloadManagerApps
{
    [Serializable]
    public class ApplicationManifestContract
    {
        private List<ApplicationContract> m_applications;
        private string m_sessionId;
        private string m_applicationProductId;
        private string m_imageUrl;
        /// <summary>
        /// Holds default(DateTime) until a value is assigned.
        /// </summary>
        private DateTime m_publishDate;
        private string m_productPlatformId;

        /// <summary>
        /// Starts with an empty list so callers can add applications at once; the setter can still
        /// replace it with null.
        /// </summary>
        public ApplicationManifestContract()
        {
            Applications = new List<ApplicationContract>();
        }
        public List<ApplicationContract> Applications { get => m_applications; set => m_applications = value; }
        public string SessionId { get => m_sessionId; set => m_sessionId = value; }
        public string ApplicationProductId { get => m_applicationProductId; set => m_applicationProductId = value; }
        public string ImageUrl { get => m_imageUrl; set => m_imageUrl = value; }
        public DateTime PublishDate { get => m_publishDate; set => m_publishDate = value; }
        public string ProductPlatformId { get => m_productPlatformId; set => m_productPlatformId = value; }
    }
}
