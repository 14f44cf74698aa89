// Stand-in for iikoFront's API (Resto.Front.Api): not served by any registry; written from the plugin's calls.
namespace Resto.Front.Api.Data.Common
{
    public class EntityChangedEventArgs<T>
    {
        public EntityChangedEventArgs(T entity) => Entity = entity;
        public T Entity { get; }
    }
}
