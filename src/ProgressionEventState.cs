/// <summary>
/// Status of an analytics progression event; any state other than Completed or Failed is sent as a
/// start.
/// </summary>
public enum ProgressionEventState
{
    Started,
    Completed,
    Failed
}
