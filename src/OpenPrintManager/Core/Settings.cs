using System.Windows.Media;

namespace OpenPrintManager.Core;

/// <summary>User preferences, kept in config.ini as key=value lines named after the members.</summary>
public sealed class Settings
{
    // Global shortcuts.
    public string KCaptura { get; set; } = "F1";
    /// <summary>
    /// Property names are the config.ini keys, so renaming a property loses stored values.
    /// </summary>
    public string KCapturaCopia { get; set; } = "Ctrl+F1";
    public string KPersonalizado { get; set; } = "Shift+F1";
    public string KColar { get; set; } = "F3";
    public string KOcultar { get; set; } = "Shift+F3";
    public string KGrupo { get; set; } = "Ctrl+F3";
    public bool AtalhosAtivos { get; set; } = true;

    // General.
    public bool TemaEscuro { get; set; }
    public bool IniciarSistema { get; set; }
    public bool MostrarTray { get; set; } = true;
    public bool MenuCompleto { get; set; } = true;
    public bool Responsivo { get; set; }
    public bool Sons { get; set; } = true;
    public bool CaminhoViraImagem { get; set; } = true;
    public bool FixarDblclick { get; set; } = true;
    /// <summary>0 nothing, 1 errors, 2 everything.</summary>
    public double LogNivel { get; set; } = 1;
    public double HistoricoMax { get; set; } = 20;
    public double FechadasMax { get; set; } = 10;
    public double AtrasoS { get; set; } = 3;

    // Saving.
    public string Prefixo { get; set; } = "Captura";
    /// <summary>
    /// Evaluated when each Settings is created, so it follows the current user's Desktop.
    /// </summary>
    public string PastaSaida { get; set; } = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
    /// <summary>0 PNG, 1 JPEG, 2 BMP.</summary>
    public int Formato { get; set; }
    public double Qualidade { get; set; } = 90;

    // Snipping and magnifier.
    /// <summary>Index into <see cref="Palette.Cores"/>.</summary>
    public int CorTraco { get; set; }
    public double Espessura { get; set; } = 3;
    public bool CorRgb { get; set; }
    public bool HexMaiusculo { get; set; }
    public bool SemCerquilha { get; set; }
    public bool LupaCoord { get; set; } = true;
    public bool LupaDicas { get; set; } = true;
    public bool LupaGrade { get; set; } = true;
    public double LupaPx { get; set; } = 15;

    // Text pasted as an image.
    public int TextoTam { get; set; } = 20;
    public double TextoMargem { get; set; } = 10;
    /// <summary>Wrapping width in pixels; 0 = no wrapping.</summary>
    public double TextoLargura { get; set; }
    public Color TextoCor { get; set; } = Colors.Black;
    public Color TextoFundo { get; set; } = Colors.White;

    /// <summary>
    /// Shallow copy, but every member is a value type or an immutable string, so the copy is
    /// independent.
    /// </summary>
    public Settings Clone() => (Settings)MemberwiseClone();
}
