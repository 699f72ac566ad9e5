/*
 * Shows a dialog that lists each theme from EditorThemes.All as a clickable card and reports the
 * chosen theme through Selected. Each card holds a radio button and side-by-side light and dark
 * code previews, and is recorded in _cards. Checking a card's radio calls SelectCard, which
 * updates Selected and repaints the borders of all cards so only the one with the matching Id is
 * highlighted. A double click on a card, or the OK handler, sets DialogResult to true, which
 * closes the dialog.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using QPad.Themes;

namespace QPad.App
{
    public partial class EditorThemeDialog : Window
    {
        /// <summary>
        /// Starts as the theme passed to the constructor and changes only through SelectCard, so it
        /// still holds the caller's theme if the user never picks another.
        /// </summary>
        public EditorTheme Selected { get; private set; }

        /// <summary>
        /// Both brushes are frozen and shared by every card, so one instance is reused and cannot
        /// be changed through any card.
        /// </summary>
        private static readonly System.Windows.Media.Brush
            SelectedBorderBrush = Frozen(System.Windows.Media.Color.FromRgb(0x00, 0x78, 0xD4)),
            NormalBorderBrush = Frozen(System.Windows.Media.Color.FromArgb(0x40, 0x80, 0x80, 0x80));

        /// <summary>
        /// Pairs each theme with its radio and card, in the order of EditorThemes.All, so
        /// SelectCard can restyle every border.
        /// </summary>
        private readonly System.Collections.Generic.List<(EditorTheme theme, RadioButton radio, Border card)> _cards = new();

        public EditorThemeDialog(EditorTheme current)
        {
            InitializeComponent();
            Selected = current;

            // The initially checked card is chosen by Id; if no theme's Id equals current.Id, no
            // radio starts checked while Selected still holds current.
            foreach (var theme in EditorThemes.All)
                PanelHost.Children.Add(CreateCard(theme, theme.Id == current.Id));

            // Caps the list at the work-area height minus 200, never below 300: a 1040-pixel work
            // area gives 840, and a 450-pixel one gives 300.
            ThemeScrollViewer.MaxHeight = Math.Max(300, System.Windows.SystemParameters.WorkArea.Height - 200);
        }

        private Border CreateCard(EditorTheme theme, bool isSelected)
        {
            // The shared GroupName makes the radios exclusive, so checking one unchecks the rest.
            var radio = new RadioButton { GroupName = "EditorTheme", IsChecked = isSelected, Margin = new Thickness(0, 0, 0, 10) };

            var nameBlock = new System.Windows.Controls.StackPanel();
            nameBlock.Children.Add(new TextBlock { Text = theme.Name, FontWeight = FontWeights.SemiBold, FontSize = 14 });
            nameBlock.Children.Add(new TextBlock
            {
                Text = theme.Description,
                Opacity = 0.75,
                TextWrapping = System.Windows.TextWrapping.Wrap
            });

            radio.Content = nameBlock;
            // Gives accessibility tools the theme name, since the radio's content is a panel
            // rather than plain text.
            System.Windows.Automation.AutomationProperties.SetName(radio, theme.Name);

            // Preview grid: Light on left, Dark on right
            var previewGrid = new Grid();
            previewGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // A fixed 10-pixel gap, and the two star columns split the remaining width equally;
            // the light preview stays in column 0 by default.
            previewGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
            previewGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var lightPreview = CreatePreview(theme.Light, "Light");
            var darkPreview = CreatePreview(theme.Dark, "Dark");
            Grid.SetColumn(darkPreview, 2);

            previewGrid.Children.Add(lightPreview);
            previewGrid.Children.Add(darkPreview);

            var card = new Border
            {
                BorderThickness = new Thickness(2),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(12),
                Margin = new Thickness(0, 0, 0, 10),
                Background = System.Windows.Media.Brushes.Transparent,
                Cursor = System.Windows.Input.Cursors.Hand,
                BorderBrush = isSelected ? SelectedBorderBrush : NormalBorderBrush
            };

            var stack = new System.Windows.Controls.StackPanel();
            stack.Children.Add(radio);
            stack.Children.Add(previewGrid);
            card.Child = stack;

            _cards.Add((theme, radio, card));

            radio.Checked += (_, _) => SelectCard(theme);
            card.MouseLeftButtonDown += (_, evt) =>
            {
                radio.IsChecked = true;
                // A single click only checks the radio. On a double click, Selected is already
                // updated by the first press, so the dialog closes with that theme.
                if (evt.ClickCount == 2) DialogResult = true;
            };

            return card;
        }

        private void SelectCard(EditorTheme theme)
        {
            Selected = theme;
            // Matches by Id rather than by reference, the same way the constructor picks the
            // initial card.
            foreach (var (currentTheme, _, card) in _cards)
                card.BorderBrush = currentTheme.Id == theme.Id ? SelectedBorderBrush : NormalBorderBrush;
        }

        private static Border CreatePreview(EditorPalette palette, string label)
        {
            var mono = new System.Windows.Media.FontFamily("Consolas");
            var sample = new TextBlock
            {
                FontFamily = mono,
                FontSize = 12,
                Foreground = ThemeManager.Brush(palette.Foreground)
            };

            // Counts the sample's lines. It starts at 1, and each '\n' in any token adds a
            // LineBreak and one more line, so the token texts "a\nb" and "\n" give 3 lines.
            int currentLine = 1;
            foreach (var tok in ThemePreview.Tokens)
            {
                // Part 0 continues the current line, so a token without a newline stays on the
                // same line. Empty parts from leading, trailing or repeated newlines still add a
                // break but no Run.
                var parts = tok.Text.Split('\n');
                for (int i = 0; i < parts.Length; i++)
                {
                    if (i > 0)
                    {
                        sample.Inlines.Add(new System.Windows.Documents.LineBreak());
                        currentLine++;
                    }
                    if (parts[i].Length == 0) continue;

                    var run = new System.Windows.Documents.Run(parts[i])
                    {
                        Foreground = ThemeManager.Brush(palette.ColorOf(tok.Kind))
                    };
                    if (tok.Kind == ClassificationKind.Comment && palette.ItalicComments)
                        run.FontStyle = System.Windows.FontStyles.Italic;
                    sample.Inlines.Add(run);
                }
            }

            // Line numbers gutter
            var lineNumbers = new TextBlock
            {
                FontFamily = mono,
                FontSize = 12,
                TextAlignment = System.Windows.TextAlignment.Right,
                Margin = new Thickness(0, 0, 12, 0),
                Foreground = ThemeManager.Brush(palette.LineNumbers),
                Text = string.Join("\n", Enumerable.Range(1, currentLine))
            };

            // Label overlay top-right
            var labelBlock = new TextBlock
            {
                Text = label,
                FontSize = 11,
                FontWeight = FontWeights.SemiBold,
                Opacity = 0.8,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                VerticalAlignment = System.Windows.VerticalAlignment.Top,
                Foreground = ThemeManager.Brush(palette.Foreground)
            };

            // Grid to layer gutter + text + label
            var inner = new Grid();
            inner.ColumnDefinitions.Add(new ColumnDefinition { Width = System.Windows.GridLength.Auto });
            inner.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            Grid.SetColumn(sample, 1);
            // Spanning both columns with top-right alignment puts the label over the sample's
            // corner. Because it is added last, it is drawn above the gutter and the text.
            Grid.SetColumnSpan(labelBlock, 2);

            inner.Children.Add(lineNumbers);
            inner.Children.Add(sample);
            inner.Children.Add(labelBlock);

            return new Border
            {
                Background = ThemeManager.Brush(palette.Background),
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(8, 8, 10, 8),
                ClipToBounds = true, // Force clipping
                Child = inner,
                ToolTip = label + " version"
            };
        }
    
        /// <summary>
        /// Selected already holds the last choice, so the caller reads it after ShowDialog returns
        /// true.
        /// </summary>
        private void OK_Click(object sender, RoutedEventArgs e) => DialogResult = true;

        /// <summary>
        /// Freezing makes the brush read-only, which is what lets the static border brushes be
        /// shared safely across all cards.
        /// </summary>
        private static System.Windows.Media.SolidColorBrush Frozen(System.Windows.Media.Color c)
        {
            var b = new System.Windows.Media.SolidColorBrush(c);
            b.Freeze();
            return b;
        }
}
}
