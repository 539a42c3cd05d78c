using static InstallerCustomActions.MsiSession;

namespace InstallerCustomActions
{
    /// <summary>
    /// Abstraction for MSI session to improve testability.
    /// </summary>
    public interface IMsiSession
    {
        string GetProperty(string propertyName);
        void SetProperty(string propertyName, string value);
        void Log(string message, InstallMessage messageType);
        int CreateRecord(int fieldCount);
    }

    /// <summary>
    /// Factory interface for creating IMsiSession instances.
    /// </summary>
    public interface IMsiSessionFactory
    {
        IMsiSession CreateSession(string msiHandle);
    }
}
