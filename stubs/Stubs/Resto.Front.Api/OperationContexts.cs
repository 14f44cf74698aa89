// Stand-in for iikoFront's API (Resto.Front.Api): not served by any registry; written from the plugin's calls.
namespace Resto.Front.Api.OperationContexts
{
    public interface INavigatingToPaymentScreenOperationContext { }
}
