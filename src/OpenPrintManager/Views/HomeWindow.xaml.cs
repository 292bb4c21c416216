/*
 * Shows a home window with shortcut hints, pin status and a list of image cards from ImageStore,
 * either as a Recent tab or as a Catalog tab split into groups. Two fields, _showCatalog and
 * _group, choose what is shown. RefreshImages rebuilds every card, and the catalog's group bar,
 * from scratch. It runs on tab and group clicks and whenever ImageStore raises Changed. Several
 * handlers change the store without calling RefreshImages, so their redraw depends on that event.
 * Editing and top-level actions are passed to the owner through events, and catalog thumbnails are
 * dragged onto group chips carrying the image Id.
 */
using OpenPrintManager.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using OpenPrintManager.Themes;
using System.Windows.Input;

namespace OpenPrintManager.Views
{
    public partial class HomeWindow : Window
    {
        /// <summary>
        /// Raised by Action_Click with the string Tag of the button that was clicked.
        /// </summary>
        public event Action<string>? ActionRequested;
        /// <summary>
        /// Carries the double-clicked image and the value _showCatalog had at that moment, so the
        /// owner knows which tab the edit came from.
        /// </summary>
        public event Action<StoredImage, bool>? EditRequested;
        /// <summary>
        /// False shows the Recent tab, true the Catalog tab; it picks the source list, the group
        /// bar and the card layout.
        /// </summary>
        private bool _showCatalog;
        /// <summary>
        /// Id of the selected catalog group; RefreshImages resets it to empty when no group with
        /// this Id exists any more.
        /// </summary>
        private string _group = string.Empty;        // vazio = Geral
        /// <summary>
        /// Custom drag data format whose payload is a StoredImage Id string; group chips accept a
        /// drop only when this format is present.
        /// </summary>
        private const string DragFormat = "opm-image-id";

        public HomeWindow(Settings settings)
        {
            InitializeComponent();
            ThemeManager.Attach(this);
            ShortcutList.ItemsSource = HelpWindow.Atalhos;
            Refresh(settings);
            // BeginInvoke queues the rebuild on this window's dispatcher, so the store may raise
            // Changed from any thread and each change still redraws on the UI thread.
            ImageStore.Changed += () => Dispatcher.BeginInvoke(RefreshImages);
            // Fills the list once for the initial tab, which is Recent because _showCatalog starts
            // false.
            RefreshImages();
        }

        public void Refresh(Settings settings)
        {
            CaptureHint.Text = "Atalho: " + settings.KCaptura;
            PasteHint.Text = "Atalho: " + settings.KColar;
        }

        /// <summary>
        /// grupoAtual is zero-based and shown plus one, so 0 reads "grupo 1 de 4"; hide and
        /// close-all are disabled when pins is 0.
        /// </summary>
        public void SetState(string status, int pins, int grupoAtual, bool hidden, bool hasTray)
        {
            PinsText.Text = $"Imagens fixadas: {pins} (grupo {grupoAtual + 1} de 4)";
            ToggleHideButton.Content = hidden ? "Exibir todas" : "Ocultar todas";
            ToggleHideButton.IsEnabled = pins > 0;
            CloseAllButton.IsEnabled = pins > 0;
            StatusText.Text = status;
            var v = typeof(HomeWindow).Assembly.GetName().Version;
            var ver = v is null ? "" : $"{v.Major}.{v.Minor}.{v.Build}";
            var marca = string.IsNullOrEmpty(ver) ? "OpenPrintManager" : "OpenPrintManager " + ver;
            // The note that the program stays in the tray appears only when hasTray is true.
            FooterText.Text = hasTray ? marca + " — ao fechar esta janela o programa continua na bandeja." : marca;
        }

        private void Tab_Click(object sender, RoutedEventArgs e)
        {
            // Only a Button tagged "catalog" selects the catalog; any other tag, or a sender that
            // is not a Button, selects Recent.
            _showCatalog = (sender as Button)?.Tag as string == "catalog";
            RefreshImages();
        }

