/*
 * Checks how enum values cross the API boundary in both directions. The shared API client JSON
 * options write an enum by its member name and read it back from any casing, from snake_case or
 * from a bare number. A name this side does not know becomes Unknown where the enum has that
 * member and throws where it has none. The tests also pin PascalCase on its own, and the
 * FromWireName and FromWire helpers that fall back to a caller-chosen value or to Unknown.
 */
using System.Text.Json;
using IxveLor.Contracts.Licensing;
using IxveLor.Contracts.Serialization;
using IxveLor.Infrastructure.ApiClient;
using Xunit;

namespace IxveLor.Tests.Contracts;

public class EnumWireTests
{
    [Fact]
    public void Api_json_writes_enums_by_name_and_reads_any_casing_number_or_unknown_name()
    {
        var o = ApiClientJsonOptions.Default;

        // Written exactly as NewProductDraft spells the licensing-mode wire value.
        Assert.Equal("\"ExternalLicense\"", JsonSerializer.Serialize(ProductLicensingMode.ExternalLicense, o));
        // Reading normalises casing and underscores before matching, so external_only resolves to
        // ExternalOnly.
        Assert.Equal(ProductLicensingMode.ExternalOnly, JsonSerializer.Deserialize<ProductLicensingMode>("\"external_only\"", o));
        Assert.Equal(PlanTier.Premium, JsonSerializer.Deserialize<PlanTier>("\"premium\"", o));
        // A bare JSON number is taken as the underlying value, and 1 lands on Standard.
        Assert.Equal(PlanTier.Standard, JsonSerializer.Deserialize<PlanTier>("1", o));

        // A name this side does not know: Unknown where the enum has it, an error where it has none.
        Assert.Equal(PlanTier.Unknown, JsonSerializer.Deserialize<PlanTier>("\"Platinum\"", o));
        Assert.Throws<JsonException>(() => JsonSerializer.Deserialize<ProductLicensingMode>("\"Elsewhere\"", o));
    }

    [Fact]
    public void PascalCase_normalises_snake_upper_and_camel_wire_names()
    {
        Assert.Equal("ProcessingErrorRetry", EnumWireFormat.PascalCase("processing_error_retry"));
        Assert.Equal("NotPaid", EnumWireFormat.PascalCase("NOT_PAID"));
        Assert.Equal("DraftIsOver", EnumWireFormat.PascalCase("draftIsOver"));
        Assert.Equal("Pending", EnumWireFormat.PascalCase("pending"));
        // Empty input gives an empty result rather than an error.
        Assert.Equal(string.Empty, EnumWireFormat.PascalCase(string.Empty));
    }

    [Fact]
    public void Wire_names_and_ints_map_back_with_fallback_for_unknown_values()
    {
        Assert.Equal(BillingModel.Perpetual, EnumWire.FromWireName("perpetual", (BillingModel)255));
        Assert.Equal((PlanTier)255, EnumWire.FromWireName("Platinum", (PlanTier)255));
        // FromWireName does not parse a quoted digit as a number, unlike the JSON reader, so "2"
        // falls back.
        Assert.Equal((PlanTier)255, EnumWire.FromWireName("2", (PlanTier)255));
        // A null name also yields the fallback instead of throwing.
        Assert.Equal((LicenseMode)255, EnumWire.FromWireName<LicenseMode>(null, (LicenseMode)255));

        Assert.Equal(LicenseCheckStatus.Expired, LicenseCheckStatuses.FromWire((int)LicenseCheckStatus.Expired));
        // An integer outside the defined values maps to Unknown.
        Assert.Equal(LicenseCheckStatus.Unknown, LicenseCheckStatuses.FromWire(99));

        // The panel's Checked and the SDK's CompleteAllComponents are one wire value.
        Assert.Equal(UpdateCheckCompleteness.CompleteAllComponents, UpdateCheckCompletenesses.FromWire((int)UpdateCheckCompleteness.Checked));
        Assert.Equal(UpdateCheckCompleteness.Partial, UpdateCheckCompletenesses.FromWire((int)UpdateCheckCompleteness.Partial));
        Assert.Equal(UpdateCheckCompleteness.Unknown, UpdateCheckCompletenesses.FromWire(-3));
    }
}
