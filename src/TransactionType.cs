/// <summary>
/// The direction of a resource movement for analytics: a Credit is a source, a Debit a sink.
/// </summary>
public enum TransactionType
{
    Credit,
    Debit
}
