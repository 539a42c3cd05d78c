using InstallerCustomActions;
using InstallerCustomActions.TelmeMexFsp;
using Xunit;

namespace Tests
{
    public class InstallerActionsTests
    {
        private static TestSession UseSession(params (string Name, string Value)[] properties)
        {
            var session = new TestSession();
            foreach (var (name, value) in properties)
            {
                session.Properties[name] = value;
            }

            MsiSessionFactory.SetSessionFactory(new MockMsiSessionFactory(session));
            return session;
        }

        [Fact]
        public void GenerateSxsFolderName_SetsPathFromAppDirAndDriverVersion()
        {
            var session = UseSession(("APPDIR", @"C:\Program Files\TelmeMex\Cloud Drive Mapper\"), ("DriverVersion", "2.1.7"));

            Assert.Equal(0, GenerateSxsFolderName.Execute("1"));
            Assert.Matches(@"^C:\\Program Files\\TelmeMex\\Cloud Drive Mapper.SxS.SxS\.2\.1\.7\.\d{14}$", session.Properties["IAMFSPSXSPATH"]);
        }

        [Fact]
        public void GenerateSxsFolderName_FailsWithoutDriverVersion()
        {
            var session = UseSession(("APPDIR", @"C:\App"));

            Assert.Equal(1, GenerateSxsFolderName.Execute("1"));
            Assert.False(session.Properties.ContainsKey("IAMFSPSXSPATH"));
        }
    }
}
