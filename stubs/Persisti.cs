// Stand-in for the controller's Persist module (Ixvera.IFace.Persisti): serves the settings file
// LogSettings.txt found next to the assemblies. Each line there is "path=value", the path made of
// resource and attribute names, each with ":<number>" where it is also read by number.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Ixvera.Proglibs.Dus;

namespace Ixvera.IFace.Persisti
{
    public interface IResource
    {
        IResource GetChildResource(int id);
        string GetStringAttribute(int id);
        bool GetBooleanAttribute(int id);
    }

    public interface IServerSession
    {
        void UnregisterClient();
        IResource GetRoot();
        IResource GetResourceByPath(string path, out bool found);
        string GetStringAttributeByPath(string path, out bool found);
    }

    public interface IPersist
    {
        IServerSession RegisterClient(string clientName);
    }

    public static class PersistConnector
    {
        public static Persist Server = new Persist();

        public static IPersist Connect()
        {
            return Server;
        }
    }

    public class Persist : IPersist, IServerSession
    {
        private readonly List<KeyValuePair<string[], string>> mSettings = new List<KeyValuePair<string[], string>>();

        public Persist()
        {
            var file = Path.Combine(Path.GetDirectoryName(typeof(Persist).Assembly.Location), "LogSettings.txt");
            foreach (var line in File.ReadAllLines(file).Where(l => l.Contains("=") && !l.StartsWith("#")))
            {
                var split = line.IndexOf('=');
                mSettings.Add(new KeyValuePair<string[], string>(line.Substring(0, split).Trim().Split('/'), line.Substring(split + 1).Trim()));
            }
        }

        public List<string> Clients { get; } = new List<string>();

        public IServerSession RegisterClient(string clientName)
        {
            Clients.Add(clientName);
            return this;
        }

        public void UnregisterClient()
        {
            Clients.Clear();
        }

        public IResource GetRoot()
        {
            return new Resource(this, new string[0]);
        }

        public IResource GetResourceByPath(string path, out bool found)
        {
            var keys = path.Split('/');
            found = mSettings.Any(s => s.Key.Length > keys.Length && Matches(s.Key, keys));
            return found ? new Resource(this, keys) : null;
        }

        public string GetStringAttributeByPath(string path, out bool found)
        {
            return Find(path.Split('/'), out found);
        }

        /// <summary>Changes the value of the attribute that the path of names or numbers leads to.</summary>
        public void SetValue(string path, string value)
        {
            var keys = path.Split('/');
            var index = mSettings.FindIndex(s => s.Key.Length == keys.Length && Matches(s.Key, keys));
            mSettings[index] = new KeyValuePair<string[], string>(mSettings[index].Key, value);
        }

        internal string Find(string[] keys, out bool found)
        {
            var setting = mSettings.FirstOrDefault(s => s.Key.Length == keys.Length && Matches(s.Key, keys));
            found = setting.Key != null;
            return setting.Value;
        }

        private static bool Matches(string[] segments, string[] keys)
        {
            return keys.Select((key, i) => segments[i] == key || segments[i].Split(':').Contains(key)).All(m => m);
        }

        private sealed class Resource : IResource
        {
            private readonly Persist mPersist;
            private readonly string[] mKeys;

            internal Resource(Persist persist, string[] keys)
            {
                mPersist = persist;
                mKeys = keys;
            }

            public IResource GetChildResource(int id)
            {
                return new Resource(mPersist, mKeys.Concat(new[] { id.ToString() }).ToArray());
            }

            public string GetStringAttribute(int id)
            {
                bool found;
                var value = mPersist.Find(mKeys.Concat(new[] { id.ToString() }).ToArray(), out found);
                if (!found)
                {
                    Dus.Fatal("Persist: attribute " + id + " not found under " + string.Join("/", mKeys));
                }
                return value;
            }

            public bool GetBooleanAttribute(int id)
            {
                return GetStringAttribute(id) == "1";
            }
        }
    }
}
