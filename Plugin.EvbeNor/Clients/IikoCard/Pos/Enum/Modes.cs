namespace Clients.IikoCard.Pos.Enum
{
    /// <summary> Режим расчёта скидок заказа.</summary>
    public enum DiscountsMode { ByTransactions, Apply }

    /// <summary> Область поиска гостя.</summary>
    public enum SearchScopeMode { Local }
}
