// Stand-in for iikoFront's API (Resto.Front.Api): not served by any registry; written from the plugin's calls.
using System;

namespace Resto.Front.Api.Data.Organization
{
    public interface ITerminal { Guid Id { get; } string Name { get; } }
    public interface IRestaurant { string Name { get; } string CompanyName { get; } string DepartmentCode { get; } }
    public interface ITerminalSettings { bool IsMainTerminal { get; } }
    public interface IPointOfSale { }
    public interface ICafeSession { int Number { get; } DateTime OpenTime { get; } }
}
