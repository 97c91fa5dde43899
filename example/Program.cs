// Does SharePoint's part on the stand-in of stubs/: builds a site collection, activates and
// deactivates the branding feature as SharePoint would, and prints the state after each.
// Arguments: the site collection's server-relative URL, then those of its subwebs.
using System;
using System.Collections;
using System.Linq;
using AccountName.SP13.ProjectName.Features.Feature1;
using Microsoft.SharePoint;

var siteUrl = args.Length > 0 ? args[0] : "/sites/brand";
var site = new SPSite(siteUrl);
foreach (var url in args.Length > 0 ? args.Skip(1) : new[] { "/sites/brand/news" })
    site.AllWebs.Add(url);

var featureId = Guid.NewGuid();
var gallery = site.RootWeb.GetFolder("_catalogs/masterpage");
site.RootWeb.Lists[gallery.ParentListId].EnableModeration = true;
gallery.Files.Add("customMaster.master", new byte[0], new Hashtable { { "FeatureId", featureId.ToString().ToUpperInvariant() } });
gallery.Files.Add("other.master", new byte[0], new Hashtable { { "FeatureId", Guid.NewGuid().ToString() } });
foreach (SPWeb web in site.AllWebs)
    web.SiteLogoUrl = web.ServerRelativeUrl.TrimEnd('/') + "/logo.png";

var properties = new SPFeatureReceiverProperties { Feature = site.Features.Add(featureId, true) };
var receiver = new Feature1EventReceiver();
receiver.FeatureActivated(properties);
Print("After activation");
receiver.FeatureDeactivating(properties);
Print("After deactivation");

void Print(string title)
{
    Console.WriteLine(title + ":");
    foreach (SPFile file in gallery.Files)
        Console.WriteLine($"  {file.Name}: {file.Level}, approved: {file.Approved}");
    Console.WriteLine($"  site feature active: {site.Features[new Guid("f6924d36-2fa8-4f0b-b16d-06b7250180fa")] != null}");
    foreach (SPWeb web in site.AllWebs)
        Console.WriteLine($"  web {web.ServerRelativeUrl}: welcome page '{web.RootFolder.WelcomePage}', master '{web.CustomMasterUrl}', "
            + $"logo '{web.SiteLogoUrl}', web feature active: {web.Features[new Guid("94c94ca6-b32f-4da9-a9e3-1f3d343d7ecb")] != null}");
}
