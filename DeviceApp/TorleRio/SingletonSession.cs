/*
 * Process-wide holder for the shared configuration state: the deserialized Settings, the
 * dictionary cache built from it, the workstation list and a string that starts out empty.
 * GetInstance creates the single instance lazily with a double-checked lock. The members are plain
 * properties with no locking of their own, so coordination is left to callers such as
 * Config.getConfig.
 */
using System.Collections.Concurrent;

namespace TorleRio
{
    public sealed class SingletonSession
    {
        private static readonly object Instancelock = new object();
        private static SingletonSession instance = null;

        public Settings settingsBO { get; set; }
        /// <summary>
        /// Null means the cache must be rebuilt from config.xml; Config.SaveFile sets it back to
        /// null after each write.
        /// </summary>
        public ConcurrentDictionary<string, string> settingsDictionary
        {
            get; set;
        }

        public RemoteWorkstation jsonWsinfo { get; set; }

        public string branchWsno { get; set; }

        private SingletonSession()
        {
            settingsBO = null;
            settingsDictionary = null;
            jsonWsinfo = null;
            branchWsno = "";
        }

        public static SingletonSession GetInstance
        {
            get
            {
                if (instance == null)
                {
                    lock (Instancelock)
                    {
                        if (instance == null)
                        {
                            instance = new SingletonSession();
                        }
                    }
                }
                return instance;
            }
        }
    }
}
