namespace SelleLio.App;

/// <summary>Restarts the program, e.g. after the interface language changed.</summary>
public interface IAppRestarter
{
    /// <summary>Starts a new copy of the program and ends this one.</summary>
    void Restart();
}
