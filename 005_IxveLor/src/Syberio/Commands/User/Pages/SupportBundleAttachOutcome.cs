/*
 * Lists outcomes of attaching a support bundle, with Unknown as default.
 */
using System.Runtime.CompilerServices;

namespace Syberio.Commands.User.Pages;

public enum SupportBundleAttachOutcome
{
    Unknown,
    Attached,
    NotUploaded,
    StoredButNotLinked,
    ContentTypeRejected,
}
