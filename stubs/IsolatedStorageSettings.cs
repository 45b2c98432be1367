// Stand-in for the phone's IsolatedStorageSettings: a small dictionary of the application's
// settings, kept in a file of .NET's own isolated store.
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace System.IO.IsolatedStorage
{
    public sealed class IsolatedStorageSettings
    {
        const string FileName = "__ApplicationSettings";
        static IsolatedStorageSettings applicationSettings;
        readonly Dictionary<string, object> values;

        IsolatedStorageSettings(Dictionary<string, object> values)
        {
            this.values = values;
        }

        public static IsolatedStorageSettings ApplicationSettings
        {
            get
            {
                if (applicationSettings == null)
                    applicationSettings = new IsolatedStorageSettings(Load());
                return applicationSettings;
            }
        }

        static DataContractSerializer Serializer()
        {
            return new DataContractSerializer(typeof(Dictionary<string, object>));
        }

        static Dictionary<string, object> Load()
        {
            using (IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication())
            {
                if (store.FileExists(FileName))
                {
                    using (var stream = store.OpenFile(FileName, FileMode.Open))
                        return (Dictionary<string, object>)Serializer().ReadObject(stream);
                }
            }
            return new Dictionary<string, object>();
        }

        public object this[string key]
        {
            // Only a getter here; the phone's class also sets values through the indexer.
            get { return values[key]; }
        }

        public void Add(string key, object value)
        {
            values.Add(key, value);
        }

        public bool TryGetValue<T>(string key, out T value)
        {
            object found;
            if (values.TryGetValue(key, out found) && found is T)
            {
                value = (T)found;
                return true;
            }
            value = default(T);
            return false;
        }

        /// <summary>
        /// Only this call writes the file here; the phone's class also saves the settings itself
        /// when the application closes.
        /// </summary>
        public void Save()
        {
            using (IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication())
            using (var stream = store.OpenFile(FileName, FileMode.Create))
                Serializer().WriteObject(stream, values);
        }
    }
}
