using System.Text;
using System.Xml;
using System.Xml.Linq;
using IxveLor.Infrastructure.Installation.Models;

namespace IxveLor.Infrastructure.Installation;

/// <summary>
/// Writes the Autodesk <c>PackageContents.xml</c> of a product bundle: one
/// <c>ComponentEntry</c> per runtime payload, each with its own <c>RuntimeRequirements</c>, and
/// the <c>ProductSlug</c> attribute that marks the bundle as ours.
/// </summary>
public static class PackageContentsXmlHelper
{
    /// <summary>What the manifest declares.</summary>
    public sealed class Declaration
    {
        public string ProductSlug { get; init; } = string.Empty;
        public string Name { get; init; } = string.Empty;
        public string? Version { get; init; }
        public Guid? UpgradeCode { get; init; }
        public Guid? ProductCode { get; init; }
        public string? Description { get; init; }
        public string? CompanyName { get; init; }
        public string? CompanyUrl { get; init; }
        public string? CompanyEmail { get; init; }
        public bool LoadOnStartup { get; init; } = true;
        public bool LoadOnCommandInvocation { get; init; }
        public IReadOnlyList<string> Commands { get; init; } = Array.Empty<string>();
        public IReadOnlyList<string> Platforms { get; init; } = new[] { "AutoCAD*" };
        public IReadOnlyList<string> OperatingSystems { get; init; } = new[] { "Win64" };

        /// <summary>Payloads: the module path relative to the bundle, with its series band.</summary>
        public IReadOnlyList<RuntimeTarget> Modules { get; init; } = Array.Empty<RuntimeTarget>();
    }

    public static XDocument Build(Declaration d)
    {
        ArgumentNullException.ThrowIfNull(d);
        var root = new XElement(InstallationConstants.PackageXmlRootElement,
            new XAttribute("SchemaVersion", "1.0"),
            new XAttribute("AutodeskProduct", "AutoCAD"),
            new XAttribute("ProductType", "Application"),
            new XAttribute(InstallationConstants.PackageXmlNameAttribute, d.Name),
            new XAttribute(InstallationConstants.PackageXmlVersionAttribute, d.Version ?? "1.0.0"),
            new XAttribute(PackageContentsAttributes.ProductSlug, d.ProductSlug));
        if (d.UpgradeCode is { } uc) root.Add(new XAttribute(InstallationConstants.PackageXmlUpgradeCodeAttribute, uc.ToString("B").ToUpperInvariant()));
        if (d.ProductCode is { } pc) root.Add(new XAttribute(InstallationConstants.PackageXmlProductCodeAttribute, pc.ToString("B").ToUpperInvariant()));
        if (!string.IsNullOrWhiteSpace(d.Description)) root.Add(new XAttribute("Description", d.Description));

        if (!string.IsNullOrWhiteSpace(d.CompanyName))
        {
            var company = new XElement("CompanyDetails", new XAttribute("Name", d.CompanyName));
            if (!string.IsNullOrWhiteSpace(d.CompanyUrl)) company.Add(new XAttribute("Url", d.CompanyUrl));
            if (!string.IsNullOrWhiteSpace(d.CompanyEmail)) company.Add(new XAttribute("Email", d.CompanyEmail));
            root.Add(company);
        }

        var components = new XElement("Components", new XAttribute("Description", d.Name));
        foreach (var module in d.Modules)
        {
            var path = module.DllPath ?? string.Empty;
            var entry = new XElement(InstallationConstants.PackageXmlComponentEntryElement,
                new XAttribute("AppName", d.Name),
                new XAttribute(InstallationConstants.PackageXmlModuleNameAttribute,
                    path.StartsWith("./", StringComparison.Ordinal) ? path : "./" + path.Replace('\\', '/')),
                new XAttribute("LoadOnAutoCADStartup", d.LoadOnStartup ? "True" : "False"),
                new XAttribute("LoadOnCommandInvocation", d.LoadOnCommandInvocation ? "True" : "False"));
            foreach (var platform in d.Platforms)
            {
                var req = new XElement("RuntimeRequirements",
                    new XAttribute("OS", string.Join("|", d.OperatingSystems)),
                    new XAttribute("Platform", platform));
                if (!string.IsNullOrWhiteSpace(module.SeriesMin)) req.Add(new XAttribute("SeriesMin", module.SeriesMin));
                if (!string.IsNullOrWhiteSpace(module.SeriesMax)) req.Add(new XAttribute("SeriesMax", module.SeriesMax));
                entry.Add(req);
            }

            if (d.Commands.Count > 0)
            {
                entry.Add(new XElement("Commands", new XAttribute("GroupName", d.ProductSlug),
                    d.Commands.Select(c => new XElement("Command", new XAttribute("Global", c), new XAttribute("Local", c)))));
            }

            components.Add(entry);
        }

        root.Add(components);
        return new XDocument(new XDeclaration("1.0", "utf-8", null), root);
    }

    /// <summary>Writes the document as UTF-8 with its declaration.</summary>
    public static void SaveSync(XDocument doc, string path)
    {
        ArgumentNullException.ThrowIfNull(doc);
        ArgumentNullException.ThrowIfNull(path);
        var settings = new XmlWriterSettings { Encoding = new UTF8Encoding(false), Indent = true };
        using var writer = XmlWriter.Create(path, settings);
        doc.Save(writer);
    }

    /// <summary>Sets the <c>ProductSlug</c> attribute on the manifest root of an existing document.</summary>
    public static void StampProductSlug(XDocument doc, string productSlug)
    {
        ArgumentNullException.ThrowIfNull(doc);
        doc.Root?.SetAttributeValue(PackageContentsAttributes.ProductSlug, productSlug);
    }
}
