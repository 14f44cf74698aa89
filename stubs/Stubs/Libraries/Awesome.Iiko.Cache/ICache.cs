// Stand-in for Awesome.Iiko.Cache: unserved for net48 here.
using System.Collections.Generic;

namespace Awesome.Iiko.Cache
{
    public interface ICache<T>
    {
        void Set(string key, T value);
        T Get(string key);
        void Remove(string key);
        IEnumerable<KeyValuePair<string, T>> GetAll();
        void Clear();
    }
}
