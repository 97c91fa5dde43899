using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.SharePoint;
using System.Runtime.InteropServices;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;

namespace AccountName.SP13.ProjectName.Features.Feature1
{
    /// <summary>
    /// This class is an event receiver class and is attached to the feature
    /// </summary>
    [Guid("7bcda564-7dd6-4cf6-b127-b8061860ccc3")]
    public class Feature1EventReceiver : SPFeatureReceiver
    {
        #region Feature Activation
        /// <summary>
        /// This method is triggered when the feature is enabled or 
        /// when the feature activation is triggered. It deploys 
        /// the events required when the feature is activated.
        /// </summary>
        /// <param name="properties"></param>
        public override void FeatureActivated(SPFeatureReceiverProperties properties)
        {
            try
            {
                // The form digest is checked before privileges are elevated, so a request without
                // a valid digest fails here. The outer catch only logs it, so activation is not
                // blocked.
                SPUtility.ValidateFormDigest();
                // This runs with elevated rights, so the work is done as the application pool
                // account no matter which user activated the feature.
                SPSecurity.RunWithElevatedPrivileges(delegate()
                {
                    SPSite site = properties.Feature.Parent as SPSite;

                    if (site != null)
                    {
                        using (var web = site.OpenWeb())
                        {
                            // check in and approve the master page gallery files deployed by this feature
                            string featureId = properties.Feature.Definition.Id.ToString();
                            var galleryFolder = web.GetFolder("_catalogs/masterpage");
                            if (galleryFolder.Exists)
                            {
                                var list = galleryFolder.ParentWeb.Lists[galleryFolder.ParentListId];
                                var files = galleryFolder.Files;

                                // Only files whose FeatureId property matches this feature's
                                // definition ID are selected. Files deployed by other features are
                                // never checked in or approved here, and the match ignores case.
                                var filesToUpdate =
                                   files.Cast<SPFile>()
                                       .Where(
                                           f =>
                                               String.Equals(
                                                   f.Properties["FeatureId"] as string,
                                                   featureId, StringComparison.InvariantCultureIgnoreCase));

                                // The IDs are collected first because the lazy Where query is only
                                // read during this loop, before any file's state changes.
                                var ids = new List<Guid>();

                                foreach (var file in filesToUpdate)
                                {
                                    ids.Add(file.UniqueId);
                                }

                                // Files are re-fetched by UniqueId after the first pass so that
                                // checking in and approving does not change the gallery's file
                                // collection while it is being enumerated.
                                foreach (var id in ids)
                                {
                                    var fileToUpdate = list.ParentWeb.GetFile(id);
                                    EditAndCheckingAndApprove(site, fileToUpdate);
                                }
                            }

                            // set the welcome page to the custom home page
                            var root = web.RootFolder;
                            root.WelcomePage = "pages/home.aspx";
                            root.Update();
                            web.Update();

                            // activate the subsites custom master page feature
                            string serverRelativeUrl = web.ServerRelativeUrl;
                            // A root web's URL is "/" while a managed-path site collection has no
                            // trailing slash. Adding the slash only when it is missing keeps the
                            // combined path from having "//".
                            if (!serverRelativeUrl.EndsWith("/"))
                                serverRelativeUrl += "/";

                            // The site-scoped companion feature is added before the per-web loop.
                            // The true argument forces activation even if it is already active.
                            site.Features.Add(new Guid("f6924d36-2fa8-4f0b-b16d-06b7250180fa"), true);
                            // AllWebs includes the root web, so the root gets the same companion
                            // feature and master URL as every subsite.
                            foreach (SPWeb subWeb in site.AllWebs)
                            {
                                using (subWeb)
                                {
                                    subWeb.Features.Add(new Guid("94c94ca6-b32f-4da9-a9e3-1f3d343d7ecb"), true);
                                    // The master URL is built from the root web's server-relative URL,
                                    // which ends in "/". Every subsite therefore points at the single
                                    // copy in the site collection gallery and not at a gallery of its
                                    // own.
                                    subWeb.CustomMasterUrl = serverRelativeUrl + "_catalogs/masterpage/" + "customMaster.master";
                                    subWeb.Update();
                                }
                            }
                        }
                    }
                });
            }
            catch (Exception ex)
            {
                // log errors to the log file
                SPDiagnosticsService.Local.WriteTrace(0,
               new SPDiagnosticsCategory("sample FeatureActivated Event Receiver", TraceSeverity.Monitorable,
                   EventSeverity.Error), TraceSeverity.Monitorable, "An exception occurred: {0}", new object[] { ex });
            }
        }

        /// <summary>
        /// This method will edit and Check in the files and approve them
        /// </summary>
        /// <param name="site"></param>
        /// <param name="file"></param>
        public static void EditAndCheckingAndApprove(SPSite site, SPFile file)
        {
            // Any failure on a single file is logged and not rethrown, so the loop in
            // FeatureActivated goes on with the remaining files.
            try
            {
                // Check if file is not checked out
                if (file.CheckOutType == SPFile.SPCheckOutType.None)
                {
                    // Check Out the file in case it is not
                    file.CheckOut();
                }

                // A major check-in is needed so the master page gets a published version.
                // Otherwise, readers who cannot see drafts may not be able to load it.
                file.CheckIn("Checked in by the branding feature.", SPCheckinType.MajorCheckIn);

                // Approve the file if moderation is enabled
                if (file.DocumentLibrary.EnableModeration)
                {
                    // Approval is done only when the library uses content approval. On other
                    // libraries Approve would fail, and here the catch below would only log that
                    // failure.
                    file.Approve("Approved by the branding feature.");
                }
            }
            catch (Exception ex)
            {
                // log errors to the log file
                SPDiagnosticsService.Local.WriteTrace(0,
               new SPDiagnosticsCategory("custom Master page FeatureActivated Event Receiver", TraceSeverity.Monitorable,
                   EventSeverity.Error), TraceSeverity.Monitorable, "An exception occurred: {0}", new object[] { ex });
            }
        }

       #endregion

        
        #region Feature Deactivation
        /// <summary>
        /// This method will trigger on the feature is deactivated i.e, when the feature deactivation event is triggered
        /// </summary>
        /// <param name="properties"></param>
        public override void FeatureDeactivating(SPFeatureReceiverProperties properties)
        {
            try
            {
                SPSecurity.RunWithElevatedPrivileges(delegate()
                {
                    SPSite site = properties.Feature.Parent as SPSite;

                    if (site != null)
                    {
                        var webRoot = site.RootWeb;
                        var serverRelativeUrl = webRoot.ServerRelativeUrl;
                        if (!serverRelativeUrl.EndsWith("/"))
                            serverRelativeUrl += "/";

                        //set the master page of all the site and sub sites to the OOTB seattle.master
                        foreach (SPWeb subWeb in site.AllWebs)
                        {
                            using (subWeb)
                            {
                                // Deactivation resets CustomMasterUrl only and does not deactivate the
                                // companion features that activation added.
                                subWeb.CustomMasterUrl = serverRelativeUrl + "_catalogs/masterpage/" + "seattle.master";
                                subWeb.SiteLogoUrl = string.Empty;
                                subWeb.Update();
                            }
                        }
                    }
                });
            }
            catch (Exception ex)
            {
                // log errors to the log file
                SPDiagnosticsService.Local.WriteTrace(0,
             new SPDiagnosticsCategory("custom Branding FeatureDeactivating Event Receiver", TraceSeverity.Monitorable,
                 EventSeverity.Error), TraceSeverity.Monitorable, "An exception occurred: {0}", new object[] { ex });
            }
        }

        #endregion

    }
}
