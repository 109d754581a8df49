namespace SelleLio.App.Licensing;

/// <summary>A small store of named secrets kept for the current user.</summary>
public interface ISecretStore
{
    /// <summary>The secret stored under the name; null when there is none or it can't be read.</summary>
    string? Read(string name);

    /// <summary>Stores the secret under the name, replacing an earlier one.</summary>
    void Write(string name, string value);

    /// <summary>Removes the secret stored under the name, if any.</summary>
    void Delete(string name);
}
