using Castle.Windsor;

namespace Mellera.Sync.Common.Ioc
{
    /// <summary>
    /// The one Windsor container of the process. It is created on first use; after Dispose the
    /// next use creates a new, empty one.
    /// </summary>
    public static class Container
    {
        private static readonly object m_Lock = new object();
        private static IWindsorContainer m_Instance;

        public static IWindsorContainer Instance
        {
            get
            {
                lock (m_Lock)
                {
                    if (m_Instance == null)
                    {
                        m_Instance = new WindsorContainer();
                    }
                    return m_Instance;
                }
            }
        }

        public static T Resolve<T>()
        {
            return Instance.Resolve<T>();
        }

        public static void Dispose()
        {
            lock (m_Lock)
            {
                if (m_Instance != null)
                {
                    m_Instance.Dispose();
                    m_Instance = null;
                }
            }
        }
    }
}
