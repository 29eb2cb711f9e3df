/*
 * Levels a cloud setting scope can take, with Unknown as default.
 */
namespace IxveLor.Infrastructure.ApiClient;

public enum CloudSettingsScopeKind
{
    Unknown,
    Product,
    Studio,
    Organization,
}
