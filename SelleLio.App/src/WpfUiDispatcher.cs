using System.Windows.Threading;

namespace SelleLio.App;

public sealed class WpfUiDispatcher : IUiDispatcher
{
    private static Dispatcher Dispatcher => System.Windows.Application.Current.Dispatcher;

    /// <summary>True on the application's UI thread.</summary>
    public bool CheckAccess() => Dispatcher.CheckAccess();

    /// <summary>Queues the action on the UI thread without waiting for it.</summary>
    public void Post(Action action) => Dispatcher.BeginInvoke(action);
}
