// First-commit files import these namespaces of IxveLor.Contracts but take no type from them (the
// types they use stand in their own namespaces). A namespace exists in an assembly only through a
// type in it, so each holds one empty internal class; nothing outside this assembly can use them.

namespace IxveLor.Contracts.Admin { internal static class NamespaceAnchor { } }

namespace IxveLor.Contracts.Dto { internal static class NamespaceAnchor { } }

namespace IxveLor.Contracts.Dtos.Auth { internal static class NamespaceAnchor { } }

namespace IxveLor.Contracts.Features { internal static class NamespaceAnchor { } }

namespace IxveLor.Contracts.Models { internal static class NamespaceAnchor { } }

namespace IxveLor.Contracts.Plugin.Host { internal static class NamespaceAnchor { } }

namespace IxveLor.Contracts.Reviews { internal static class NamespaceAnchor { } }

namespace IxveLor.Contracts.Subscriptions { internal static class NamespaceAnchor { } }
