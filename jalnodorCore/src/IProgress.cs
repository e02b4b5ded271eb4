namespace jalnodor.Core;

/// <summary>
/// A type rather than a namespace, so "IProgress.ProgressStatus" does not bind to System.IProgress&lt;T&gt;.
/// </summary>
public static class IProgress
{
    public enum ProgressStatus
    {
        Started,
        Ongoing,
        Validation,
        Finished,
        CloseForm,
        Done,
        Error
    }
}
