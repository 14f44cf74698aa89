// Stand-in for Awesome.Iiko.Cache: unserved for net48 here.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace Awesome.Iiko.Cache
{
    public class FileCache<T> : ICache<T>
    {
        private readonly string _directory;
        private readonly object _lock = new object();

        public FileCache(string directory)
        {
            _directory = directory;
            Directory.CreateDirectory(directory);
        }

        private string FileOf(string key) => Path.Combine(_directory, Uri.EscapeDataString(key) + ".json");

        private static T Read(string file) => JsonConvert.DeserializeObject<T>(File.ReadAllText(file));

        public void Set(string key, T value)
        {
            lock (_lock)
            {
                var file = FileOf(key);
                File.WriteAllText(file + ".tmp", JsonConvert.SerializeObject(value));
                File.Delete(file);
                File.Move(file + ".tmp", file);
            }
        }

        public T Get(string key)
        {
            lock (_lock)
            {
                var file = FileOf(key);
                return File.Exists(file) ? Read(file) : default;
            }
        }

        public void Remove(string key)
        {
            lock (_lock)
                File.Delete(FileOf(key));
        }

        public IEnumerable<KeyValuePair<string, T>> GetAll()
        {
            lock (_lock)
                return Directory.GetFiles(_directory, "*.json")
                    .Select(f => new KeyValuePair<string, T>(Uri.UnescapeDataString(Path.GetFileNameWithoutExtension(f)), Read(f)))
                    .ToList();
        }

        public void Clear()
        {
            lock (_lock)
                foreach (var file in Directory.GetFiles(_directory, "*.json"))
                    File.Delete(file);
        }
    }
}
