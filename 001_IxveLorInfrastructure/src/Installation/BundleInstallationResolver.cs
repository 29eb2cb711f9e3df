namespace IxveLor.Infrastructure.Installation;

/// <summary>
/// A bundle folder worked out from disk, together with the facts it was worked
/// out from.
/// </summary>
/// <remarks>
/// <paramref name="Path"/> stays <c>null</c> when no folder qualified.
/// <paramref name="Candidates"/> then lists the folders that could not be told
/// apart, or whose declaration would not read.
/// </remarks>
public sealed record InstallationBundle(
    InstallationBundleReason Reason,
    string? Path,
    IReadOnlyList<string> Candidates,
    IReadOnlyList<string> OtherCopies,
    InstallationBundleBasis Basis = InstallationBundleBasis.Unknown)
{
    internal static InstallationBundle Found(
        string path,
        IReadOnlyList<string> otherCopies,
        InstallationBundleBasis basis) =>
        new(InstallationBundleReason.Found, path, Array.Empty<string>(), otherCopies, basis);

    internal static InstallationBundle NotOnDisk(IReadOnlyList<string> otherCopies) =>
        new(InstallationBundleReason.NotOnDisk, null, Array.Empty<string>(), otherCopies, InstallationBundleBasis.None);

    internal static InstallationBundle Ambiguous(IReadOnlyList<string> candidates) =>
        new(InstallationBundleReason.Ambiguous, null, candidates, Array.Empty<string>(), InstallationBundleBasis.None);

    internal static InstallationBundle Unreadable(IReadOnlyList<string> candidates) =>
        new(InstallationBundleReason.Unreadable, null, candidates, Array.Empty<string>(), InstallationBundleBasis.None);
}

