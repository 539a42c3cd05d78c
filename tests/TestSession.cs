using InstallerCustomActions;

namespace Tests
{
    // An installer session held in memory, handed to the actions through MockMsiSessionFactory.
    public class TestSession : IMsiSession
    {
        public Dictionary<string, string> Properties { get; } = new Dictionary<string, string>();

        public List<string> Messages { get; } = new List<string>();

        public string GetProperty(string propertyName)
        {
            return Properties.TryGetValue(propertyName, out var value) ? value : "";
        }

        public void SetProperty(string propertyName, string value)
        {
            Properties[propertyName] = value;
        }

        public void Log(string message, MsiSession.InstallMessage messageType)
        {
            Messages.Add($"{messageType}: {message}");
        }

        public int CreateRecord(int fieldCount)
        {
            return 0;
        }
    }
}
