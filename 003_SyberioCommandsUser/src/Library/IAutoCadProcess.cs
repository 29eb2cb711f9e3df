/*
 * Abstracts a process with its id, a window-close request and kill.
 */
namespace Syberio.Commands.User.Library;

public interface IAutoCadProcess
{
    int Id { get; }

    bool CloseMainWindow();
    void Kill();
}