/// <summary>
/// Decides which bundle folder on disk the customer is using.
/// </summary>
public static class InstallationBundleRule
{
    /// <summary>
    /// Works out the bundle folder, and says whether it could.
    /// </summary>
    /// <param name="productSlug">
    /// The slug the product runs under, matched against the slug a folder's
    /// declaration names.
    /// </param>
    /// <param name="slugFolderName">
    /// What the product's folder is called.
    /// </param>
    /// <param name="productId">
    /// The id the product calls itself by, or <see cref="Guid.Empty"/>. A folder
    /// whose manifest declares this id is taken for the product even when its
    /// declared slug differs.
    /// </param>
    /// <param name="upgradeCode">
    /// The product's code, or <c>null</c>. A folder carries the code only when
    /// its declaration names this code.
    /// </param>
    /// <param name="recorded">
    /// The recorded bundle folder, or <c>null</c> when nothing was recorded.
    /// </param>
    /// <param name="slugFolders">
    /// The product's folder under each known root, whether or not anything is
    /// there.
    /// </param>
    /// <param name="byUpgradeCode">
    /// Every bundle folder whose declaration answers to the product's code.
    /// </param>
    public static InstallationBundle Decide(
        string productSlug,
        string slugFolderName,
        System.Guid productId,
        System.Guid? upgradeCode,
        FolderFacts? recorded,
        IReadOnlyList<FolderFacts> slugFolders,
        IReadOnlyList<FolderFacts> byUpgradeCode)
    {
        // Only the lists are checked; a null recorded folder means nothing was recorded, and a
        // null code or an empty product id only turns off the matches that need them.
        ArgumentNullException.ThrowIfNull(productSlug);
        ArgumentNullException.ThrowIfNull(slugFolderName);
        ArgumentNullException.ThrowIfNull(slugFolders);
        ArgumentNullException.ThrowIfNull(byUpgradeCode);

        // 0. The recorded folder is taken when it names this product, or when
        //    it sits in the product's folder and belongs to it.
        if (recorded is not null
            && (NamesThisProduct(recorded)
                || (InSlugFolder(recorded) && Belongs(recorded))))
        {
            // A recorded folder that names this product wins even outside the slug folder, and
            // even when its declaration carries no code.
            return InstallationBundle.Found(
                recorded.Path,
                OtherCopiesThan(recorded.Path),
                InstallationBundleBasis.Record);
        }

        // A recorded folder whose declaration will not read is reported as such.
        if (recorded is { Origin: BundleOrigin.Unreadable })
        {
            // Only a recorded folder that failed both tests lands here; a readable but foreign
            // record falls through to the slug folders instead.
            return InstallationBundle.Unreadable([recorded.Path]);
        }

        // 1. A single slug folder that is ours or carries the product's code is
        //    the bundle. Several of them cannot be told apart.
        var belonging = slugFolders.Where(Belongs).ToList();
        // Exactly one belonging slug folder decides; with zero the search goes on below, with two
        // or more no choice is made.
        if (belonging.Count == 1)
        {
            return InstallationBundle.Found(
                belonging[0].Path,
                OtherCopiesThan(belonging[0].Path),
                InstallationBundleBasis.SlugFolder);
        }

        if (belonging.Count > 1)
        {
            return InstallationBundle.Ambiguous(belonging.Select(f => f.Path).ToList());
        }

        // 2. A slug folder whose declaration will not read says that something
        //    is wrong, rather than being taken for the installation.
        var damaged = slugFolders.Where(f => f.Origin is BundleOrigin.Unreadable).ToList();
        // A broken slug folder stops the search before the code-based folders are tried, so a
        // damaged install is never replaced by some other copy.
        if (damaged.Count > 0)
        {
            return InstallationBundle.Unreadable(damaged.Select(f => f.Path).ToList());
        }

        // 3. Among the folders carrying the product's code, only one that names
        //    this product by slug or manifest id may be taken.
        var installed = byUpgradeCode.Where(NamesThisProduct).ToList();
        if (installed.Count == 1)
        {
            return InstallationBundle.Found(
                installed[0].Path,
                OtherCopiesThan(installed[0].Path),
                InstallationBundleBasis.Proven);
        }

        if (installed.Count > 1)
        {
            return InstallationBundle.Ambiguous(installed.Select(f => f.Path).ToList());
        }

        // No folder is chosen here, so every folder carrying the code that does not name this
        // product is reported as another copy.
        return InstallationBundle.NotOnDisk(OtherCopiesThan(null));

        bool Belongs(FolderFacts f) =>
            f.Origin == BundleOrigin.Ours || CarriesTheCode(f, upgradeCode);

        // With an empty product id only the slug can match, so a folder whose manifest holds no id
        // is never matched by id.
        bool NamesThisProduct(FolderFacts f) =>
            string.Equals(f.SlugMark, productSlug, StringComparison.OrdinalIgnoreCase)
            || (productId != Guid.Empty && f.ManifestProductId == productId);

        bool InSlugFolder(FolderFacts f) =>
            string.Equals(
                System.IO.Path.GetFileName(f.Path.TrimEnd('\\', '/')),
                slugFolderName,
                StringComparison.OrdinalIgnoreCase);

        // Folders that name this product are left out, so the result holds only copies that belong
        // to other products under the same code.
        List<string> OtherCopiesThan(string? chosen) =>
            byUpgradeCode
                .Where(f => !SamePath(f.Path, chosen) && !NamesThisProduct(f))
                .Select(f => f.Path)
                .ToList();
    }

