// Stand-in for the Atlas host server's resources (CALBEREL.Atlas.Resource): texts from the embedded "<module>.resources" of a loaded assembly.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Resources;

namespace CALBEREL.Atlas.Resource
{
    [Serializable]
    public class ATResourceString
    {
        public ATResourceString(string module, string id) : this(module, id, null)
        {
        }

        public ATResourceString(string module, string id, object[] args)
        {
            Module = module;
            Id = id;
            Args = args;
        }

        public string Module { get; }

        public string Id { get; }

        public object[] Args { get; }

        public override string ToString()
        {
            return Args == null || Args.Length == 0
                ? ATResourceServices.GetString(Module, Id)
                : ATResourceServices.Format(Module, Id, Args);
        }
    }

    public static class ATResourceServices
    {
        private static readonly ConcurrentDictionary<string, Dictionary<string, string>> Tables = new ConcurrentDictionary<string, Dictionary<string, string>>();

        public static string GetString(string module, string id)
        {
            Dictionary<string, string> table = GetTable(module);
            string text;
            if (table != null && id != null && table.TryGetValue(id, out text))
            {
                return text;
            }

            return id;
        }

        public static string Format(string module, string id, object[] args)
        {
            return string.Format(CultureInfo.CurrentCulture, GetString(module, id), args ?? new object[0]);
        }

        private static Dictionary<string, string> GetTable(string module)
        {
            if (string.IsNullOrEmpty(module))
            {
                return null;
            }

            Dictionary<string, string> table;
            if (Tables.TryGetValue(module, out table))
            {
                return table;
            }

            table = ReadTable(module + ".resources");
            if (table != null)
            {
                Tables[module] = table;
            }

            return table;
        }

        private static Dictionary<string, string> ReadTable(string resourceName)
        {
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic))
            {
                string[] names;
                try
                {
                    names = assembly.GetManifestResourceNames();
                }
                catch (Exception)
                {
                    continue;
                }

                if (!names.Contains(resourceName))
                {
                    continue;
                }

                using (Stream stream = assembly.GetManifestResourceStream(resourceName))
                using (ResourceReader reader = new ResourceReader(stream))
                {
                    Dictionary<string, string> table = new Dictionary<string, string>();
                    foreach (DictionaryEntry entry in reader)
                    {
                        if (entry.Value is string text)
                        {
                            table[(string)entry.Key] = text;
                        }
                    }

                    return table;
                }
            }

            return null;
        }
    }
}
