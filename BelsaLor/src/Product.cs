namespace BelsaLor;

/// <summary>
/// Everything the engine says that is specifically BelsaLor rather than
/// calendar syncing in general.
///
/// PortalCal is a second, functionally identical product with its own
/// identity at every user-visible surface. So the engine, the changelog
/// notifications and the day strip are shared, and what identifies them is
/// chosen here rather than written into the engine as "BelsaLor".
///
/// That choice happens before the app reads anything, because every one of
/// these has to be known by the time <c>AppSettings.Load()</c> runs - it is
/// a static constructor, so nothing read from disk can pick the folder it is
/// about to read from.
///
/// DataFolder, HomeVariable, ProfileVariable and the task names are decided
/// here; the installer script and the scripts/ directory each carry their own
/// copy of these names, because those run as installer and maintenance steps
/// with no library to share with. They have to agree.
/// </summary>
public abstract class Product
{
    /// The name on screen - "BelsaLor", "PortalCal".
    public abstract string Name { get; }

    /// <summary>
    /// Everything that persists (settings, licence, logs, queue, sessions)
    /// lives under this folder name in LocalAppData.
    /// </summary>
    public abstract string DataFolder { get; }

    /// <summary>
    /// The per-machine override that moves the data folder. An override that
    /// still worked after a rebrand would be a way for one product's install
    /// and the other's to share a directory by accident.
    /// </summary>
    public abstract string HomeVariable { get; }

    /// <summary>
    /// The per-machine override that moves the user's profile folder.
    /// </summary>
    public abstract string ProfileVariable { get; }

    /// <summary>Log file name. Inside the data folder.</summary>
    public abstract string LogFileName { get; }

    // ------------------------------------------------------------------
    // What the app writes into the person's Documents, and where
    // ------------------------------------------------------------------

    /// <summary>
    /// The folder under Documents that the app owns and may write to.
    /// Each product has its own, so one product's files never land in the
    /// other's folder.
    /// </summary>
    public abstract string DocumentsFolder { get; }

    /// <summary>
    /// The calendar file name the history archive is written as. This is one
    /// of the few places where the user sees the file name itself. A
    /// product-specific name because a calendar app can show two history
    /// calendars side by side and the user has no other way to tell them apart.
    /// </summary>
    public abstract string DocumentsArchiveFileName { get; }

    /// <summary>
    /// File name of the Microsoft sign-in token cache. Per product, so the two
    /// apps never share a signed-in session.
    /// </summary>
    public abstract string MsalCacheFile { get; }

    // ------------------------------------------------------------------
    // Where the app goes on the internet, and what it is named there
    // ------------------------------------------------------------------

    /// <summary>
    /// The Microsoft identity (Entra) application this product signs the user
    /// in as - for the Outlook/Microsoft 365 connection.
    /// Reading and writing the user's own mailbox with it is the whole
    /// product; it is not used to read anyone else's.
    ///
    /// Different per product, and that is the point of this being here. It was
    /// one shared constant, which meant the two apps signed in as the SAME
    /// app - so the consent prompt named BelsaLor to every PortalCal user too.
    /// Giving PortalCal its own registration is what gives it its own prompt.
    /// </summary>
    public abstract string EntraClientId { get; }

    /// <summary>
    /// Identifies the archive calendar file to anything that merely names a
    /// producer - a calendar client's source list, for one. Per product, so
    /// two products never write the same producer id.
    /// </summary>
    public abstract string ArchiveProdId { get; }

    /// <summary>Prefix of the tray icon names this product uses.</summary>
    public abstract string TrayIconPrefix { get; }

    /// <summary>
    /// Fetched to decide whether there is an update.
    ///
    /// Derived from <see cref="Site"/> rather than declared separately: the
    /// manifest and the installer always live in the same folder, so deriving
    /// this is what makes "the installer is somewhere a build never updates"
    /// impossible to ship.
    /// </summary>
    public string ManifestUrl => Site + "updates/latest.json";

    /// <summary>Installers downloaded from here; a download outside it is refused.</summary>
    public string DownloadUrlPrefix => Site;

    // ------------------------------------------------------------------
    // Marketing per product
    // ------------------------------------------------------------------

