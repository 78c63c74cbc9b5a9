using System;

namespace Quaretix.InShop.DataExchange
{
    /// <summary>
    /// Direction of a data exchange (dbo.EXCH_Exchange.intExchangeDirect).
    /// </summary>
    public enum EnumExchangeDirect
    {
        InputData = 1,
    }

    /// <summary>
    /// State of a data exchange (dbo.EXCH_Exchange.intExchangeStatus); a row without a state is
    /// pending.
    /// </summary>
    public enum EnumExchangeStatus
    {
        ES_fail = -1,
        EXCHANGE_PENDING = 0,
        ES_inProcess = 1,
        ES_success = 2
    }

    /// <summary>
    /// How an import applies its data (dbo.EXCH_Exchange.intExchangeMode).
    /// </summary>
    public enum EnumImportMode
    {
    }
}
