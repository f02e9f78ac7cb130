using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Threading.Tasks;
using DraleRel.shared.Models.Storage;

namespace DraleRel.shared.Models
{
    /// <summary>
    /// A row that a DbTable can keep: a primary key and the values of its named indexes.
    /// </summary>
    internal interface DBEntity
    {
        object[] GetIndex(string name);
        object GetPrimaryKey();
    }

    /// <summary>
    /// One namespace's database: runs the writes given to it one at a time.
    /// </summary>
    internal class DbInstance
    {
        private readonly object m_writeLock = new object();

        public void BulkWrite(Action write)
        {
            lock (m_writeLock)
            {
                write();
            }
        }

        /// <summary>
        /// The write is done before this returns, so the task is already complete.
        /// </summary>
        public Task BulkWriteAsync(Action write)
        {
            BulkWrite(write);
            return Task.CompletedTask;
        }
    }

    /// <summary>
    /// A table of rows of one type, keyed by their primary key, kept as a JSON file in the app's
    /// local folder so that rows survive a restart.
    /// </summary>
    internal class DbTable<T> where T : DBEntity
    {
        private readonly string m_path;
        private readonly DataContractJsonSerializer m_serializer = new DataContractJsonSerializer(typeof(List<T>));
        private readonly Dictionary<object, T> m_rows = new Dictionary<object, T>();

        public DbTable(string nameSpace)
        {
            m_path = LocalStorage.PathOf(nameSpace, typeof(T).Name + ".json");
            if (File.Exists(m_path))
            {
                using (var file = File.OpenRead(m_path))
                {
                    foreach (T row in (List<T>)m_serializer.ReadObject(file))
                    {
                        m_rows[row.GetPrimaryKey()] = row;
                    }
                }
            }
        }

        /// <summary>
        /// Adds the row, or replaces the one stored under the same primary key.
        /// </summary>
        public void Save(T row)
        {
            m_rows[row.GetPrimaryKey()] = row;
            Store();
        }

        public int Count() => m_rows.Count;

        /// <summary>
        /// All rows, ordered by the first value of the named index.
        /// </summary>
        public IEnumerable<T> IndexQuery<K>(string indexName)
        {
            return m_rows.Values.OrderBy(row => (K)row.GetIndex(indexName)[0]).ToList();
        }

        public void Purge()
        {
            m_rows.Clear();
            Store();
        }

        private void Store()
        {
            using (var file = File.Create(m_path))
            {
                m_serializer.WriteObject(file, m_rows.Values.ToList());
            }
        }
    }
}

namespace DraleRel.shared.Models.Storage
{
    /// <summary>
    /// The app's local folder: one folder a namespace under Root.
    /// </summary>
    internal static class LocalStorage
    {
        public static string Root { get; set; } =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DraleRel");

        internal static string PathOf(string nameSpace, string fileName)
        {
            string folder = Path.Combine(Root, nameSpace);
            Directory.CreateDirectory(folder);
            return Path.Combine(folder, fileName);
        }

        public static async Task<ZentezaFileHandle> CreateOrOpenFile(string nameSpace, string fileName)
        {
            string path = PathOf(nameSpace, fileName);
            if (!File.Exists(path))
            {
                await File.WriteAllTextAsync(path, string.Empty);
            }
            return new ZentezaFileHandle(path);
        }
    }

    internal class ZentezaFileHandle
    {
        private readonly string m_path;

        public ZentezaFileHandle(string path)
        {
            m_path = path;
        }

        public Task<string> ReadContents() => File.ReadAllTextAsync(m_path);

        public Task OverwriteFile(string contents) => File.WriteAllTextAsync(m_path, contents);
    }
}
