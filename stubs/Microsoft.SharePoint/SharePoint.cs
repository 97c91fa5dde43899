// A stand-in for SharePoint Server 2013's server API, written for this project. It keeps one site
// collection in memory: just what the feature receiver calls, and what a host needs to build a
// site and read it back.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.SharePoint
{
    public abstract class SPFeatureReceiver
    {
        public virtual void FeatureActivated(SPFeatureReceiverProperties properties) { }
        public virtual void FeatureDeactivating(SPFeatureReceiverProperties properties) { }
    }

    public class SPFeatureReceiverProperties
    {
        public SPFeature Feature { get; set; }
    }

    public class SPFeatureDefinition
    {
        public Guid Id { get; internal set; }
    }

    public class SPFeature
    {
        public object Parent { get; internal set; }
        public SPFeatureDefinition Definition { get; internal set; }
    }

    public class SPFeatureCollection
    {
        private readonly object parent;
        private readonly Dictionary<Guid, SPFeature> active = new Dictionary<Guid, SPFeature>();

        internal SPFeatureCollection(object parent) { this.parent = parent; }

        public SPFeature this[Guid id] { get { return active.GetValueOrDefault(id); } }

        /// <summary>
        /// Any Guid is accepted here and no receiver runs. SharePoint throws for a feature that is
        /// not installed in the farm, and it calls the feature's receiver on activation. That is
        /// why the host and the tests call FeatureActivated themselves.
        /// </summary>
        public SPFeature Add(Guid id, bool force)
        {
            if (active.ContainsKey(id) && !force)
                throw new InvalidOperationException("The feature " + id + " is already active.");
            return active[id] = new SPFeature { Parent = parent, Definition = new SPFeatureDefinition { Id = id } };
        }
    }

    public class SPSite
    {
        public SPSite(string serverRelativeUrl)
        {
            var root = AllWebs.Add(serverRelativeUrl);
            var gallery = new SPDocumentLibrary(root, "_catalogs/masterpage");
            root.Lists.Add(gallery.ID, gallery);
            Features = new SPFeatureCollection(this);
        }

        public SPWebCollection AllWebs { get; } = new SPWebCollection();
        public SPFeatureCollection Features { get; }
        public SPWeb RootWeb { get { return AllWebs[0]; } }

        /// <summary>
        /// Returns the very RootWeb object, so disposing the result sets RootWeb.IsDisposed.
        /// SharePoint's OpenWeb gives a new SPWeb on each call, which the caller owns and disposes,
        /// apart from RootWeb.
        /// </summary>
        public SPWeb OpenWeb() { return RootWeb; }
    }

    /// <summary>The root web first, then each subweb. Each web that an enumeration hands out is open
    /// until its caller disposes it.</summary>
    public class SPWebCollection : IEnumerable<SPWeb>
    {
        private readonly List<SPWeb> webs = new List<SPWeb>();

        public int Count { get { return webs.Count; } }
        public SPWeb this[int index] { get { return webs[index]; } }

        public SPWeb Add(string serverRelativeUrl)
        {
            var web = new SPWeb(serverRelativeUrl);
            webs.Add(web);
            return web;
        }

        public IEnumerator<SPWeb> GetEnumerator()
        {
            foreach (var web in webs)
            {
                web.IsDisposed = false;
                yield return web;
            }
        }

        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public class SPWeb : IDisposable
    {
        internal SPWeb(string serverRelativeUrl)
        {
            ServerRelativeUrl = serverRelativeUrl;
            Features = new SPFeatureCollection(this);
            RootFolder = new SPFolder(this, "", null) { Exists = true };
        }

        public string ServerRelativeUrl { get; }
        public SPFeatureCollection Features { get; }
        public Dictionary<Guid, SPList> Lists { get; } = new Dictionary<Guid, SPList>();
        public SPFolder RootFolder { get; }
        public string CustomMasterUrl { get; set; }
        public string SiteLogoUrl { get; set; }

        public SPFolder GetFolder(string url)
        {
            return Lists.Values.Select(l => l.RootFolder).FirstOrDefault(f => f.Url == url) ?? new SPFolder(this, url, null);
        }

        public SPFile GetFile(Guid uniqueId)
        {
            return Lists.Values.SelectMany(l => l.RootFolder.Files).First(f => f.UniqueId == uniqueId);
        }

        /// <summary>All is in memory: there is nothing to store.</summary>
        public void Update() { }

        public bool IsDisposed { get; internal set; }

        public void Dispose() { IsDisposed = true; }
    }

    public class SPList
    {
        internal SPList(SPWeb web, string url)
        {
            ParentWeb = web;
            RootFolder = new SPFolder(web, url, this) { Exists = true };
        }

        public Guid ID { get; } = Guid.NewGuid();
        public SPWeb ParentWeb { get; }
        public SPFolder RootFolder { get; }
        public bool EnableModeration { get; set; }
    }

    public class SPDocumentLibrary : SPList
    {
        internal SPDocumentLibrary(SPWeb web, string url) : base(web, url) { }
    }

    public class SPFolder
    {
        internal SPFolder(SPWeb web, string url, SPList list)
        {
            ParentWeb = web;
            Url = url;
            ParentListId = list == null ? Guid.Empty : list.ID;
            Files = new SPFileCollection(list as SPDocumentLibrary);
        }

        public bool Exists { get; internal set; }
        public string Url { get; }
        public SPWeb ParentWeb { get; }
        public Guid ParentListId { get; }
        public SPFileCollection Files { get; }
        public string WelcomePage { get; set; }

        public void Update() { }
    }

    public class SPFileCollection : List<SPFile>
    {
        private readonly SPDocumentLibrary library;

        internal SPFileCollection(SPDocumentLibrary library) { this.library = library; }

        /// <summary>Adds a draft that is not checked out.</summary>
        public SPFile Add(string name, byte[] content, Hashtable properties)
        {
            var file = new SPFile(name, properties, library);
            Add(file);
            return file;
        }
    }

    public enum SPCheckinType { MajorCheckIn }

    public enum SPFileLevel { Published, Draft, Checkout }

    public class SPFile
    {
        public enum SPCheckOutType { Online, None }

        private bool waitsForApproval;

        internal SPFile(string name, Hashtable properties, SPDocumentLibrary library)
        {
            Name = name;
            Properties = properties;
            DocumentLibrary = library;
        }

        public string Name { get; }
        public Hashtable Properties { get; }
        public SPDocumentLibrary DocumentLibrary { get; }
        public Guid UniqueId { get; } = Guid.NewGuid();
        public SPCheckOutType CheckOutType { get; private set; } = SPCheckOutType.None;
        public SPFileLevel Level { get; private set; } = SPFileLevel.Draft;
        public bool Approved { get; private set; }

        public void CheckOut()
        {
            if (CheckOutType != SPCheckOutType.None)
                throw new InvalidOperationException("The file " + Name + " is already checked out.");
            CheckOutType = SPCheckOutType.Online;
            Level = SPFileLevel.Checkout;
        }

        /// <summary>A major check-in publishes the file; with content approval that version waits for it.</summary>
        public void CheckIn(string comment, SPCheckinType checkinType)
        {
            if (CheckOutType == SPCheckOutType.None)
                throw new InvalidOperationException("The file " + Name + " is not checked out.");
            CheckOutType = SPCheckOutType.None;
            Level = SPFileLevel.Published;
            Approved = false;
            waitsForApproval = DocumentLibrary.EnableModeration;
        }

        public void Approve(string comment)
        {
            if (!DocumentLibrary.EnableModeration || !waitsForApproval)
                throw new InvalidOperationException("The file " + Name + " has no version waiting for approval.");
            waitsForApproval = false;
            Approved = true;
        }
    }

    public static class SPSecurity
    {
        /// <summary>
        /// Runs the delegate under the current identity, whereas SharePoint runs it as the
        /// application pool account.
        /// </summary>
        public static void RunWithElevatedPrivileges(Action code) { code(); }
    }
}

namespace Microsoft.SharePoint.Utilities
{
    public static class SPUtility
    {
        /// <summary>This host has no web request, as when a feature is activated from a console.</summary>
        public static bool ValidateFormDigest() { return true; }
    }
}

namespace Microsoft.SharePoint.Administration
{
    public enum TraceSeverity { Monitorable }

    public enum EventSeverity { Error }

    public class SPDiagnosticsCategory
    {
        /// <summary>
        /// Only the name is kept, whereas SharePoint's category also keeps the given trace and
        /// event severities.
        /// </summary>
        public SPDiagnosticsCategory(string name, TraceSeverity traceSeverity, EventSeverity eventSeverity) { Name = name; }

        public string Name { get; }
    }

    /// <summary>The trace log's stand-in is standard error.</summary>
    public class SPDiagnosticsService
    {
        public static SPDiagnosticsService Local { get; } = new SPDiagnosticsService();

        /// <summary>
        /// The id and severity are dropped here, whereas SharePoint writes them to the trace log.
        /// </summary>
        public void WriteTrace(uint id, SPDiagnosticsCategory category, TraceSeverity severity, string output, params object[] data)
        {
            Console.Error.WriteLine(category.Name + ": " + string.Format(output, data));
        }
    }
}
