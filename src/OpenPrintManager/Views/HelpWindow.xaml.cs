/*
 * Shows a read-only reference of keyboard and mouse shortcuts. A fixed static table of key and
 * description pairs is bound to ItemList, ThemeManager applies the theme to the window, and a
 * button closes it.
 */
using System.Windows;
using OpenPrintManager.Themes;

namespace OpenPrintManager.Views;

public partial class HelpWindow : Window
{
    /// <summary>
    /// One row of the table: the key combination text and what it does.
    /// </summary>
    public sealed record Atalho(string Teclas, string Descricao);

    /// <summary>
    /// Built once and shared by every instance; the order of the entries here is the order in which
    /// they are displayed.
    /// </summary>
    public static IReadOnlyList<Atalho> Atalhos { get; } =
    [
        new("Print, Ctrl+F1, Shift+F1", "Recorte, recortar e copiar, recorte com atraso (configuráveis)"),
        new("Shift+Print / F3", "Fixar a área de transferência"),
        new("Shift+F3 / Ctrl+F3", "Ocultar ou exibir imagens / mudar de grupo"),
        new("Clique no ícone da bandeja", "Recorte (botão do meio: colar)"),
        new("Enter, Ctrl+C, duplo clique", "Copiar a área capturada"),
        new("Ctrl+S / Ctrl+Shift+S", "Salvar / salvamento rápido na pasta de saída"),
        new("Ctrl+T, clique do meio", "Fixar a captura na tela"),
        new("Setas / Ctrl+setas / Shift+setas", "Mover / ampliar / reduzir a área em 1 pixel"),
        new("C / Shift", "Copiar cor sob a lupa / alternar Hex e RGB"),
        new("Roda do mouse ou 1 e 2", "Espessura do traço"),
        new("Tab", "Alternar linha e seta"),
        new(", e .", "Repetir recortes anteriores"),
        new("R / Shift+R", "Reusar a área do último recorte (Shift inclui as anotações)"),
        new("W A S D", "Mover o cursor em 1 pixel"),
        new("Ctrl+A", "Selecionar a tela ativa / tela cheia"),
        new("F1 (no recorte)", "Mostrar a ajuda de atalhos sobre a tela"),
        new("Ctrl+Z / Ctrl+Y", "Desfazer / refazer anotação"),
        new("Botão direito", "Encerrar a ferramenta, limpar a área ou cancelar"),
        new("Imagem fixada: roda / Ctrl+roda", "Zoom / opacidade"),
        new("Imagem fixada: 1 2 3 4", "Girar / espelhar"),
        new("Imagem fixada: Esc, duplo clique", "Fechar (colar restaura a última fechada)"),
    ];

    /// <summary>
    /// InitializeComponent has to run first, because it creates the XAML-named elements such as
    /// ItemList that the next lines use.
    /// </summary>
    public HelpWindow()
    {
        InitializeComponent();
        ThemeManager.Attach(this, false);
        ItemList.ItemsSource = Atalhos;
    }

    /// <summary>
    /// Handler for the close button; it simply closes this window.
    /// </summary>
    void Close_Click(object sender, RoutedEventArgs e) => Close();
}
