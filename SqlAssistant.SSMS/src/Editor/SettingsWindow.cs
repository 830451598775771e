/*
 * Presents a fixed-size modal window, built entirely in code, where the user edits the add-in's
 * settings, server banner color rules and custom Tab snippets. The constructor builds two tabs and
 * a footer. LoadIntoControls then copies SettingsStore.Current and the provider's custom snippets
 * into the controls and into two observable collections bound to read-only grids. Rules and
 * snippets are edited through a small form above each grid: Edit copies a row into the form and
 * switches its button to Update, and AddOrUpdate replaces or appends an immutable row item. Save
 * calls SaveFromControls, which turns the rules into one text setting, stores the settings,
 * toggles the host's default IntelliSense and saves the snippets.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Data;
using WinForms = System.Windows.Forms;
using Drawing = System.Drawing;
using SqlAssistant.Core.Settings;
using SqlAssistant.Core.Models;
using SqlAssistant.Core.Snippets;

namespace SqlAssistant.SSMS.Editor
{
    /// <summary>
    /// Modal Settings window built in code — no XAML resource or build targets required.
    /// </summary>
    internal sealed class SettingsWindow : Window
    {
        private readonly CheckBox _chkIntelliSense;
        private readonly CheckBox _chkPrioritizeIntelliSense;
        private readonly ComboBox _cmbIntelliSenseTheme;
        private readonly ComboBox _cmbIntelliSenseFontSize;
        /// <summary>
        /// Hex chosen for the popup background; empty means no override, so the selected theme's
        /// default applies. UpdateIntelliSenseBgButton reads this field to style its button.
        /// </summary>
        private string _pickedIntelliSenseBgHex = string.Empty;
        private readonly Button _btnPickIntelliSenseBg;
        private readonly CheckBox _chkSnippets;
        private readonly CheckBox _chkTooltip;
        private readonly CheckBox _chkCodeAnalysis;
        private readonly CheckBox _chkSafeUpdates;
        private readonly CheckBox _chkRestoreTabs;
        private readonly CheckBox _chkShowSaveIndicator;
        private readonly CheckBox _chkUppercase;
        private readonly CheckBox _chkSemicolons;
        private readonly ComboBox _cmbIndent;
        private readonly CheckBox _chkFillBannerBg;
        private readonly DataGrid _rulesGrid;
        private readonly TextBox _txtServerPattern;
        private readonly TextBox _txtRuleLabel;
        private readonly Button _btnPickColor;
        private readonly Button _btnAddOrUpdate;
        /// <summary>
        /// Backing list for the rules grid; SaveFromControls turns it into ServerColorRulesText, so
        /// edits live only here until Save.
        /// </summary>
        private readonly ObservableCollection<ServerRuleItem> _rules = new ObservableCollection<ServerRuleItem>();
        /// <summary>
        /// Row currently loaded into the form for editing; null means the form button adds a new
        /// rule instead of replacing one.
        /// </summary>
        private ServerRuleItem _editingItem;
        /// <summary>
        /// Color given to the next added or updated rule. It is not reset after Add, so consecutive
        /// rules keep the last picked color until another is chosen or Edit loads a row's color.
        /// </summary>
        private string _pickedHexColor = "#2E7D32";

        private readonly DataGrid _snippetsGrid;
        private readonly TextBox _txtSnippetKey;
        private readonly TextBox _txtSnippetBody;
        private readonly Button _btnAddOrUpdateSnippet;
        /// <summary>
        /// Backing list for the snippets grid, loaded from and saved back to SqlSnippetProvider
        /// rather than the settings object.
        /// </summary>
        private readonly ObservableCollection<SnippetItem> _customSnippets = new ObservableCollection<SnippetItem>();
        /// <summary>
        /// Snippet being edited, null while the button is in Add mode; mirrors _editingItem for
        /// rules.
        /// </summary>
        private SnippetItem _editingSnippet;

        /// <summary>
        /// Builds the layout in order: footer, General tab, Snippets tab, root content, and only
        /// then loads the settings into the controls.
        /// </summary>
        public SettingsWindow()
        {
            Title = "SQL Assistant Settings";
            Width = 600;
            Height = 640;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            ResizeMode = ResizeMode.NoResize;
            Background = Brushes.White;

            // Read here but applied at the end of the constructor, once every field
            // LoadIntoControls touches has been created.
            var s = SettingsStore.Current;

            var root = new DockPanel { Margin = new Thickness(16) };

            // Added to root before the tab control: in a DockPanel the last child fills the
            // remaining space, so the footer must dock Bottom first for the tabs to take the rest.
            var footerDock = new DockPanel { LastChildFill = true, Margin = new Thickness(0, 12, 0, 0) };
            DockPanel.SetDock(footerDock, Dock.Bottom);
            // Docked right inside footerDock so the credit text added after it becomes the filling
            // last child on the left.
            var footerPanel = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            DockPanel.SetDock(footerPanel, Dock.Right);
            var btnRemove = new Button
            {
                Content = "Remove from SSMS...",
                Padding = new Thickness(12, 5, 12, 5),
                Margin = new Thickness(0, 0, 8, 0),
                Foreground = new SolidColorBrush(Color.FromRgb(198, 40, 40)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(239, 154, 154))
            };
            // The window closes after uninstall only if the script could be started and waited on.
            btnRemove.Click += (_, _) => UninstallFromSsms();
            footerPanel.Children.Add(btnRemove);
            var btnDefaults = new Button { Content = "Reset Defaults", Padding = new Thickness(12, 5, 12, 5), Margin = new Thickness(0, 0, 8, 0) };
            // Loads a fresh default settings object into the controls without saving. The snippet
            // list is reloaded from the provider, not reset, because LoadIntoControls reads
            // snippets independently of its argument.
            btnDefaults.Click += (_, _) => LoadIntoControls(new SqlAssistantSettings());
            footerPanel.Children.Add(btnDefaults);
            // IsCancel lets Escape close the window too; nothing is saved, so row edits made in
            // the collections are discarded.
            var btnCancel = new Button { Content = "Cancel", Padding = new Thickness(12, 5, 12, 5), Margin = new Thickness(0, 0, 8, 0), IsCancel = true };
            btnCancel.Click += (_, _) => Close();
            footerPanel.Children.Add(btnCancel);

            // IsDefault maps Enter to Save, except in the snippet body, which takes returns
            // itself.
            var btnSave = new Button { Content = "Save", Padding = new Thickness(16, 5, 16, 5), Background = new SolidColorBrush(Color.FromRgb(21, 101, 192)), Foreground = Brushes.White, IsDefault = true };
            btnSave.Click += (_, _) =>
            {
                // Saving comes before DialogResult and Close. If SaveFromControls throws,
                // DialogResult is never set and the window stays open.
                SaveFromControls();
                DialogResult = true;
                Close();
            };
            footerPanel.Children.Add(btnSave);
            footerDock.Children.Add(footerPanel);

            footerDock.Children.Add(new TextBlock
            {
                Text = "Developed by : Jordan Example",
                FontSize = 11,
                FontStyle = FontStyles.Italic,
                Foreground = new SolidColorBrush(Color.FromRgb(110, 119, 129)),
                VerticalAlignment = VerticalAlignment.Center
            });

            root.Children.Add(footerDock);

            var generalPanel = new StackPanel();

            // Editing & Intelligence controls
            generalPanel.Children.Add(new TextBlock { Text = "Editor & Intelligence", FontWeight = FontWeights.SemiBold, FontSize = 13, Margin = new Thickness(0, 0, 0, 6) });
            // AddCheck appends each box to generalPanel, so the call order here is the on-screen
            // order.
            _chkIntelliSense = AddCheck(generalPanel, "Enable context-aware IntelliSense popup");
            _chkPrioritizeIntelliSense = AddCheck(generalPanel, "Prioritize SQL Assistant & disable SQL Server default IntelliSense");

            // IntelliSense style row: theme + font size + custom background color pickers
            var intelliSenseStylePanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0, 3, 0, 4)
            };
            intelliSenseStylePanel.Children.Add(new TextBlock
            {
                Text = "IntelliSense style:",
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 8, 0)
            });
            // Theme names are plain strings, so a stored theme must equal one of them exactly to
            // show as selected. When nothing is selected, SaveFromControls falls back to Dark
            // Modern.
            _cmbIntelliSenseTheme = new ComboBox
            {
                Width = 140,
                Margin = new Thickness(0, 0, 14, 0),
                ItemsSource = new[] { "Dark Modern", "Light Clean", "Blue Accent", "Classic" }
            };
            intelliSenseStylePanel.Children.Add(_cmbIntelliSenseTheme);
            intelliSenseStylePanel.Children.Add(new TextBlock
            {
                Text = "Font size:",
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 8, 0)
            });
            // Items are boxed ints, so SaveFromControls can test SelectedItem is int; anything
            // else is saved as 12.
            _cmbIntelliSenseFontSize = new ComboBox
            {
                Width = 65,
                Margin = new Thickness(0, 0, 10, 0),
                ItemsSource = new[] { 10, 11, 12, 13, 14, 16 }
            };
            intelliSenseStylePanel.Children.Add(_cmbIntelliSenseFontSize);

            // Background color picker button (stored as optional hex; auto-contrast text applied)
            _btnPickIntelliSenseBg = new Button
            {
                Content = "Bg Color...",
                Padding = new Thickness(8, 2, 8, 2),
                Margin = new Thickness(0, 0, 6, 0),
                ToolTip = "Pick a custom background color for the IntelliSense popup"
            };
            // The picked hex is kept only in _pickedIntelliSenseBgHex until Save writes it.
            _btnPickIntelliSenseBg.Click += (_, _) => PickIntelliSenseBgColor();
            intelliSenseStylePanel.Children.Add(_btnPickIntelliSenseBg);

            // Quick "clear/auto" button to revert to theme default
            var btnClearIntelliSenseBg = new Button
            {
                Content = "Auto",
                Padding = new Thickness(6, 2, 6, 2),
                ToolTip = "Use the selected theme's default background color"
            };
            // Clearing to empty restores theme-default mode; UpdateIntelliSenseBgButton then
            // resets the button's look.
            btnClearIntelliSenseBg.Click += (_, _) => { _pickedIntelliSenseBgHex = string.Empty; UpdateIntelliSenseBgButton(); };
            intelliSenseStylePanel.Children.Add(btnClearIntelliSenseBg);

            generalPanel.Children.Add(intelliSenseStylePanel);
            _chkSnippets = AddCheck(generalPanel, "Enable Tab snippet & EXEC parameter expansion (ssf, etc.)");
            _chkTooltip = AddCheck(generalPanel, "Enable Quick Info definition tooltip on hover");
            _chkCodeAnalysis = AddCheck(generalPanel, "Enable real-time T-SQL code analysis badge");
            _chkSafeUpdates = AddCheck(generalPanel, "Enable Safe Updates warning for Ctrl+Enter (UPDATE/DELETE without WHERE)");
            _chkRestoreTabs = AddCheck(generalPanel, "Restore last opened query tabs on SSMS startup");
            _chkShowSaveIndicator = AddCheck(generalPanel, "Show tab session Saved (N) indicator in top bar");

            generalPanel.Children.Add(new TextBlock { Text = "Formatting", FontWeight = FontWeights.SemiBold, FontSize = 13, Margin = new Thickness(0, 10, 0, 6) });
            _chkUppercase = AddCheck(generalPanel, "Uppercase T-SQL keywords");
            _chkSemicolons = AddCheck(generalPanel, "Include statement semicolons");
            var indentPanel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 6) };
            indentPanel.Children.Add(new TextBlock { Text = "Indentation spaces:", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) });
            // Only 2, 4 or 8 can be chosen; Save uses 4 when SelectedItem is not an int.
            _cmbIndent = new ComboBox { Width = 70, ItemsSource = new[] { 2, 4, 8 } };
            indentPanel.Children.Add(_cmbIndent);
            generalPanel.Children.Add(indentPanel);

            generalPanel.Children.Add(new TextBlock { Text = "Server Banner Colors", FontWeight = FontWeights.SemiBold, FontSize = 13, Margin = new Thickness(0, 10, 0, 4) });
            _chkFillBannerBg = AddCheck(generalPanel, "Fill top bar background with server color");
            var addPanel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 6) };
            _txtServerPattern = new TextBox { Width = 200, Padding = new Thickness(4, 3, 4, 3), Margin = new Thickness(0, 0, 6, 0), ToolTip = "Server name or wildcard (e.g. localhost, *prod*)" };
            _txtRuleLabel = new TextBox { Width = 140, Padding = new Thickness(4, 3, 4, 3), Margin = new Thickness(0, 0, 6, 0), ToolTip = "Badge label (e.g. PRODUCTION)" };
            // The background previews _pickedHexColor; PickColor and OnEditRowClick repaint it
            // whenever that field changes.
            _btnPickColor = new Button
            {
                Content = "Pick Color",
                Width = 90,
                Padding = new Thickness(6, 3, 6, 3),
                Margin = new Thickness(0, 0, 6, 0),
                Foreground = Brushes.White,
                Background = ParseBrush(_pickedHexColor)
            };
            _btnPickColor.Click += (_, _) => PickColor();
            // Text flips between Add and Update to show whether _editingItem is set.
            _btnAddOrUpdate = new Button { Content = "Add", Width = 70, Padding = new Thickness(6, 3, 6, 3) };
            _btnAddOrUpdate.Click += (_, _) => AddOrUpdateRule();
            addPanel.Children.Add(_txtServerPattern);
            addPanel.Children.Add(_txtRuleLabel);
            addPanel.Children.Add(_btnPickColor);
            addPanel.Children.Add(_btnAddOrUpdate);
            generalPanel.Children.Add(addPanel);
            generalPanel.Children.Add(new TextBlock { Text = "Enter Server Name and Label, pick a color, then click Add.", FontSize = 11, Foreground = new SolidColorBrush(Color.FromRgb(110, 119, 129)), Margin = new Thickness(0, 0, 0, 6) });
            // Grid binds to _rules, so Add, Update and Remove on the collection refresh it
            // directly.
            _rulesGrid = BuildRulesDataGrid();
            generalPanel.Children.Add(_rulesGrid);

            // Custom Snippets Tab Panel
            var snippetsPanel = new StackPanel { Margin = new Thickness(6) };

            // LastChildFill is off so the shortcut box and Add button keep their set widths
            // instead of the last one stretching.
            var addSnippetPanel = new DockPanel { LastChildFill = false, Margin = new Thickness(0, 0, 0, 6) };
            addSnippetPanel.Children.Add(new TextBlock { Text = "Shortcut:", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) });

            _txtSnippetKey = new TextBox { Width = 140, Padding = new Thickness(4, 3, 4, 3), Margin = new Thickness(0, 0, 8, 0), ToolTip = "Shortcut (e.g. ssf_top)" };
            _btnAddOrUpdateSnippet = new Button { Content = "Add", Width = 80, Padding = new Thickness(8, 3, 8, 3) };
            _btnAddOrUpdateSnippet.Click += (_, _) => AddOrUpdateSnippet();
            addSnippetPanel.Children.Add(_txtSnippetKey);
            addSnippetPanel.Children.Add(_btnAddOrUpdateSnippet);
            snippetsPanel.Children.Add(new TextBlock { Text = "Custom T-SQL Snippets (expand with Tab)", FontWeight = FontWeights.SemiBold, FontSize = 13, Margin = new Thickness(0, 0, 0, 6) });
            snippetsPanel.Children.Add(addSnippetPanel);

            // AcceptsReturn and AcceptsTab keep Enter and Tab inside the body instead of firing
            // the default button or moving focus, so expansions can hold line breaks and tabs.
            _txtSnippetBody = new TextBox
            {
                Height = 110,
                Padding = new Thickness(6, 4, 6, 4),
                Margin = new Thickness(0, 0, 0, 6),
                AcceptsReturn = true,
                AcceptsTab = true,
                TextWrapping = TextWrapping.NoWrap,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
                FontFamily = new FontFamily("Consolas"),
                FontSize = 12,
                ToolTip = "Multi-line expansion SQL text (press Enter for new lines)"
            };
            snippetsPanel.Children.Add(_txtSnippetBody);
            snippetsPanel.Children.Add(new TextBlock { Text = "Enter Shortcut above and SQL Expansion (multi-line supported) below, then click Add. Built-in snippets (ssf, st100, scf, etc.) remain active.", FontSize = 11, Foreground = new SolidColorBrush(Color.FromRgb(110, 119, 129)), Margin = new Thickness(0, 0, 0, 6), TextWrapping = TextWrapping.Wrap });
            _snippetsGrid = BuildSnippetsDataGrid();
            snippetsPanel.Children.Add(_snippetsGrid);

            // Tab Layout
            var tabControl = new TabControl();
            // Wrapped in a ScrollViewer because the window cannot be resized; the scroll bar
            // appears only when the content overflows.
            tabControl.Items.Add(new TabItem
            {
                Header = "General & Colors",
                Content = new ScrollViewer
                {
                    VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                    Content = generalPanel
                }
            });
            tabControl.Items.Add(new TabItem
            {
                Header = "Custom Snippets",
                Content = snippetsPanel
            });

            root.Children.Add(tabControl);
            Content = root;

            // Runs last so every control field is assigned; it also resets edit state and fills
            // both collections.
            LoadIntoControls(s);
        }

        /// <summary>
        /// Builds a read-only grid over _customSnippets with a Shortcut column, a one-line
        /// Expansion preview and Edit/Remove buttons. Cells are never edited directly; changes go
        /// through the form above.
        /// </summary>
        private DataGrid BuildSnippetsDataGrid()
        {
            var grid = new DataGrid
            {
                Height = 245,
                ItemsSource = _customSnippets,
                AutoGenerateColumns = false,
                CanUserAddRows = false,
                CanUserDeleteRows = false,
                IsReadOnly = true,
                SelectionMode = DataGridSelectionMode.Single,
                HeadersVisibility = DataGridHeadersVisibility.Column,
                GridLinesVisibility = DataGridGridLinesVisibility.Horizontal,
                HorizontalGridLinesBrush = new SolidColorBrush(Color.FromRgb(224, 230, 237)),
                RowHeight = 28
            };

            grid.Columns.Add(new DataGridTextColumn { Header = "Shortcut", Binding = new Binding("Key"), Width = new DataGridLength(110) });
            // Binds to Preview, not Expansion, so multi-line bodies fit on one row.
            grid.Columns.Add(new DataGridTextColumn { Header = "Expansion", Binding = new Binding("Preview"), Width = new DataGridLength(1, DataGridLengthUnitType.Star) });

            var actionsColumn = new DataGridTemplateColumn { Header = "Actions", Width = new DataGridLength(130) };
            var cellTemplate = new DataTemplate();
            // FrameworkElementFactory builds the per-row button pair. Each generated button
            // inherits the row's SnippetItem as DataContext, which the click handlers use to find
            // their row.
            var stack = new FrameworkElementFactory(typeof(StackPanel));
            stack.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
            stack.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);

            var editBtn = new FrameworkElementFactory(typeof(Button));
            editBtn.SetValue(ContentControl.ContentProperty, "Edit");
            editBtn.SetValue(MarginProperty, new Thickness(2, 2, 4, 2));
            editBtn.SetValue(PaddingProperty, new Thickness(8, 1, 8, 1));
            editBtn.AddHandler(Button.ClickEvent, new RoutedEventHandler(OnEditSnippetClick));

            var removeBtn = new FrameworkElementFactory(typeof(Button));
            removeBtn.SetValue(ContentControl.ContentProperty, "Remove");
            removeBtn.SetValue(MarginProperty, new Thickness(0, 2, 2, 2));
            removeBtn.SetValue(PaddingProperty, new Thickness(8, 1, 8, 1));
            removeBtn.SetValue(ForegroundProperty, new SolidColorBrush(Color.FromRgb(198, 40, 40)));
            removeBtn.AddHandler(Button.ClickEvent, new RoutedEventHandler(OnRemoveSnippetClick));

            stack.AppendChild(editBtn);
            stack.AppendChild(removeBtn);
            cellTemplate.VisualTree = stack;
            actionsColumn.CellTemplate = cellTemplate;
            grid.Columns.Add(actionsColumn);

            return grid;
        }

        /// <summary>
        /// Loads the clicked row into the form and switches to Update mode; the row stays in the
        /// list until AddOrUpdateSnippet replaces it at the same index.
        /// </summary>
        private void OnEditSnippetClick(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement element && element.DataContext is SnippetItem item)
            {
                _editingSnippet = item;
                _txtSnippetKey.Text = item.Key;
                _txtSnippetBody.Text = item.Expansion;
                _btnAddOrUpdateSnippet.Content = "Update";
            }
        }

        /// <summary>
        /// Removes the clicked row. If it is the row being edited, the form is reset first so a
        /// later Update cannot target a row that is gone.
        /// </summary>
        private void OnRemoveSnippetClick(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement element && element.DataContext is SnippetItem item)
            {
                if (_editingSnippet == item)
                {
                    _editingSnippet = null;
                    _btnAddOrUpdateSnippet.Content = "Add";
                    _txtSnippetKey.Clear();
                    _txtSnippetBody.Clear();
                }

                _customSnippets.Remove(item);
            }
        }

        /// <summary>
        /// Validates the form, then replaces the row being edited or appends a new one, and clears
        /// the form. The key is trimmed but the body is kept as typed: a body of only spaces
        /// passes, an empty one is rejected. Duplicate shortcuts are not checked here.
        /// </summary>
        private void AddOrUpdateSnippet()
        {
            var key = _txtSnippetKey.Text.Trim();
            var expansion = _txtSnippetBody.Text;

            if (string.IsNullOrWhiteSpace(key) || string.IsNullOrEmpty(expansion))
            {
                MessageBox.Show("Enter both a shortcut and an expansion.", "SQL Assistant");
                return;
            }

            if (_editingSnippet != null)
            {
                // Rows are immutable, so updating means swapping a new SnippetItem in at the old
                // index. This keeps grid order and raises a replace notification. A missing row
                // (index -1) is skipped, and Update mode still ends.
                var idx = _customSnippets.IndexOf(_editingSnippet);
                if (idx >= 0)
                {
                    _customSnippets[idx] = new SnippetItem(key, expansion);
                }
                _editingSnippet = null;
                _btnAddOrUpdateSnippet.Content = "Add";
            }
            else
            {
                _customSnippets.Add(new SnippetItem(key, expansion));
            }

            _txtSnippetKey.Clear();
            _txtSnippetBody.Clear();
        }

        /// <summary>
        /// Same pattern as the snippets grid, over _rules, with an extra Color column showing a
        /// swatch next to the hex text.
        /// </summary>
        private DataGrid BuildRulesDataGrid()
        {
            var grid = new DataGrid
            {
                Height = 145,
                ItemsSource = _rules,
                AutoGenerateColumns = false,
                CanUserAddRows = false,
                CanUserDeleteRows = false,
                IsReadOnly = true,
                SelectionMode = DataGridSelectionMode.Single,
                HeadersVisibility = DataGridHeadersVisibility.Column,
                GridLinesVisibility = DataGridGridLinesVisibility.Horizontal,
                HorizontalGridLinesBrush = new SolidColorBrush(Color.FromRgb(224, 230, 237)),
                RowHeight = 28
            };

            grid.Columns.Add(new DataGridTextColumn { Header = "Server Name", Binding = new Binding("Pattern"), Width = new DataGridLength(175) });
            grid.Columns.Add(new DataGridTextColumn { Header = "Label", Binding = new Binding("Label"), Width = new DataGridLength(130) });

            var colorColumn = new DataGridTemplateColumn { Header = "Color", Width = new DataGridLength(105) };
            var colorTemplate = new DataTemplate();
            var colorStack = new FrameworkElementFactory(typeof(StackPanel));
            colorStack.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
            colorStack.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
            var swatch = new FrameworkElementFactory(typeof(Border));
            swatch.SetValue(WidthProperty, 16.0);
            swatch.SetValue(HeightProperty, 16.0);
            swatch.SetValue(Border.CornerRadiusProperty, new CornerRadius(3));
            swatch.SetValue(MarginProperty, new Thickness(4, 0, 6, 0));
            // The swatch binds to ServerRuleItem.ColorBrush, parsed once in its constructor. An
            // unparsable hex therefore shows the fallback color while the text shows the raw
            // value.
            swatch.SetBinding(Border.BackgroundProperty, new Binding("ColorBrush"));
            var hexText = new FrameworkElementFactory(typeof(TextBlock));
            hexText.SetBinding(TextBlock.TextProperty, new Binding("HexColor"));
            hexText.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
            colorStack.AppendChild(swatch);
            colorStack.AppendChild(hexText);
            colorTemplate.VisualTree = colorStack;
            colorColumn.CellTemplate = colorTemplate;
            grid.Columns.Add(colorColumn);

            var actionsColumn = new DataGridTemplateColumn { Header = "Actions", Width = new DataGridLength(1, DataGridLengthUnitType.Star) };
            var cellTemplate = new DataTemplate();
            var stack = new FrameworkElementFactory(typeof(StackPanel));
            stack.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
            stack.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);

            var editBtn = new FrameworkElementFactory(typeof(Button));
            editBtn.SetValue(ContentControl.ContentProperty, "Edit");
            editBtn.SetValue(MarginProperty, new Thickness(2, 2, 4, 2));
            editBtn.SetValue(PaddingProperty, new Thickness(8, 1, 8, 1));
            editBtn.AddHandler(Button.ClickEvent, new RoutedEventHandler(OnEditRowClick));

            var removeBtn = new FrameworkElementFactory(typeof(Button));
            removeBtn.SetValue(ContentControl.ContentProperty, "Remove");
            removeBtn.SetValue(MarginProperty, new Thickness(0, 2, 2, 2));
            removeBtn.SetValue(PaddingProperty, new Thickness(8, 1, 8, 1));
            removeBtn.SetValue(ForegroundProperty, new SolidColorBrush(Color.FromRgb(198, 40, 40)));
            removeBtn.AddHandler(Button.ClickEvent, new RoutedEventHandler(OnRemoveRowClick));

            stack.AppendChild(editBtn);
            stack.AppendChild(removeBtn);

            cellTemplate.VisualTree = stack;
            actionsColumn.CellTemplate = cellTemplate;
            grid.Columns.Add(actionsColumn);

            return grid;
        }

        /// <summary>
        /// Copies the row, including its color, into the form and repaints the color button, so
        /// Update keeps the row's color unless a new one is picked.
        /// </summary>
        private void OnEditRowClick(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement element && element.DataContext is ServerRuleItem item)
            {
                _editingItem = item;
                _txtServerPattern.Text = item.Pattern;
                _txtRuleLabel.Text = item.Label;
                _pickedHexColor = item.HexColor;
                _btnPickColor.Background = ParseBrush(_pickedHexColor);
                _btnAddOrUpdate.Content = "Update";
            }
        }

        /// <summary>
        /// Like OnRemoveSnippetClick, ends edit mode when the edited row is removed;
        /// _pickedHexColor is left as it is.
        /// </summary>
        private void OnRemoveRowClick(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement element && element.DataContext is ServerRuleItem item)
            {
                if (_editingItem == item)
                {
                    _editingItem = null;
                    _btnAddOrUpdate.Content = "Add";
                    _txtServerPattern.Clear();
                    _txtRuleLabel.Clear();
                }

                _rules.Remove(item);
            }
        }

        /// <summary>
        /// Creates a checkbox, appends it to panel and returns it so the constructor can keep the
        /// reference in a field.
        /// </summary>
        private static CheckBox AddCheck(StackPanel panel, string text)
        {
            var cb = new CheckBox { Content = text, Margin = new Thickness(0, 3, 0, 3) };
            panel.Children.Add(cb);
            return cb;
        }

        /// <summary>
        /// Opens the Windows Forms color dialog seeded with the current rule color. On OK it stores
        /// the choice as uppercase #RRGGBB and repaints the button; Cancel changes nothing.
        /// </summary>
        private void PickColor()
        {
            using (var dialog = new WinForms.ColorDialog())
            {
                dialog.FullOpen = true;
                dialog.Color = HexToDrawingColor(_pickedHexColor);
                if (dialog.ShowDialog() == WinForms.DialogResult.OK)
                {
                    // X2 pads each channel to two hex digits, e.g. R=255, G=0, B=16 gives #FF0010;
                    // alpha is dropped.
                    _pickedHexColor = string.Format("#{0:X2}{1:X2}{2:X2}", dialog.Color.R, dialog.Color.G, dialog.Color.B);
                    _btnPickColor.Background = ParseBrush(_pickedHexColor);
                }
            }
        }

        /// <summary>
        /// Same flow as PickColor, for the popup background; with no override set, the dialog opens
        /// on a fixed starting color rather than the theme's.
        /// </summary>
        private void PickIntelliSenseBgColor()
        {
            var initialHex = string.IsNullOrWhiteSpace(_pickedIntelliSenseBgHex) ? "#1E1E2E" : _pickedIntelliSenseBgHex;
            using (var dialog = new WinForms.ColorDialog())
            {
                dialog.FullOpen = true;
                dialog.Color = HexToDrawingColor(initialHex);
                if (dialog.ShowDialog() == WinForms.DialogResult.OK)
                {
                    _pickedIntelliSenseBgHex = string.Format("#{0:X2}{1:X2}{2:X2}", dialog.Color.R, dialog.Color.G, dialog.Color.B);
                    UpdateIntelliSenseBgButton();
                }
            }
        }

        /// <summary>
        /// Syncs the background button with _pickedIntelliSenseBgHex. Empty restores the default
        /// label and style; otherwise the button shows the hex as text on that color.
        /// </summary>
        private void UpdateIntelliSenseBgButton()
        {
            if (string.IsNullOrWhiteSpace(_pickedIntelliSenseBgHex))
            {
                // Clear override to follow theme default
                _btnPickIntelliSenseBg.Content = "Bg Color...";
                // ClearValue removes the local values so the button returns to its style's brushes
                // rather than a fixed color.
                _btnPickIntelliSenseBg.ClearValue(BackgroundProperty);
                _btnPickIntelliSenseBg.ClearValue(ForegroundProperty);
                return;
            }

            var brush = ParseBrush(_pickedIntelliSenseBgHex) as SolidColorBrush;
            _btnPickIntelliSenseBg.Content = _pickedIntelliSenseBgHex;
            if (brush != null)
            {
                _btnPickIntelliSenseBg.Background = brush;
                // Auto-contrast text for the color button itself so hex stays readable
                var lum = (0.299 * brush.Color.R + 0.587 * brush.Color.G + 0.114 * brush.Color.B) / 255.0;
                _btnPickIntelliSenseBg.Foreground = lum > 0.55 ? Brushes.Black : Brushes.White;
            }
        }

        /// <summary>
        /// Validates the pattern and derives a label when none is typed. It then replaces the
        /// edited rule or appends a new one with the current _pickedHexColor, and clears the text
        /// boxes.
        /// </summary>
        private void AddOrUpdateRule()
        {
            var pattern = _txtServerPattern.Text.Trim();
            if (string.IsNullOrWhiteSpace(pattern))
            {
                MessageBox.Show("Enter a server name or pattern (e.g. localhost or *prod*).", "SQL Assistant");
                return;
            }

            // The default label strips leading and trailing asterisks and uppercases: *prod*
            // becomes PROD, localhost becomes LOCALHOST.
            var label = string.IsNullOrWhiteSpace(_txtRuleLabel.Text)
                ? pattern.Trim('*').ToUpperInvariant()
                : _txtRuleLabel.Text.Trim();

            if (_editingItem != null)
            {
                // Replaced at the same index for the same reason as snippets: rows are immutable,
                // and this keeps their order in the grid.
                var idx = _rules.IndexOf(_editingItem);
                if (idx >= 0)
                {
                    _rules[idx] = new ServerRuleItem(pattern, _pickedHexColor, label);
                }
                _editingItem = null;
                _btnAddOrUpdate.Content = "Add";
            }
            else
            {
                _rules.Add(new ServerRuleItem(pattern, _pickedHexColor, label));
            }

            _txtServerPattern.Clear();
            _txtRuleLabel.Clear();
        }

        /// <summary>
        /// Copies a settings object into every control and rebuilds both lists. It runs at start-up
        /// with the stored settings and on Reset Defaults with a new instance; custom snippets
        /// always come from SqlSnippetProvider, whatever s holds.
        /// </summary>
        private void LoadIntoControls(SqlAssistantSettings s)
        {
            _chkIntelliSense.IsChecked = s.EnableIntelliSense;
            _chkPrioritizeIntelliSense.IsChecked = s.PrioritizeToolIntelliSense;
            _cmbIntelliSenseTheme.SelectedItem = string.IsNullOrWhiteSpace(s.IntelliSenseTheme) ? "Dark Modern" : s.IntelliSenseTheme;
            _cmbIntelliSenseFontSize.SelectedItem = s.IntelliSenseFontSize;
            // Null is mapped to empty so UpdateIntelliSenseBgButton treats it as no override.
            _pickedIntelliSenseBgHex = s.IntelliSenseBackgroundHex ?? string.Empty;
            UpdateIntelliSenseBgButton();
            _chkSnippets.IsChecked = s.EnableSnippets;
            _chkTooltip.IsChecked = s.EnableQuickInfoTooltip;
            _chkCodeAnalysis.IsChecked = s.EnableCodeAnalysis;
            _chkSafeUpdates.IsChecked = s.EnableSafeUpdatesPrompt;
            _chkRestoreTabs.IsChecked = s.RestoreLastTabsOnStartup;
            _chkShowSaveIndicator.IsChecked = s.ShowTabSaveIndicator;
            _chkUppercase.IsChecked = s.UppercaseKeywords;
            _chkSemicolons.IsChecked = s.IncludeSemicolons;
            _cmbIndent.SelectedItem = s.IndentationSize;
            _chkFillBannerBg.IsChecked = s.FillServerBannerBackground;

            // Resetting edit state here stops a row loaded before a reset from leaving the form in
            // Update mode against a list that is about to be rebuilt.
            _editingItem = null;
            _btnAddOrUpdate.Content = "Add";
            _txtServerPattern.Clear();
            _txtRuleLabel.Clear();

            _rules.Clear();
            // ParseServerColorRules supplies pattern, hex and label; each becomes an immutable row
            // item whose brush is parsed once.
            foreach (var rule in s.ParseServerColorRules())
            {
                _rules.Add(new ServerRuleItem(rule.Pattern, rule.HexColor, rule.Label));
            }

            _editingSnippet = null;
            _btnAddOrUpdateSnippet.Content = "Add";
            _txtSnippetKey.Clear();
            _txtSnippetBody.Clear();
            _customSnippets.Clear();
            foreach (var kvp in SqlSnippetProvider.GetCustomSnippets())
            {
                _customSnippets.Add(new SnippetItem(kvp.Key, kvp.Value));
            }
        }

        /// <summary>
        /// Builds a new settings object from the controls and saves it. It then applies the
        /// IntelliSense priority to the host and saves the snippets, in that order.
        /// </summary>
        private void SaveFromControls()
        {
            // Each rule becomes pattern=hex|label, joined by a semicolon and a space, e.g.
            // localhost=#112233|LOCAL; *prod*=#AABBCC|PROD.
            var rulesText = string.Join("; ", _rules.Select(r => r.Pattern + "=" + r.HexColor + "|" + r.Label));

            var updated = new SqlAssistantSettings
            {
                EnableIntelliSense = _chkIntelliSense.IsChecked == true,
                PrioritizeToolIntelliSense = _chkPrioritizeIntelliSense.IsChecked == true,
                IntelliSenseTheme = _cmbIntelliSenseTheme.SelectedItem as string ?? "Dark Modern",
                IntelliSenseBackgroundHex = _pickedIntelliSenseBgHex,
                IntelliSenseFontSize = _cmbIntelliSenseFontSize.SelectedItem is int fs ? fs : 12,
                EnableSnippets = _chkSnippets.IsChecked == true,
                EnableQuickInfoTooltip = _chkTooltip.IsChecked == true,
                EnableCodeAnalysis = _chkCodeAnalysis.IsChecked == true,
                EnableSafeUpdatesPrompt = _chkSafeUpdates.IsChecked == true,
                RestoreLastTabsOnStartup = _chkRestoreTabs.IsChecked == true,
                ShowTabSaveIndicator = _chkShowSaveIndicator.IsChecked == true,
                UppercaseKeywords = _chkUppercase.IsChecked == true,
                IncludeSemicolons = _chkSemicolons.IsChecked == true,
                IndentationSize = _cmbIndent.SelectedItem is int i ? i : 4,
                FillServerBannerBackground = _chkFillBannerBg.IsChecked == true,
                ServerColorRulesText = rulesText
            };
            SettingsStore.Save(updated);
            // The host's own IntelliSense is enabled exactly when prioritizing SQL Assistant is
            // off.
            SsmsHostAdapter.SetSsmsDefaultIntelliSenseEnabled(!updated.PrioritizeToolIntelliSense);

            // Save custom snippets
            var snippetDict = _customSnippets.Select(c => new KeyValuePair<string, string>(c.Key, c.Expansion));
            SqlSnippetProvider.SaveCustomSnippets(snippetDict);
        }

        /// <summary>
        /// Parses any string BrushConverter accepts, such as #RRGGBB, into a SolidColorBrush. Any
        /// failure, including a result that is not a solid brush, returns a fixed fallback color
        /// instead of throwing.
        /// </summary>
        private static Brush ParseBrush(string hex)
        {
            try
            {
                return (SolidColorBrush)new BrushConverter().ConvertFromString(hex);
            }
            catch
            {
                return new SolidColorBrush(Color.FromRgb(46, 125, 50));
            }
        }

        /// <summary>
        /// Windows Forms counterpart of ParseBrush, used to seed the color dialog, with the same
        /// fallback RGB values.
        /// </summary>
        private static Drawing.Color HexToDrawingColor(string hex)
        {
            try { return Drawing.ColorTranslator.FromHtml(hex); }
            catch { return Drawing.Color.FromArgb(46, 125, 50); }
        }

        /// <summary>
        /// Immutable row for the rules grid. Property names match the grid's bindings, so renaming
        /// one empties its column without any error.
        /// </summary>
        private sealed class ServerRuleItem
        {
            public string Pattern { get; }
            public string HexColor { get; }
            public string Label { get; }
            public Brush ColorBrush { get; }

            public ServerRuleItem(string pattern, string hexColor, string label)
            {
                Pattern = pattern;
                HexColor = hexColor;
                Label = label;
                // Computed once here for the swatch column.
                ColorBrush = ParseBrush(hexColor);
            }
        }

        /// <summary>
        /// Immutable row for the snippets grid; Key and Preview are bound by name.
        /// </summary>
        private sealed class SnippetItem
        {
            public string Key { get; }
            public string Expansion { get; }
            /// <summary>
            /// Each CR and LF becomes a space, so SELECT\r\nFROM shows as SELECT  FROM, with two
            /// spaces.
            /// </summary>
            public string Preview => Expansion.Replace("\r", " ").Replace("\n", " ");

            public SnippetItem(string key, string expansion)
            {
                Key = key;
                Expansion = expansion;
            }
        }

        /// <summary>
        /// Doubles single quotes so a path can sit inside a PowerShell single-quoted string, where
        /// two quotes stand for one; null becomes empty.
        /// </summary>
        private static string EscapePsLiteral(string value)
        {
            return (value ?? string.Empty).Replace("'", "''");
        }

        /// <summary>
        /// After a Yes answer, runs an elevated, hidden PowerShell command and waits for it, then
        /// closes the window. The command deletes this assembly's folder, the component and
        /// extension caches under each SSMS data folder in LocalApplicationData, and the
        /// SqlAssistant folder there.
        /// </summary>
        private void UninstallFromSsms()
        {
            if (MessageBox.Show(
                "Remove SQL Assistant from SSMS?\n\nYou will be prompted for Administrator permission to delete the extension files and clear SSMS caches. Close SSMS afterwards for the removal to complete.",
                "Remove SQL Assistant", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                return;

            try
            {
                // The folder holding this assembly is taken as the extension's install folder and
                // removed whole.
                var extensionDir = EscapePsLiteral(System.IO.Path.GetDirectoryName(typeof(SettingsWindow).Assembly.Location));
                var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                var ssmsDataRoot = EscapePsLiteral(System.IO.Path.Combine(localAppData, "Microsoft", "SQL Server Management Studio"));
                var sqlAssistantSupportDir = EscapePsLiteral(System.IO.Path.Combine(localAppData, "SqlAssistant"));

                // Every Remove-Item uses SilentlyContinue, so a locked or missing item does not
                // stop the rest. For each subfolder of the SSMS data root, the ComponentModelCache
                // folder and the *.cache files in Extensions are deleted.
                var psScript =
                    "if (Test-Path '" + extensionDir + "') { Remove-Item -Path '" + extensionDir + "' -Recurse -Force -ErrorAction SilentlyContinue }; " +
                    "if (Test-Path '" + ssmsDataRoot + "') { " +
                    "Get-ChildItem -Path '" + ssmsDataRoot + "' -Directory | ForEach-Object { " +
                    "$mef = Join-Path $_.FullName 'ComponentModelCache'; if (Test-Path $mef) { Remove-Item -Path $mef -Recurse -Force -ErrorAction SilentlyContinue }; " +
                    "$extC = Join-Path $_.FullName 'Extensions'; if (Test-Path $extC) { Get-ChildItem -Path $extC -Filter '*.cache' | Remove-Item -Force -ErrorAction SilentlyContinue }" +
                    " } }; " +
                    "if (Test-Path '" + sqlAssistantSupportDir + "') { Remove-Item -Path '" + sqlAssistantSupportDir + "' -Recurse -Force -ErrorAction SilentlyContinue }";

                var psi = new System.Diagnostics.ProcessStartInfo
                {
                    FileName = "powershell.exe",
                    Arguments = "-NoProfile -ExecutionPolicy Bypass -Command \"" + psScript.Replace("\"", "\\\"") + "\"",
                    Verb = "runas",
                    UseShellExecute = true,
                    WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden
                };

                var proc = System.Diagnostics.Process.Start(psi);
                // Blocks this window until the script exits; Process.Start may return null, hence
                // the null-conditional.
                proc?.WaitForExit();

                MessageBox.Show(
                    "SQL Assistant has been removed. Please close and reopen SSMS to complete the removal.",
                    "SQL Assistant Removed", MessageBoxButton.OK, MessageBoxImage.Information);
                Close();
            }
            catch (Exception ex)
            {
                // Any failure to start or wait on the process lands here, and the window stays
                // open.
                MessageBox.Show("Uninstall did not complete: " + ex.Message, "Remove SQL Assistant");
            }
        }
    }
}
