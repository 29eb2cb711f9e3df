using System.Net.Http;
using System.Net.Sockets;

namespace IxveLor.Infrastructure.ApiClient;

/// <summary>Classifies an HTTP failure as a permanent network condition.</summary>
/// <remarks>
/// <c>HttpRequestException.StatusCode</c> is null for every transport failure; the socket codes
/// beneath it survive only in the exception chain. A host that does not exist, a name without the
/// requested records and a non-recoverable resolver error are permanent; every other socket error is
/// treated as transient.
/// </remarks>
internal static class NetworkFailure
{
  /// <summary>Whether <paramref name="exception"/> carries a permanent transport condition among its own chain links.</summary>
  /// <remarks>
  /// The walk reads the whole <c>InnerException</c> chain and looks into the inner exceptions of any
  /// <c>AggregateException</c> on it.
  /// </remarks>
  internal static bool IsPermanent(Exception exception)
  {
    // A cause only ends the walk when it is permanent; a transient socket code lets the walk go on
    // to deeper links.
    for (Exception? cause = exception; cause is not null; cause = cause.InnerException)
    {
      if (cause is SocketException { SocketErrorCode: var code } && IsPermanent(code))
      {
        return true;
      }

      // The InnerException of an AggregateException names only its first inner exception, so every
      // inner one is checked on its own, each with its full chain.
      if (cause is AggregateException aggregate)
      {
        foreach (Exception inner in aggregate.InnerExceptions)
        {
          if (IsPermanent(inner))
          {
            return true;
          }
        }
      }
    }

    // Anything with no permanent socket code in its chain, including HTTP status failures, is
    // treated as transient.
    return false;
  }

  private static bool IsPermanent(SocketError error) =>
    error switch
    {
      // The host does not exist.
      SocketError.HostNotFound => true,

      // The resolver reported an error it cannot recover from.
      SocketError.NoRecovery => true,

      // The name exists without the requested records.
      SocketError.NoData => true,

      _ => false,
    };
}
