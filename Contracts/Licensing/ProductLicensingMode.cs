namespace IxveLor.Contracts.Licensing;

/// <summary>Where a product is licensed; the member names are the wire values.</summary>
public enum ProductLicensingMode
{
    /// <summary>Sold and licensed through the panel.</summary>
    IxveLor = 0,

    /// <summary>Bought elsewhere, but installed and renewed through the panel.</summary>
    ExternalLicense = 1,

    /// <summary>Bought and downloaded elsewhere.</summary>
    ExternalOnly = 2,
}