        public void RefreshImages()
        {
            // Swapping the accent and subtle styles marks the active tab.
            TabRecent.Style = (Style)FindResource(_showCatalog ? "SubtleButton" : "AccentButton");
            TabCatalog.Style = (Style)FindResource(_showCatalog ? "AccentButton" : "SubtleButton");
            // Every card is discarded and rebuilt, so card state such as a half-edited title does
            // not survive a refresh.
            ImageList.Children.Clear();
            var source = _showCatalog ? ImageStore.Catalog() : ImageStore.Recent();

            // Aba catálogo: barra de grupos e filtro pelo grupo escolhido.
            GroupBar.Visibility = _showCatalog ? Visibility.Visible : Visibility.Collapsed;
            if (_showCatalog)
            {
                var groups = ImageStore.Groups();
                // Falls back to the default group when the selected group has been deleted, so the
                // filter below never targets a missing Id.
                if (_group.Length > 0 && groups.All(g => g.Id != _group)) _group = string.Empty;
                // The bar is built from the unfiltered catalog so each chip's count covers its
                // whole group.
                BuildGroupBar(groups, source);
                source = source.Where(i => i.Group == _group).ToList();
            }

            EmptyText.Visibility = source.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            EmptyText.Text = _showCatalog
                ? "Nenhuma imagem neste grupo. Na aba Recentes, clique na estrela para guardar uma imagem no catálogo; arraste os cards para os grupos."
                : "Nenhuma imagem ainda. As imagens que você copiar, salvar ou fixar aparecem aqui.";

            // Catálogo das fontes já salvos: na aba Recentes exibe uma estrela
            // preenchida nas imagens que já estão no catálogo (evita duplicar sem aviso).
            var catalogSources = _showCatalog
                ? null
                : new HashSet<string>(ImageStore.Catalog().Select(c => c.SourceId));

            // On the Recent tab each card gets the set of catalog SourceIds to decide its star; on
            // the catalog tab it gets null.
            foreach (var it in source)
                ImageList.Children.Add(BuildCard(it, catalogSources));
        }

        // Barra de grupos do catálogo: "Geral", cada grupo criado e o "+" para criar novos.
        // Clique direito num grupo: renomear ou excluir. Soltar um card sobre um grupo o move.
        private void BuildGroupBar(List<ImageGroup> groups, List<StoredImage> all)
        {
            GroupBar.Children.Clear();
            // The default chip has an empty Id and counts items whose Group is empty.
            GroupBar.Children.Add(MakeChip(string.Empty, ImageStore.DefaultGroupName, all.Count(i => i.Group.Length == 0)));
            foreach (var g in groups)
                GroupBar.Children.Add(MakeChip(g.Id, g.Name, all.Count(i => i.Group == g.Id)));

            var plus = new Button
            {
                Content = "+",
                ToolTip = "Novo grupo",
                MinWidth = 30,
                Margin = new Thickness(0, 0, 6, 6)
            };
            // A cancelled prompt returns null and changes nothing; otherwise the new group becomes
            // the selection, and the redraw comes from ImageStore.Changed.
            plus.Click += (s, e) =>
            {
                var nome = PromptWindow.Ask(this, "Novo grupo", "Nome do grupo:", "");
                if (nome is null) return;
                _group = ImageStore.AddGroup(nome);
            };
            GroupBar.Children.Add(plus);
        }