    /// <summary>
    /// Works out the bundle folder of an MSI installation.
    /// </summary>
    public static InstallationBundle DecideMsi(
        FolderFacts? installLocation,
        Guid? upgradeCode,
        FolderFacts? slugFolder,
        IReadOnlyList<FolderFacts> byUpgradeCode)
    {
        ArgumentNullException.ThrowIfNull(byUpgradeCode);

        // 1. Where the MSI says it put the bundle goes first.
        if (installLocation is not null)
        {
            // The install location is taken as it is, without checking its origin or its code.
            return InstallationBundle.Found(
                installLocation.Path,
                OtherThan(byUpgradeCode, installLocation.Path),
                InstallationBundleBasis.MsiInstallLocation);
        }

        // 2. Otherwise a single copy carrying the code that is not ours is
        //    taken; several of them cannot be told apart.
        var candidates = byUpgradeCode.Where(f => f.Origin != BundleOrigin.Ours).ToList();
        if (candidates.Count == 1)
        {
            return InstallationBundle.Found(
                candidates[0].Path,
                OtherThan(byUpgradeCode, candidates[0].Path),
                InstallationBundleBasis.MsiSingleCopy);
        }

        if (candidates.Count > 1)
        {
            return InstallationBundle.Ambiguous(candidates.Select(f => f.Path).ToList());
        }

        // 3. Last, the slug folder, when its declaration carries the code.
        if (slugFolder is not null && CarriesTheCode(slugFolder, upgradeCode))
        {
            return InstallationBundle.Found(
                slugFolder.Path,
                OtherThan(byUpgradeCode, slugFolder.Path),
                InstallationBundleBasis.MsiSlugFolder);
        }

        // Nothing qualified as a bundle location. What was found is still
        // reported.
        return InstallationBundle.NotOnDisk(byUpgradeCode.Select(f => f.Path).ToList());
    }

    /// <summary>
    /// Reads what is declared about a bundle folder.
    /// </summary>
    public static FolderFacts ReadFacts(string bundleDir)
    {
        ArgumentNullException.ThrowIfNull(bundleDir);

        BundleOrigin origin = ProductBundleEvidence.Classify(bundleDir);

        Guid? declaredUpgradeCode = null;
        string? declaredSlug = null;
        var readable = false;

        try
        {
            var pkg = System.IO.Path.Combine(bundleDir, "PackageContents.xml");

            if (File.Exists(pkg))
            {
                var doc = System.Xml.Linq.XDocument.Load(pkg);
                var root = doc.Root;

                // The ApplicationPackage element may be the root itself or a direct child of it;
                // any deeper element is not looked at.
                var ap = root?.Name.LocalName == "ApplicationPackage"
                    ? root
                    : root?.Element("ApplicationPackage");

                declaredSlug = ap?.Attribute("ProductSlug")?.Value;

                var code = ap?.Attribute("UpgradeCode")?.Value;

                if (!string.IsNullOrEmpty(code)
                    && Guid.TryParse(code.Trim('{', '}'), out var parsed))
                {
                    declaredUpgradeCode = parsed;
                }

                // This is reached only when the file exists and loads, so a folder without
                // PackageContents.xml also comes out as not readable.
                readable = true;
            }
        }
        catch (Exception ex)
        {
            // Out of memory is rethrown; any other failure is swallowed and leaves readable false,
            // with the slug and code as far as they were read.
            if (ex is OutOfMemoryException)
                throw;
            // A declaration that will not read leaves the folder marked as not
            // readable.
        }

        return new FolderFacts(
            bundleDir,
            origin,
            readable,
            declaredUpgradeCode,
            declaredSlug,
            ReadManifestProductId(bundleDir));
    }

    /// <summary>
    /// Every bundle folder under the given roots which declares
    /// <paramref name="upgradeCode"/>.
    /// </summary>
    public static IReadOnlyList<FolderFacts> WithUpgradeCode(IEnumerable<string> roots, Guid upgradeCode)
    {
        ArgumentNullException.ThrowIfNull(roots);

        var found = new List<FolderFacts>();

        foreach (var root in roots)
        {
            if (!Directory.Exists(root))
                continue;

            // Only direct child folders whose names end in ".bundle" are searched, not nested
            // ones.
            foreach (var dir in Directory.EnumerateDirectories(root, "*.bundle"))
            {
                var folder = ReadFacts(dir);

                // Unreadable folders are skipped here, so byUpgradeCode never holds a folder whose
                // declaration failed to load.
                if (folder.ManifestReadable && folder.UpgradeCode == upgradeCode)
                {
                    found.Add(folder);
                }
            }
        }

        return found;
    }

