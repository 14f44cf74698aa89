// Stand-in for iikoFront's API (Resto.Front.Api): not served by any registry; written from the plugin's calls.
using System;
using System.Collections.Generic;

namespace Resto.Front.Api.Data.Brd
{
    public interface IClient { Guid Id { get; } string Name { get; } IReadOnlyList<IPhone> Phones { get; } }
    public interface IPhone { string Value { get; } bool IsMain { get; } }
}
