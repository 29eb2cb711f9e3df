/*
 * Library source states; Loading is the zero default value.
 */
namespace IxveLor.Infrastructure.ApiClient;

public enum LibrarySourceState
{
    Loading,
    Fresh,
    Stored,
    Refusal,
    NoConnection,
    Empty,
    Unavailable,
    SchemaDiscarded,
}