    /// The product site. The single name everything else is derived from -
    /// which is the whole reason this is here: path, prefix and fallback
    /// were three literals that each had to agree with the others.
    public abstract string Site { get; }

    /// <summary>
    /// Unlike the Site-derived members below, this holds its own copy of the domain and must be
    /// changed along with Site.
    /// </summary>
    public abstract string SupportEmail { get; }

    /// The site's buy page. The checkout itself is on a payment provider, not
    /// this site; the site page is the step before it.
    public string BuyUrl => Site + "buy";

    /// <summary>
    /// The replacement is ordinal and case-sensitive, so "BelsaLor" or "belsalor" are left as they
    /// are. Under BelsaLor it changes nothing.
    /// </summary>
    public string Brand(string text) => text.Replace("BelsaLor", Name);

    /// <summary>
    /// Protected and paired with private constructors in the sealed subclasses, so the two Instance
    /// singletons are the only products there can be.
    /// </summary>
    protected Product() { }

    /// <summary>
    /// Set this before anything reads settings, paths or names. Switching it later leaves values
    /// already built from the old product in place.
    /// </summary>
    public static Product Current { get; set; } = BelsaLorProduct.Instance;

    /// Second support door. Derived from Site the same way BuyUrl is: there is
    /// exactly one place the site's address is ever named, so this cannot
    /// drift from it.
    public string ManageDoor => Site + "manage";

    /// The same door spoken aloud and printed small, where "https://" is noise.
    public string ManageDoorShort => ManageDoor["https://".Length..];
}

/// <summary>
/// Every value here has to match the installer script and scripts/ copies named above.
/// </summary>
public sealed class BelsaLorProduct : Product
{
    /// <summary>
    /// Private, so Instance is the only BelsaLor product.
    /// </summary>
    BelsaLorProduct() { }

    public override string Name => "BelsaLor";
    /// <summary>
    /// The folder name is the same as Name. Changing it moves
    /// where existing installs look for their settings, licence and logs.
    /// </summary>
    public override string DataFolder => "BelsaLor";
    public override string HomeVariable => "BELSALOR_HOME";
    public override string ProfileVariable => "BELSALOR_PROFILE";
    public override string LogFileName => "belsalor.log";
    public override string DocumentsFolder => "BelsaLor";
    public override string DocumentsArchiveFileName => "Flight history.ics";
    /// <summary>
    /// A new file name starts with an empty cache, so every user must sign in to Microsoft again.
    /// </summary>
    public override string MsalCacheFile => "belsalor_msal_cache.bin";
    public override string Site => "https://calendar-one.example/";
    public override string SupportEmail => "support@calendar-one.example";
    /// <summary>
    /// This placeholder must be replaced with the product's own Entra registration before sign-in
    /// can work.
    /// </summary>
    public override string EntraClientId => "YOUR-BELSALOR-ENTRA-CLIENT-ID";
    public override string ArchiveProdId => "-//BelsaLor//Flight Archive//EN";
    public override string TrayIconPrefix => "tray";

    public static readonly BelsaLorProduct Instance = new();
}

/// <summary>
/// Every value must differ from BelsaLorProduct's, or the two installs share a folder, cache or
/// producer id.
/// </summary>
public sealed class PortalCalProduct : Product
{
    PortalCalProduct() { }

    public override string Name => "PortalCal";
    public override string DataFolder => "PortalCal";
    public override string HomeVariable => "PORTALCAL_HOME";
    public override string ProfileVariable => "PORTALCAL_PROFILE";
    public override string LogFileName => "portalcal.log";
    public override string DocumentsFolder => "PortalCal";
    public override string DocumentsArchiveFileName => "History.ics";
    public override string MsalCacheFile => "portalcal_msal_cache.bin";
    public override string Site => "https://calendar-two.example/";
    public override string SupportEmail => "support@calendar-two.example";
    public override string EntraClientId => "YOUR-PORTALCAL-ENTRA-CLIENT-ID";
    public override string ArchiveProdId => "-//PortalCal//History//EN";
    public override string TrayIconPrefix => "portalcal-tray";

    public static readonly PortalCalProduct Instance = new();
}
