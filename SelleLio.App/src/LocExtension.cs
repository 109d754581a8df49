using System.Windows.Markup;
using SelleLio.Core.Localization;

namespace SelleLio.App;

/// <summary>
/// XAML access to the translated texts: <c>{app:Loc key}</c> gives Loc.Get of that key. Read
/// once when the element loads; a language change restarts the program.
/// </summary>
[MarkupExtensionReturnType(typeof(string))]
public sealed class LocExtension : MarkupExtension
{
    public LocExtension(string key) => Key = key;

    /// <summary>The resource key.</summary>
    [ConstructorArgument("key")]
    public string Key { get; set; }

    public override object ProvideValue(IServiceProvider serviceProvider) => Loc.Get(Key);
}
