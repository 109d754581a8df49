using System.Text.Json;

using SelleLio.Core.Localization;

namespace SelleLio.Core.StarRemoval;

/// <summary>
/// How arguments are passed on the StarNet command line: named options or
/// positional ones; Auto leaves the choice to detection.
/// </summary>
public enum StarNetArgStyle { Auto, Named, Positional }
