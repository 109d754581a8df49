namespace SelleLio.Core.StarRemoval;

/// <summary>Optionen für den StarNet-Lauf.</summary>
public sealed record StarNetOptions
{
    /// <summary>Pfad zur StarNet-Anwendung (<c>starnet2</c>/<c>starnet++</c>, meist inkl. <c>.exe</c>).</summary>
    public required string ExePath { get; init; }

    /// <summary>Kachelgröße (StarNet-Argument <c>stride</c>); 256 ist der Normalfall.</summary>
    public int Stride { get; init; } = 256;

    /// <summary>Bild vor dem Lauf <b>nicht</b>-linear strecken und danach revertieren (empfohlen, Siril-Standard).</summary>
    public bool StretchLinear { get; init; } = true;

    /// <summary>Ziel-Median-Helligkeit der Streckung (Siril-Standard 0,25).</summary>
    public double StretchTarget { get; init; } = 0.25;

    /// <summary>Kommandozeilenform; <see cref="StarNetArgStyle.Auto"/> probiert beide.</summary>
    public StarNetArgStyle ArgStyle { get; init; } = StarNetArgStyle.Auto;

    /// <summary>Zusätzliche Kommandozeilen-Argumente (Experten-Feld).</summary>
    public string ExtraArguments { get; init; } = "";

    /// <summary>Maximale Laufzeit; danach wird der Prozess abgebrochen.</summary>
    public TimeSpan Timeout { get; init; } = TimeSpan.FromMinutes(60);

    /// <summary>Temp-Verzeichnis nach dem Lauf <b>nicht</b> löschen (Debug/Support).</summary>
    public bool KeepTempFiles { get; init; }
}
