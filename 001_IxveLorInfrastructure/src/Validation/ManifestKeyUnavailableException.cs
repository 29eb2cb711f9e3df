/*
 * Exception that carries a ManifestKeyFailure category with its message, so callers can branch on
 * why a signing key was refused without parsing the text.
 */
#nullable enable

namespace IxveLor.Infrastructure.Validation
{
    public sealed class ManifestKeyUnavailableException : InvalidOperationException
    {
        private readonly ManifestKeyFailure _failure;

        public ManifestKeyUnavailableException(ManifestKeyFailure failure, string message)
            : base(message)
        {
            _failure = failure;
        }

        /// <summary>
        /// Keeps the underlying cause, such as a JSON or cryptographic error, as the inner
        /// exception.
        /// </summary>
        public ManifestKeyUnavailableException(ManifestKeyFailure failure, string message, Exception inner)
            : base(message, inner)
        {
            _failure = failure;
        }

        public ManifestKeyFailure Failure => _failure;
    }
}
