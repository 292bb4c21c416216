using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using OpenPrintManager.Core;
using OpenPrintManager.Themes;

namespace OpenPrintManager.Views;

/// <summary>Preferências: edita uma cópia das configurações (ligada pelos bindings) e a entrega
/// em Aplicar / OK. Número ou cor que não se lê fica com o valor anterior.</summary>
public partial class PrefsWindow : Window
{
    private readonly Settings _settings;

    public event Action<Settings>? ApplyRequested;
    public event Action<string>? ActionRequested;

    public PrefsWindow(Settings settings, string cfgPath)
    {
        InitializeComponent();
        ThemeManager.Attach(this);
        _settings = settings;
        foreach (var c in Palette.Cores)
            CorTracoBox.Items.Add(new Border { Width = 60, Height = 14, Background = new SolidColorBrush(c) });
        DataContext = settings;
        CfgPathText.Text = cfgPath;
    }

    public void SetUpdateMessage(string msg) => UpdateText.Text = msg;

    private void Apply()
    {
        // A caixa em edição só grava ao perder o foco.
        (Keyboard.FocusedElement as TextBox)?.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
        ApplyRequested?.Invoke(_settings);
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        Apply();
        Close();
    }

    private void Apply_Click(object sender, RoutedEventArgs e) => Apply();

    private void Cancel_Click(object sender, RoutedEventArgs e) => Close();

    private void Action_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as Button)?.Tag is string tag) ActionRequested?.Invoke(tag);
    }
}
