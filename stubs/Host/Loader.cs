// Stand-in for the Atlas host server's loader (CALBEREL.Atlas.Loader): the objects and module states the host registers, and the path of atlas.xml.
using System;
using System.Collections.Concurrent;
using System.IO;

namespace CALBEREL.Atlas.Loader
{
    public enum ATModuleState
    {
        Stopped,
        Started
    }

    public static class ATLoaderServices
    {
        public const string ModuleIdAtlas = "Atlas";
        public const string ObjectNameUserManager = "UserManager";
        public const string ObjectNameContainerManager = "ContainerManager";
        public const string ObjectNameUserLanguageManager = "UserLanguageManager";

        private static readonly ConcurrentDictionary<Tuple<string, string>, object> Objects = new ConcurrentDictionary<Tuple<string, string>, object>();
        private static readonly ConcurrentDictionary<string, ATModuleState> ModuleStates = new ConcurrentDictionary<string, ATModuleState>();
        private static volatile string _configFilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "atlas.xml");

        public static string ConfigFilePath
        {
            get { return _configFilePath; }
            set { _configFilePath = value; }
        }

        public static object GetObject(string module, string name)
        {
            object obj;
            return Objects.TryGetValue(Tuple.Create(module, name), out obj) ? obj : null;
        }

        public static void RegisterObject(string module, string name, object obj)
        {
            Objects[Tuple.Create(module, name)] = obj;
        }

        public static ATModuleState GetModuleState(string module)
        {
            ATModuleState state;
            return module != null && ModuleStates.TryGetValue(module, out state) ? state : ATModuleState.Stopped;
        }

        public static void SetModuleState(string module, ATModuleState state)
        {
            ModuleStates[module] = state;
        }
    }
}
