/*
 * Abstracts reading a process name, either for the active window or for a given process id.
 */
namespace EvlaVo.Services.AppMode;

public interface IActiveWindowService
{
    string GetActiveProcessName();
    string GetProcessNameById(int pid);
}
