namespace SelleLio.App;

/// <summary>The UI thread, for work that comes from other threads.</summary>
public interface IUiDispatcher
{
    /// <summary>True when the caller is on the UI thread.</summary>
    bool CheckAccess();

    /// <summary>Queues the action to run on the UI thread without waiting for it.</summary>
    void Post(Action action);
}
