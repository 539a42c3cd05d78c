/*
 * Provides the two pieces every test relies on. TestSession is an in-memory IMsiSession: Use fills
 * its properties and installs it through MsiSessionFactory, so actions called by handle get it.
 * WorkFolderTest gives each test a new temporary folder as current directory, a CDM_REGISTRY_ROOT
 * inside it and stubs/bin at the front of PATH. Dispose restores the directory and deletes the
 * folder.
 */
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
            // A missing property reads as "", so unset and empty look the same to the actions.
            return Properties.TryGetValue(propertyName, out var value) ? value : "";
        }

        public void SetProperty(string propertyName, string value)
        {
            Properties[propertyName] = value;
        }

        public void Log(string message, MsiSession.InstallMessage messageType)
        {
            // The enum member name becomes the prefix, as in "INFO: DLL unregistered
            // successfully."
            Messages.Add($"{messageType}: {message}");
        }

        public int CreateRecord(int fieldCount)
        {
            // No record is built; 0 is always returned.
            return 0;
        }

        public static TestSession Use(params (string Name, string Value)[] properties)
        {
            var session = new TestSession();
            foreach (var (name, value) in properties)
            {
                session.Properties[name] = value;
            }

            // Replaces the process-wide factory, so the last Use wins and earlier sessions stop
            // receiving calls.
            MsiSessionFactory.SetSessionFactory(new MockMsiSessionFactory(session));
            return session;
        }
    }

    // A fresh working folder for each test, with the stand-ins of stubs/bin first on PATH.
    public abstract class WorkFolderTest : IDisposable
    {
        /// <summary>
        /// Computed once per process by walking up to CDM.slnx.
        /// </summary>
        public static readonly string RepoRoot = FindRepoRoot();

        private readonly string _previousDirectory = Environment.CurrentDirectory;

        protected WorkFolderTest()
        {
            Work = Directory.CreateTempSubdirectory("cdm-test-").FullName;
            Environment.CurrentDirectory = Work;
            Environment.SetEnvironmentVariable("CDM_REGISTRY_ROOT", Path.Combine(Work, "registry"));
            string stubs = Path.Combine(RepoRoot, "stubs", "bin");
            string path = Environment.GetEnvironmentVariable("PATH") ?? "";
            // The prefix check keeps stubs/bin from being added again for every test in the same
            // process.
            if (!path.StartsWith(stubs))
            {
                Environment.SetEnvironmentVariable("PATH", stubs + Path.PathSeparator + path);
            }
        }

        protected string Work { get; }

        // A program as its own project built it, in the configuration of these tests.
        public static string Built(string projectFolder, string program)
        {
            // The base directory is bin/<configuration>/<framework>/, so its parent's name is the
            // configuration. With Debug, the result is
            // RepoRoot/001_CDM/src/bin/Debug/net10.0/CDM.Control.
            string configuration = new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name;
            return Path.Combine(RepoRoot, projectFolder, "bin", configuration, "net10.0", program);
        }

        protected string Make(string relativePath, bool file = false)
        {
            string path = Path.Combine(Work, relativePath);
            // For a file, only its parent folder is created, then the file gets the content "x".
            Directory.CreateDirectory(file ? Path.GetDirectoryName(path)! : path);
            if (file)
            {
                File.WriteAllText(path, "x");
            }

            return path;
        }

        public virtual void Dispose()
        {
            // The previous directory is restored first, so the process no longer sits inside Work
            // when Work is deleted.
            Environment.CurrentDirectory = _previousDirectory;
            Directory.Delete(Work, true);
        }

        private static string FindRepoRoot()
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "CDM.slnx")))
            {
                dir = dir.Parent!;
            }

            return dir.FullName;
        }
    }
}
