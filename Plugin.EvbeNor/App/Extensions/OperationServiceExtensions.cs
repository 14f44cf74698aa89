using System.Linq;
using Resto.Front.Api;
using Resto.Front.Api.Data.Payments;

namespace Plugin.EvbeNor.App.Extensions
{
    public static class OperationServiceExtensions
    {
        /// <summary> Название бонусного типа оплаты сервиса лояльности.</summary>
        public const string BonusPaymentTypeName = "EvbeNor";

        /// <summary>
        /// Получает бонусный тип оплаты по его названию, null если такого нет
        /// </summary>
        public static IPaymentType GetBonusPaymentType(this IOperationService operationService)
        {
            return operationService.GetPaymentTypes()
                .FirstOrDefault(item => string.Equals(item.Name, BonusPaymentTypeName, System.StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Применяет изменения сессии редактирования от имени пользователя плагина
        /// </summary>
        public static void SubmitChanges(this IEditSession editSession, IOperationService operationService)
        {
            operationService.SubmitChanges(PluginContext.Credentials, editSession);
        }
    }
}