    /// <summary>
    /// Whether a folder's declaration shows the product's code.
    /// </summary>
    /// <remarks>
    /// With no code, or an empty one, nothing can be matched.
    /// </remarks>
    private static bool CarriesTheCode(FolderFacts f, Guid? upgradeCode)
    {
        // An empty code would otherwise match every folder that declares an all-zero code.
        if (upgradeCode is null || upgradeCode == Guid.Empty)
        {
            return false;
        }

        return f.UpgradeCode == upgradeCode;
    }

    private static List<string> OtherThan(IReadOnlyList<FolderFacts> folders, string? chosen)
    {
        return folders.Where(f => !SamePath(f.Path, chosen)).Select(f => f.Path).ToList();
    }

    /// <summary>
    /// The product id the folder's own <c>manifest.json</c> declares, or
    /// <c>null</c> when the file is absent, unreadable or names no id.
    /// </summary>
    private static Guid? ReadManifestProductId(string bundleDir)
    {
        try
        {
            var path = System.IO.Path.Combine(bundleDir, "manifest.json");

            if (!File.Exists(path))
                return null;

            using var doc = System.Text.Json.JsonDocument.Parse(File.ReadAllText(path));

            foreach (var p in doc.RootElement.EnumerateObject())
            {
                // The property name is matched without regard to case, and the first such property
                // that holds a string decides the result.
                if (string.Equals(p.Name, "productId", StringComparison.OrdinalIgnoreCase)
                    && p.Value.ValueKind == System.Text.Json.JsonValueKind.String)
                {
                    // A string that is not a guid, or an all-zero one, gives null rather than
                    // going on to any later property.
                    return Guid.TryParse(p.Value.GetString(), out var id) && id != Guid.Empty
                        ? id
                        : null;
                }
            }
        }
        catch (Exception ex)
        {
            if (ex is OutOfMemoryException)
                throw;
            // Unreadable evidence is no match at all.
        }

        return null;
    }

    private static bool SamePath(string a, string? b)
    {
        // A null choice matches nothing, so every folder counts as another copy.
        if (b is null)
            return false;

        try
        {
            // Paths are made absolute and compared without regard to case, so "C:\a\" and "c:\A"
            // count as the same folder.
            return string.Equals(
                System.IO.Path.GetFullPath(a).TrimEnd('\\', '/'),
                System.IO.Path.GetFullPath(b).TrimEnd('\\', '/'),
                StringComparison.OrdinalIgnoreCase);
        }
        catch (ArgumentException)
        {
            // A path that cannot be made absolute counts as different rather than throwing.
            return false;
        }
    }

    /// <summary>
    /// What <c>PackageContents.xml</c> declares about a bundle folder.
    /// </summary>
    /// <param name="Path">The folder.</param>
    /// <param name="Origin">What the folder's evidence says it is.</param>
    /// <param name="ManifestReadable">
    /// Whether the declaration could be read at all. Distinguishes "absent"
    /// from "present and not understood".
    /// </param>
    /// <param name="UpgradeCode">
    /// The product code the declaration names, or <c>null</c>.
    /// </param>
    /// <param name="SlugMark">
    /// The product slug the declaration names, or <c>null</c>.
    /// </param>
    /// <param name="ManifestProductId">
    /// The product id the folder's own <c>manifest.json</c> declares, or
    /// <c>null</c> when the file is absent or unreadable.
    /// </param>
    public sealed record FolderFacts(
        string Path,
        BundleOrigin Origin,
        bool ManifestReadable,
        Guid? UpgradeCode,
        string? SlugMark,
        Guid? ManifestProductId);
}
