/*
 * Decides how custom actions get an installer session. The static MsiSessionFactory forwards to a
 * replaceable factory that by default builds an MsiSession from the handle, and
 * MockMsiSessionFactory returns one fixed session for every handle.
 */
namespace InstallerCustomActions
{
    public class DefaultMsiSessionFactory : IMsiSessionFactory
    {
        public IMsiSession CreateSession(string msiHandle)
        {
            return new MsiSession(msiHandle);
        }
    }

    public static class MsiSessionFactory
    {
        private static IMsiSessionFactory _sessionFactory = new DefaultMsiSessionFactory();

        public static void SetSessionFactory(IMsiSessionFactory factory)
        {
            // Replaces the factory for all later CreateSession calls in the process. Passing null
            // makes the next CreateSession throw.
            _sessionFactory = factory;
        }

        public static IMsiSession CreateSession(string msiHandle)
        {
            return _sessionFactory.CreateSession(msiHandle);
        }
    }

    public class MockMsiSessionFactory : IMsiSessionFactory
    {
        private readonly IMsiSession _mockSession;

        public MockMsiSessionFactory(IMsiSession mockSession)
        {
            _mockSession = mockSession;
        }

        public IMsiSession CreateSession(string msiHandle)
        {
            // The handle is ignored, and every call returns the same session instance.
            return _mockSession;
        }
    }
}