        // Cria um botão de grupo; id vazio = "Geral". Aceita soltura de cards para mover.
        private Button MakeChip(string id, string name, int count)
        {
            var b = new Button
            {
                Content = name + " (" + count + ")",
                Margin = new Thickness(0, 0, 6, 6),
                AllowDrop = true,
                ToolTip = id.Length == 0 ? "Grupo padrão. Solte aqui uma imagem para voltar a ele." : "Clique direito: renomear ou excluir"
            };
            // SetResourceReference keeps the style tied to the resource key, so it follows theme
            // changes; the selected group gets the accent style.
            b.SetResourceReference(StyleProperty, id == _group ? "AccentButton" : "SubtleButton");
            b.Click += (s, e) => { _group = id; RefreshImages(); };

            // Both DragEnter and DragOver must set the effect and mark it handled, or the chip
            // would not show the drop as allowed.
            b.DragEnter += (s, e) =>
            {
                e.Effects = e.Data.GetDataPresent(DragFormat) ? DragDropEffects.Move : DragDropEffects.None;
                e.Handled = true;
            };
            b.DragOver += (s, e) =>
            {
                e.Effects = e.Data.GetDataPresent(DragFormat) ? DragDropEffects.Move : DragDropEffects.None;
                e.Handled = true;
            };
            b.Drop += (s, e) =>
            {
                // Only a string payload in our format is moved; passing an empty id sends the
                // image back to the default group.
                if (e.Data.GetData(DragFormat) is string imgId)
                {
                    ImageStore.SetGroup(imgId, id);
                    StatusText.Text = "Imagem movida para o grupo \"" + name + "\".";
                }
                e.Handled = true;
            };

            // The default group gets no context menu, so it can be neither renamed nor deleted.
            if (id.Length > 0)
            {
                var menu = new ContextMenu();
                var ren = new MenuItem { Header = "Renomear grupo…" };
                ren.Click += (s, e) =>
                {
                    var novo = PromptWindow.Ask(this, "Renomear grupo", "Novo nome:", name);
                    // A null answer means the prompt was cancelled.
                    if (novo is not null) ImageStore.RenameGroup(id, novo);
                };
                var del = new MenuItem { Header = "Excluir grupo" };
                del.Click += (s, e) =>
                {
                    if (MessageBox.Show(this, "Excluir o grupo \"" + name + "\"? As imagens voltam para \"Geral\".",
                        "Catálogo", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
                    // Clears the selection before deleting, so the next rebuild does not filter by
                    // the removed Id.
                    if (_group == id) _group = string.Empty;
                    ImageStore.DeleteGroup(id);
                };
                menu.Items.Add(ren);
                menu.Items.Add(del);
                b.ContextMenu = menu;
            }
            return b;
        }

        // Botao de acao so com icone (MDL2), no estilo dos atalhos principais.
        // A dica aparece como "tooltip" flutuante.
        private Button IconButton(string glyph, string tip, Action onClick, bool accent = false)
        {
            var b = new Button
            {
                ToolTip = tip,
                MinWidth = 34,
                Margin = new Thickness(0, 0, 6, 0),
                Content = new TextBlock { Text = glyph, FontSize = 15, FontFamily = (System.Windows.Media.FontFamily)FindResource("Font.Icon") }
            };
            // Without accent the button keeps the window's default button style.
            if (accent) b.Style = (Style)FindResource("AccentButton");
            b.Click += (s, e) => onClick();
            return b;
        }

        /// <summary>
        /// catalogSources is null on the catalog tab and is only read on the Recent tab.
        /// </summary>
        private UIElement BuildCard(StoredImage it, HashSet<string>? catalogSources)
        {
            var card = new Border { Style = (Style)FindResource("Card"), Margin = new Thickness(0, 0, 0, 10) };
            var root = new StackPanel();
            card.Child = root;

            // Miniatura: dois cliques a editam; no catálogo, arraste-a para um grupo.
            Point? press = null;
            // press holds the mouse-down point for the drag threshold; it is cleared on mouse-up,
            // on a double-click and when a drag starts.
            var thumb = new Border { CornerRadius = new CornerRadius(4), MaxHeight = 150, ClipToBounds = true,
                                     Background = System.Windows.Media.Brushes.Transparent,
                                     Cursor = System.Windows.Input.Cursors.Hand,
                                     ToolTip = "Clique duas vezes para editar" };
            thumb.Child = new System.Windows.Controls.Image
            {
                Source = ImageStore.Load(it.Path, 640),
                Stretch = System.Windows.Media.Stretch.Uniform,
                MaxHeight = 150
            };
            thumb.MouseLeftButtonDown += (s, e) =>
            {
                // The second click of a double-click clears press so it cannot start a drag, then
                // opens the editor.
                if (e.ClickCount == 2)
                {
                    press = null;                                // duplo-clique abre o editor
                    EditRequested?.Invoke(it, _showCatalog);
                    e.Handled = true;
                }
                else press = e.GetPosition(thumb);
            };
            thumb.MouseLeftButtonUp += (s, e) => press = null;
            if (_showCatalog)
            {
                thumb.ToolTip = "Arraste para um grupo; clique duas vezes para editar";
                thumb.MouseMove += (s, e) =>
                {
                    // A drag starts only after a recorded press with the left button still held.
                    if (press is not { } start || e.LeftButton != MouseButtonState.Pressed) return;
                    var pos = e.GetPosition(thumb);
                    // If the pointer has moved less than the system drag distance on both axes, it
                    // still counts as a click.
                    if (Math.Abs(pos.X - start.X) < SystemParameters.MinimumHorizontalDragDistance &&
                        Math.Abs(pos.Y - start.Y) < SystemParameters.MinimumVerticalDragDistance) return;
                    // press is cleared before DoDragDrop, which runs until the drop ends, so
                    // further MouseMove events cannot start a second drag.
                    press = null;
                    DragDrop.DoDragDrop(thumb, new DataObject(DragFormat, it.Id), DragDropEffects.Move);
                };
            }
            root.Children.Add(thumb);

            // Catálogo: título editável (Enter ou sair do campo para confirmar).
            if (_showCatalog)
            {
                var title = new TextBox { Text = it.Title, Margin = new Thickness(0, 8, 0, 0),
                                          ToolTip = "Título da imagem (Enter para confirmar)" };
                // An empty or whitespace title reverts to the current one; Rename is called even
                // when the text is unchanged.
                void Commit()
                {
                    var novo = title.Text.Trim();
                    if (novo.Length == 0) { novo = it.Title; title.Text = novo; }
                    ImageStore.Rename(it.Id, novo);
                    // Updates the in-memory item so a later revert uses the newly saved title.
                    it.Title = novo;
                }
                title.LostFocus += (s, e) => Commit();
                title.KeyDown += (s, e) => { if (e.Key == Key.Enter) { Commit(); Keyboard.ClearFocus(); } };
                root.Children.Add(title);
            }

            root.Children.Add(new TextBlock { Style = (Style)FindResource("Text.Hint"), Margin = new Thickness(0, 6, 0, 0),
                                              Text = it.Created.ToString("dd/MM/yyyy HH:mm") });

            // Ações com ícone (tooltip sob demanda): copiar segue em ambas as abas;
            // catálogo ganha excluir própria, e a lista de recentes ganha estrela ★
            // (salvar no catálogo — fica cheia se já estiver lá) e limpar este item.
            var actions = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
            // Copy is available on both tabs and reloads the image from its path.
            actions.Children.Add(IconButton("\uE8C8", "Copiar para a área de transferência", () => CopyImage(it)));
            if (_showCatalog)
            {
                // Deletion asks for confirmation first; the card goes away only when the store's
                // Changed event triggers a rebuild.
                actions.Children.Add(IconButton("\uE74D", "Excluir do catálogo", () =>
                {
                    if (MessageBox.Show(this, $"Excluir \"{it.Title}\" do catálogo?", "Catálogo",
                        MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
                        ImageStore.DeleteCatalog(it.Id);
                }));
            }
            else
            {
                // The Recent item's Id is matched against the catalog's SourceIds, which record
                // the Recent image each catalog entry came from.
                bool emCatalogo = catalogSources?.Contains(it.Id) == true;
                var star = IconButton(emCatalogo ? "\uE735" : "\uE734",   // estrela cheia / contorno
                    emCatalogo ? "Já está no catálogo" : "Adicionar ao catálogo",
                    () =>
                    {
                        // Impede duplicar: se esta imagem (mesma fonte) já estiver no
                        // catálogo, apenas abre o catálogo mostrando a existente.
                        var existente = ImageStore.Catalog().FirstOrDefault(c => c.SourceId == it.Id);
                        // The star is disabled once the image is cataloged, so this branch only
                        // runs if the catalog gained the image after this card was built.
                        if (existente != null)
                        {
                            _showCatalog = true;
                            RefreshImages();
                            return;
                        }
                        // The default title is "Imagem" plus the creation day, month, hour and
                        // minute; the view then switches to the default group of the catalog,
                        // where the new entry is shown.
                        ImageStore.AddToCatalog(it, "Imagem " + it.Created.ToString("dd/MM HH:mm"));
                        _showCatalog = true;                     // mostra a aba onde foi salva
                        _group = string.Empty;                   // mostra no "Geral" certo
                        RefreshImages();
                    }, accent: emCatalogo);
                star.IsEnabled = !emCatalogo;
                actions.Children.Add(star);
                // Removes the image only from the Recent list; catalog entries made from it are
                // separate items.
                actions.Children.Add(IconButton("\uE74D", "Remover desta lista", () => ImageStore.DeleteRecent(it.Id)));
            }
            root.Children.Add(actions);

            return card;
        }

        private void CopyImage(StoredImage it)
        {
            // Loads the image from its path with no size argument; a null result is reported in
            // the status bar instead of copying.
            var img = ImageStore.Load(it.Path);
            if (img is null) { StatusText.Text = "Não foi possível abrir a imagem."; return; }
            // CopyToClipboard reports success and, on failure, sets an error message that is shown
            // after "Erro ao copiar:".
            StatusText.Text = ImageUtil.CopyToClipboard(img, out var msg)
                ? "Imagem copiada para a área de transferência."
                : "Erro ao copiar: " + msg;
        }

        private void Action_Click(object sender, RoutedEventArgs e)
        {
            // Buttons without a string Tag raise nothing.
            if ((sender as Button)?.Tag is string tag) ActionRequested?.Invoke(tag);
        }
    }
}
