using System;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;

namespace IxveLor.Infrastructure.Installation;

/// <summary>
/// Обеспечивает существование корня плагинов Autodesk. Идемпотентно: если каталог уже есть — ничего
/// не делает и не трогает его. Если не существует — создаёт; при запуске с правами администратора
/// ещё задаёт владельцем встроенную группу Администраторов, потому что <c>CreateDirectory</c> даёт
/// владельца процесс-создателя, а контроль над каталогом должны иметь именно администраторы.
/// </summary>
public static class PluginsRootDirectory
{
    public static void EnsureExists(string path, bool processIsElevated)
    {
        ArgumentNullException.ThrowIfNull(path);

        if (Directory.Exists(path))
        {
            return;
        }

        // Only a freshly created folder gets its owner changed; an existing one returned above
        // keeps whatever owner and rules it already had.
        DirectoryInfo dir = Directory.CreateDirectory(path);

        // Changing the owner to another principal needs rights an unelevated process normally
        // lacks, so without elevation the creator stays the owner.
        if (processIsElevated)
        {
            DirectorySecurity security = dir.GetAccessControl(AccessControlSections.Owner);
            security.SetOwner(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null));
            dir.SetAccessControl(security);
        }
    }
}
