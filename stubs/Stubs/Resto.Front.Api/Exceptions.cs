// Stand-in for iikoFront's API (Resto.Front.Api): not served by any registry; written from the plugin's calls.
using System;

namespace Resto.Front.Api.Exceptions
{
    public class EntityNotFoundException : Exception
    {
        public EntityNotFoundException(Guid entityId, Type entityType) : base($"{entityType.Name} {entityId} not found.")
        {
            EntityId = entityId;
            EntityType = entityType;
        }

        public Guid EntityId { get; }
        public Type EntityType { get; }
    }

    public class EntityAlreadyInUseException : Exception
    {
        public EntityAlreadyInUseException(string message) : base(message) { }
    }
}
