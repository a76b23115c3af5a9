namespace GalbeLor.Stock.Context
{
    public static partial class TransactionTSqlExecExtention
    {
    }
}
