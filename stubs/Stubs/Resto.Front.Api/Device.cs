// Stand-in for iikoFront's API (Resto.Front.Api): not served by any registry; written from the plugin's calls.
using System;

namespace Resto.Front.Api.Data.Device
{
    public interface ICashRegisterInfo { Guid Id { get; } string Name { get; } }
}
