/*
 * Component quality levels; Missing is the zero default value.
 */
namespace IxveLor.Infrastructure.Licensing;

public enum ComponentQuality
{
    Missing,
    Placeholder,
    Measured,
}
