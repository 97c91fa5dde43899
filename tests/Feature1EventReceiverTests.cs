/*
 * Drives the feature receiver against the in-memory site collection and checks the gallery files,
 * webs and companion features it leaves behind. Each test first calls Build, which sets the site
 * and gallery fields and returns a draft master page tagged with this instance's feature id in
 * upper case. The receiver then runs with properties whose feature was added on the site or, in
 * one test, on the root web. TraceOf swaps standard error for a buffer so a test can assert what
 * was traced: nothing on success, the exception text on failure.
 */
using System;
using System.Collections;
using System.IO;
using AccountName.SP13.ProjectName.Features.Feature1;
using Microsoft.SharePoint;
using Xunit;

// One class: the tests read standard error, the trace log's stand-in, so they don't run in parallel.
public class Feature1EventReceiverTests
{
    /// <summary>
    /// Ids of the companion site and web features whose activation the tests check.
    /// </summary>
    static readonly Guid SiteFeature = new Guid("f6924d36-2fa8-4f0b-b16d-06b7250180fa");
    static readonly Guid WebFeature = new Guid("94c94ca6-b32f-4da9-a9e3-1f3d343d7ecb");

    /// <summary>
    /// xUnit builds one instance per test, so each test gets its own id.
    /// </summary>
    readonly Guid featureId = Guid.NewGuid();
    SPSite site;
    SPFolder gallery;

    SPFile Build(string siteUrl, bool moderation)
    {
        site = new SPSite(siteUrl);
        // One subweb besides the root, so each loop over AllWebs covers two webs. TrimEnd turns
        // "/" into "/news" rather than "//news".
        site.AllWebs.Add(siteUrl.TrimEnd('/') + "/news");
        gallery = site.RootWeb.GetFolder("_catalogs/masterpage");
        site.RootWeb.Lists[gallery.ParentListId].EnableModeration = moderation;
        foreach (SPWeb web in site.AllWebs)
            web.SiteLogoUrl = "logo.png";
        return gallery.Files.Add("customMaster.master", new byte[0], new Hashtable { { "FeatureId", featureId.ToString().ToUpperInvariant() } });
    }

    static string TraceOf(Action job)
    {
        var trace = new StringWriter();
        var error = Console.Error;
        Console.SetError(trace);
        // The finally restores the earlier writer even when the job throws, so one test cannot
        // leave standard error redirected.
        try { job(); } finally { Console.SetError(error); }
        return trace.ToString();
    }

    [Fact]
    public void ActivationPublishesTheFeaturesFilesAndBrandsEveryWeb()
    {
        var file = Build("/sites/brand", true);
        // Tagged with another feature's id, so it must stay a draft.
        var other = gallery.Files.Add("other.master", new byte[0], new Hashtable { { "FeatureId", Guid.NewGuid().ToString() } });

        Assert.Empty(TraceOf(() => new Feature1EventReceiver().FeatureActivated(new SPFeatureReceiverProperties { Feature = site.Features.Add(featureId, true) })));

        Assert.Equal(SPFileLevel.Published, file.Level);
        Assert.True(file.Approved);
        Assert.Equal(SPFileLevel.Draft, other.Level);
        Assert.False(other.Approved);
        Assert.Equal("pages/home.aspx", site.RootWeb.RootFolder.WelcomePage);
        Assert.NotNull(site.Features[SiteFeature]);
        Assert.Equal(2, site.AllWebs.Count);
        // The indexer, unlike the stub's enumerator, does not clear IsDisposed, so this reads what
        // the receiver left on the subweb.
        Assert.True(site.AllWebs[1].IsDisposed);
        foreach (SPWeb web in site.AllWebs)
        {
            Assert.NotNull(web.Features[WebFeature]);
            Assert.Equal("/sites/brand/_catalogs/masterpage/customMaster.master", web.CustomMasterUrl);
        }
    }

    [Fact]
    public void ActivationOnARootSiteCollectionAddsNoDoubleSlash()
    {
        // With "/" as the site URL, a plain join would give "//_catalogs".
        Build("/", true);
        new Feature1EventReceiver().FeatureActivated(new SPFeatureReceiverProperties { Feature = site.Features.Add(featureId, true) });

        Assert.All(site.AllWebs, web => Assert.Equal("/_catalogs/masterpage/customMaster.master", web.CustomMasterUrl));
    }

    [Fact]
    public void ActivationOnAWebChangesNothing()
    {
        var file = Build("/sites/brand", true);
        new Feature1EventReceiver().FeatureActivated(new SPFeatureReceiverProperties { Feature = site.RootWeb.Features.Add(featureId, true) });

        Assert.Equal(SPFileLevel.Draft, file.Level);
        Assert.Null(site.RootWeb.RootFolder.WelcomePage);
        Assert.Null(site.Features[SiteFeature]);
        Assert.All(site.AllWebs, web => Assert.Null(web.CustomMasterUrl));
    }

    [Fact]
    public void EditAndCheckingAndApproveChecksInACheckedOutFileWithoutContentApproval()
    {
        var file = Build("/sites/brand", false);
        file.CheckOut();

        Assert.Empty(TraceOf(() => Feature1EventReceiver.EditAndCheckingAndApprove(site, file)));

        Assert.Equal(SPFileLevel.Published, file.Level);
        Assert.Equal(SPFile.SPCheckOutType.None, file.CheckOutType);
        // Without content approval no version waits, so the file is published but not approved.
        Assert.False(file.Approved);
    }

    [Fact]
    public void DeactivationResetsEveryWebsMasterAndLogoAndKeepsTheCompanionFeatures()
    {
        Build("/sites/brand", true);
        var properties = new SPFeatureReceiverProperties { Feature = site.Features.Add(featureId, true) };
        var receiver = new Feature1EventReceiver();
        receiver.FeatureActivated(properties);

        receiver.FeatureDeactivating(properties);

        Assert.NotNull(site.Features[SiteFeature]);
        Assert.True(site.AllWebs[1].IsDisposed);
        foreach (SPWeb web in site.AllWebs)
        {
            Assert.Equal("/sites/brand/_catalogs/masterpage/seattle.master", web.CustomMasterUrl);
            Assert.Equal("", web.SiteLogoUrl);
            Assert.NotNull(web.Features[WebFeature]);
        }
    }

    [Fact]
    public void FailuresAreWrittenToTheTraceLogAndNotThrown()
    {
        Build("/sites/brand", true);

        Assert.Contains("sample FeatureActivated Event Receiver: An exception occurred: System.NullReferenceException",
            TraceOf(() => new Feature1EventReceiver().FeatureActivated(new SPFeatureReceiverProperties())));
        Assert.Contains("custom Master page FeatureActivated Event Receiver: An exception occurred: System.NullReferenceException",
            TraceOf(() => Feature1EventReceiver.EditAndCheckingAndApprove(site, null)));
    }
}
