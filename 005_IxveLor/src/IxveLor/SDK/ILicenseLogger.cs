/*
 * Logging contract with debug, info, warning and error message levels.
 */
namespace IxveLor.SDK
{
    public interface ILicenseLogger
    {
        void Debug(string message);
        void Info(string message);
        void Warning(string message);
        void Error(string message);
    }
}
