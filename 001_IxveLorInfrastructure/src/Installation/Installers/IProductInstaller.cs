using IxveLor.Infrastructure.Installation.Models;

namespace IxveLor.Infrastructure.Installation.Installers;

/// <summary>Finds products of one distribution type on this machine.</summary>
public interface IProductInstaller
{
    DistributionType SupportedType { get; }

    /// <summary>The installation of the product named by <paramref name="productSlug"/>, or null.</summary>
    Task<LocalInstallation?> DetectInstallationAsync(string productSlug, CancellationToken ct = default);
}
