/*
 * Builds the theme section of the settings panel: three mode cards (follow system, light, dark),
 * the accent options, a filter and search bar, and a grid holding a light and a dark card for
 * every theme family. Each mode card and variant card puts a delegate in the shared reset map that
 * sets its checked state from app.preferences and app.isDarkTheme. RefreshThemeChoices runs all of
 * these while updating is true, so the Checked events it causes do not write preferences back.
 * FilterThemeCards hides variant cards by filter tab and search text, and ThemeMock draws the
 * small palette previews both kinds of card show.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;

namespace BelvoFen
{
    public partial class MainWindow
    {
        private sealed partial class SettingsCenter
        {
            private FrameworkElement BuildThemeCards()
            {
                StackPanel root = new StackPanel();
                Grid modes = new Grid();
                // One card per mode, laid out as columns of the modes grid.
                foreach (string choice in new[] { "跟随系统", "浅色", "深色" })
                {
                    string option = choice;
                    // A 12-pixel spacer column goes before every card but the first, so cards land
                    // in columns 0, 2 and 4: for the second choice Count is 1, the spacer makes it
                    // 2, and column becomes 2.
                    if (modes.ColumnDefinitions.Count > 0)
                    {
                        modes.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(12) });
                    }
                    int column = modes.ColumnDefinitions.Count;
                    modes.ColumnDefinitions.Add(new ColumnDefinition());
                    StackPanel content = new StackPanel();
                    Grid preview = new Grid { Height = 78, Margin = new Thickness(0, 0, 0, 8) };
                    // The follow-system preview gets a second column so RefreshThemeChoices can
                    // place a light and a dark mock side by side; the others hold one mock.
                    preview.ColumnDefinitions.Add(new ColumnDefinition());
                    if (option == "跟随系统")
                    {
                        preview.ColumnDefinitions.Add(new ColumnDefinition());
                    }
                    // Kept so RefreshThemeChoices can clear and refill this preview grid when the
                    // family or accent changes.
                    modePreviews.Add(option, preview);
                    content.Children.Add(preview);
                    TextBlock label = Text(option, 13, false);
                    label.Margin = new Thickness(0, 0, 24, 0);
                    // The label's weight is bound to the nearest RadioButton ancestor, so setting
                    // button.FontWeight in the reset delegate bolds the label of the checked card.
                    label.SetBinding(TextBlock.FontWeightProperty, new Binding("FontWeight")
                    {
                        RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor, typeof(RadioButton), 1)
                    });
                    content.Children.Add(label);
                    // The shared GroupName makes the three cards mutually exclusive, and Tag holds
                    // the option text that the reset delegate compares with preferences.Theme.
                    RadioButton button = new RadioButton
                    {
                        Content = content,
                        GroupName = "SettingsThemeModes",
                        Tag = option,
                        Style = (Style)Window.FindResource("SettingsMode"),
                        ToolTip = option == "跟随系统"
                            ? "随 Windows 切换明暗，保留当前主题风格"
                            : "使用当前主题的" + option + "版本"
                    };
                    AutomationProperties.SetName(button, "主题：" + option);
                    Grid.SetColumn(button, column);
                    modes.Children.Add(button);
                    themeChoices.Add(option, button);
                    // Re-derives this card from preferences: checked and semibold when
                    // preferences.Theme equals its Tag, otherwise unchecked and normal weight.
                    reset[button] = delegate
                    {
                        button.IsChecked = string.Equals(app.preferences.Theme, button.Tag);
                        button.FontWeight = button.IsChecked == true ? FontWeights.SemiBold : FontWeights.Normal;
                    };
                    // Run once now so the new card starts in the state the preferences describe.
                    reset[button]();
                    button.Checked += delegate
                    {
                        // Ignore checks made by RefreshThemeChoices or other programmatic updates,
                        // which set updating first.
                        if (updating)
                        {
                            return;
                        }
                        // Order matters: store the choice, resync all cards, apply and lay out the
                        // theme, then count one pending save before requesting it.
                        app.preferences.Theme = option;
                        RefreshThemeChoices();
                        app.ApplyTheme();
                        app.LayoutTip();
                        queuedSaves++;
                        SaveThemeLater();
                    };
                }
                modes.Margin = new Thickness(0, 0, 0, 16);
                root.Children.Add(modes);
                root.Children.Add(BuildAccentOptions());

                DockPanel header = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
                // Starts as the full total, two variants per family; FilterThemeCards later
                // rewrites it as shown / total.
                themeCount = Text((ThemeCatalog.Families.Length * 2) + " 款", 12, true);
                DockPanel.SetDock(themeCount, Dock.Right);
                header.Children.Add(themeCount);
                // Filled by RefreshThemeChoices; docked right after themeCount, so it sits just
                // left of the count while the title, added last, fills the rest.
                themeSelection = Text("", 12, true);
                themeSelection.Margin = new Thickness(0, 0, 12, 0);
                themeSelection.VerticalAlignment = VerticalAlignment.Center;
                DockPanel.SetDock(themeSelection, Dock.Right);
                header.Children.Add(themeSelection);
                header.Children.Add(Text("配色主题", 14, false));
                root.Children.Add(header);

                Grid controls = new Grid { Margin = new Thickness(0, 0, 0, 6) };
                controls.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                controls.ColumnDefinitions.Add(new ColumnDefinition());
                StackPanel filters = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
                controls.Children.Add(filters);
                // Filter tabs start checked from the stored themeFilter; their handler stores the
                // new tab and refilters unless updating is set.
                foreach (string filter in new[] { "全部", "浅色", "深色" })
                {
                    string option = filter;
                    RadioButton button = new RadioButton
                    {
                        Content = option,
                        GroupName = "SettingsThemeFilter",
                        IsChecked = option == themeFilter,
                        Style = (Style)Window.FindResource("SettingsTab"),
                        FontSize = 12,
                        Padding = new Thickness(9, 4, 9, 4),
                        Margin = new Thickness(0, 0, 4, 0)
                    };
                    AutomationProperties.SetName(button, "筛选主题：" + option);
                    themeFilters.Add(option, button);
                    filters.Children.Add(button);
                    button.Checked += delegate
                    {
                        if (!updating)
                        {
                            themeFilter = option;
                            FilterThemeCards();
                        }
                    };
                }
                // The wide left and right padding leaves room for the search icon and the clear
                // button that overlay the box in the same grid cell.
                themeQuery = new TextBox
                {
                    Padding = new Thickness(28, 5, 27, 5),
                    MinHeight = 32,
                    MinWidth = 130,
                    ToolTip = "搜索主题名称、风格或英文别名"
                };
                AutomationProperties.SetName(themeQuery, "搜索配色主题");
                Grid searchWrap = new Grid { MaxWidth = 230, HorizontalAlignment = HorizontalAlignment.Right };
                searchWrap.Children.Add(themeQuery);
                FrameworkElement search = Icon(DesignIcons.Search, 14);
                search.Margin = new Thickness(8, 0, 0, 0);
                search.HorizontalAlignment = HorizontalAlignment.Left;
                // Hit testing is off on the icon and placeholder so clicks over them fall through
                // to the text box.
                search.IsHitTestVisible = false;
                searchWrap.Children.Add(search);
                TextBlock placeholder = Text("搜索主题…", 12, true);
                placeholder.Margin = new Thickness(28, 0, 27, 0);
                placeholder.VerticalAlignment = VerticalAlignment.Center;
                placeholder.IsHitTestVisible = false;
                searchWrap.Children.Add(placeholder);
                FrameworkElement clearIcon = Icon(DesignIcons.Close, 12);
                clearIcon.Margin = new Thickness(0);
                Button clear = new Button
                {
                    Content = clearIcon,
                    Style = (Style)Window.FindResource("SettingsButton"),
                    Background = Brushes.Transparent,
                    Width = 24,
                    Height = 24,
                    MinWidth = 0,
                    MinHeight = 0,
                    Padding = new Thickness(0),
                    HorizontalAlignment = HorizontalAlignment.Right,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 0, 4, 0),
                    Visibility = Visibility.Collapsed
                };
                AutomationProperties.SetName(clear, "清除主题搜索");
                searchWrap.Children.Add(clear);
                // Setting Text to empty raises TextChanged, which restores the placeholder, hides
                // this button and refilters.
                clear.Click += delegate { themeQuery.Text = ""; themeQuery.Focus(); };
                themeQuery.TextChanged += delegate
                {
                    // Placeholder and clear button are shown in opposite states: placeholder only
                    // when the box is empty, clear button only when it is not.
                    bool empty = string.IsNullOrEmpty(themeQuery.Text);
                    placeholder.Visibility = empty ? Visibility.Visible : Visibility.Collapsed;
                    clear.Visibility = empty ? Visibility.Collapsed : Visibility.Visible;
                    FilterThemeCards();
                };
                Grid.SetColumn(searchWrap, 1);
                controls.Children.Add(searchWrap);
                root.Children.Add(controls);

                // Column count follows width at 226 pixels per card, floored, with a minimum of
                // one: 700 wide gives 3 columns, 200 wide gives 0 and is raised to 1.
                themeGrid = new UniformGrid { Columns = 4 };
                themeGrid.SizeChanged += delegate
                {
                    int columns = Math.Max(1, (int)(themeGrid.ActualWidth / 226));
                    // Columns is assigned only when the computed count differs from the current
                    // one.
                    if (themeGrid.Columns != columns)
                    {
                        themeGrid.Columns = columns;
                    }
                };
                root.Children.Add(themeGrid);
                // Cards are built light then dark per family, keyed "familyKey:浅色" or
                // "familyKey:深色"; FilterThemeCards rebuilds the same keys to find them.
                foreach (ThemeFamily family in ThemeCatalog.Families)
                {
                    ThemeFamily current = family;
                    foreach (bool dark in new[] { false, true })
                    {
                        bool darkVariant = dark;
                        string modeChoice = darkVariant ? "深色" : "浅色";
                        string variantKey = current.Key + ":" + modeChoice;
                        StackPanel content = new StackPanel();
                        // Variant mocks use the family palette with no custom accent, so they show
                        // the palette's own accent colour.
                        Border mock = ThemeMock(current.Palette(darkVariant));
                        mock.Height = 48;
                        mock.Margin = new Thickness(0, 0, 0, 5);
                        content.Children.Add(mock);
                        DockPanel title = new DockPanel { Margin = new Thickness(0, 0, 21, 0) };
                        TextBlock mode = Text(modeChoice, 11, true);
                        DockPanel.SetDock(mode, Dock.Right);
                        title.Children.Add(mode);
                        title.Children.Add(Text(current.Name, 13, false));
                        content.Children.Add(title);
                        RadioButton button = new RadioButton
                        {
                            Content = content,
                            GroupName = "SettingsThemeVariants",
                            Tag = variantKey,
                            Style = (Style)Window.FindResource("SettingsThemeCard"),
                            Padding = new Thickness(7),
                            Margin = new Thickness(3),
                            ToolTip = current.Name + " · " + modeChoice + "，应用到设置和主面板"
                        };
                        AutomationProperties.SetName(button, "配色主题：" + current.Name + " · " + modeChoice);
                        themeVariants.Add(variantKey, button);
                        themeGrid.Children.Add(button);
                        // A variant card is checked only when its family is the preferred one and
                        // its darkness matches app.isDarkTheme, so under follow-system the card
                        // for the current effective mode is the checked one.
                        reset[button] = delegate
                        {
                            button.IsChecked = string.Equals(app.preferences.ThemeFamily, current.Key)
                                && app.isDarkTheme == darkVariant;
                        };
                        // Picks this variant: changed is captured before any update, and Theme is
                        // set to explicit light or dark, which leaves follow-system mode.
                        Func<Task> choose = async delegate
                        {
                            bool changed = app.isDarkTheme != darkVariant;
                            app.preferences.Theme = darkVariant ? "深色" : "浅色";
                            // Same family: only the cards are resynced, and the theme is reapplied
                            // and laid out again only when darkness actually changed.
                            if (string.Equals(app.preferences.ThemeFamily, current.Key))
                            {
                                RefreshThemeChoices();
                                if (changed)
                                {
                                    app.ApplyTheme();
                                    app.LayoutTip();
                                }
                            }
                            else
                            {
                                // Other family: the revision snapshot lets the code tell whether
                                // another settings change happened while SetThemeFamily was
                                // awaited.
                                int revision = app.settingsRevision;
                                bool confirmed = await app.SetThemeFamily(current.Key, false, true);
                                // Only a confirmed change with no newer revision is saved at once;
                                // any other outcome falls through to the deferred save below.
                                if (confirmed && app.settingsRevision == revision)
                                {
                                    // Two saves are counted when darkness changed, otherwise one;
                                    // an increment of 2 leaves queuedSaves above 1, which
                                    // RefreshThemeChoices treats as a reason to return early.
                                    queuedSaves += changed ? 2 : 1;
                                    RefreshThemeChoices();
                                    await app.SaveSettingsAsync();
                                    return;
                                }
                            }
                            // Deferred path, reached for a same-family pick or a family change
                            // that was not confirmed or was superseded.
                            queuedSaves += changed ? 2 : 1;
                            SaveThemeLater();
                        };
                        // Programmatic checks are ignored; choose is started without awaiting it.
                        button.Checked += delegate { if (!updating) choose(); };
                        // After a click the card's checked state is set again from preferences
                        // instead of being left as the click toggled it.
                        button.Click += delegate { reset[button](); };
                    }
                }
                // Empty-state message, made visible by FilterThemeCards when no card matches.
                themeEmpty = Text("没有找到匹配主题，请换个关键词或清除搜索。", 12, true);
                themeEmpty.Margin = new Thickness(0, 18, 0, 18);
                themeEmpty.Visibility = Visibility.Collapsed;
                root.Children.Add(themeEmpty);
                // Both calls need themeGrid, themeCount and themeEmpty assigned above, since they
                // return early or use them directly.
                RefreshThemeChoices();
                FilterThemeCards();
                return root;
            }

            private void FilterThemeCards()
            {
                // Nothing to filter before BuildThemeCards has created the grid.
                if (themeGrid == null)
                {
                    return;
                }
                int shown = 0;
                foreach (ThemeFamily family in ThemeCatalog.Families)
                {
                    foreach (bool dark in new[] { false, true })
                    {
                        string mode = dark ? "深色" : "浅色";
                        // A card shows when the tab is 全部 or equals the card's mode, and
                        // ThemeCatalog.Matches accepts the search text for its family.
                        bool match = (themeFilter == "全部" || themeFilter == mode) && ThemeCatalog.Matches(family, themeQuery.Text);
                        themeVariants[family.Key + ":" + mode].Visibility =
                            match ? Visibility.Visible : Visibility.Collapsed;
                        if (match)
                        {
                            shown++;
                        }
                    }
                }
                // With 10 families and 4 matching cards this reads "4 / 20 款".
                themeCount.Text = shown + " / " + (ThemeCatalog.Families.Length * 2) + " 款";
                themeEmpty.Visibility = shown == 0 ? Visibility.Visible : Visibility.Collapsed;
            }

            internal void RefreshThemeChoices()
            {
                // Returns when the cards do not exist yet or when more than one save is counted in
                // queuedSaves.
                if (themeGrid == null || queuedSaves > 1)
                {
                    return;
                }
                // The previous flag is restored in finally, so a nested call never clears an outer
                // caller's true value and an exception still restores it.
                bool wasUpdating = updating;
                updating = true;
                try
                {
                    string family = ThemeCatalog.Normalize(app.preferences.ThemeFamily);
                    // Mode previews are rebuilt only when the normalized family and accent pair
                    // differs from the one stored after the last rebuild.
                    string cacheKey = family + "|" + AccentColors.Normalize(app.preferences.AccentColor);
                    if (modePreviewFamily != cacheKey)
                    {
                        foreach (KeyValuePair<string, Grid> item in modePreviews)
                        {
                            Grid preview = item.Value;
                            preview.Children.Clear();
                            bool followSystem = item.Key == "跟随系统";
                            // The first mock is dark only for the dark card; the light and
                            // follow-system cards get the light palette, and follow-system adds a
                            // dark mock in column 1 with 2-pixel margins on each side of the gap.
                            Border lightMock = ThemeMock(ThemeCatalog.Palette(family, item.Key == "深色"), app.preferences.AccentColor);
                            if (followSystem)
                            {
                                lightMock.Margin = new Thickness(0, 0, 2, 0);
                            }
                            preview.Children.Add(lightMock);
                            if (followSystem)
                            {
                                Border darkMock = ThemeMock(ThemeCatalog.Palette(family, true), app.preferences.AccentColor);
                                darkMock.Margin = new Thickness(2, 0, 0, 0);
                                Grid.SetColumn(darkMock, 1);
                                preview.Children.Add(darkMock);
                            }
                        }
                        modePreviewFamily = cacheKey;
                    }
                    // Accent choices are refreshed inside the same updating window.
                    RefreshAccentChoices();
                    // Every reset delegate runs while updating is true, so the Checked handlers it
                    // triggers return at once.
                    foreach (KeyValuePair<string, RadioButton> item in themeChoices)
                    {
                        reset[item.Value]();
                    }
                    foreach (KeyValuePair<string, RadioButton> item in themeVariants)
                    {
                        reset[item.Value]();
                    }
                    // Shows the family name, the effective light or dark mode, and a follow-system
                    // suffix when that mode is chosen.
                    themeSelection.Text = "当前：" + ThemeCatalog.Family(app.preferences.ThemeFamily).Name
                        + " · " + (app.isDarkTheme ? "深色" : "浅色")
                        + (app.preferences.Theme == "跟随系统" ? "（跟随系统）" : "");
                }
                finally
                {
                    updating = wasUpdating;
                }
            }

            private Border ThemeMock(ThemePalette palette, string customAccent = null)
            {
                // Turns a colour string into a frozen SolidColorBrush, which cannot be changed
                // afterwards.
                Func<string, Brush> brush = delegate(string hex)
                {
                    SolidColorBrush value = new SolidColorBrush(
                        (Color)ColorConverter.ConvertFromString(hex));
                    value.Freeze();
                    return value;
                };
                DockPanel content = new DockPanel();
                Border accent = new Border
                {
                    Height = 5,
                    Width = 28,
                    CornerRadius = new CornerRadius(2.5),
                    Background = brush(AccentColors.Normalize(customAccent) == null
                        ? palette.Accent
                        : AccentColors.Hex(AccentColors.Outline(
                            AccentColors.Parse(customAccent), AccentColors.Parse(palette.Background), 3))),
                    HorizontalAlignment = HorizontalAlignment.Left,
                    Margin = new Thickness(0, 0, 0, 6)
                };
                DockPanel.SetDock(accent, Dock.Top);
                content.Children.Add(accent);
                StackPanel texts = new StackPanel { Margin = new Thickness(6) };
                // Two placeholder text bars in the secondary colour; right margins of 8 and 24
                // make the second bar shorter.
                foreach (int width in new[] { 8, 24 })
                {
                    texts.Children.Add(new Border
                    {
                        Height = 4,
                        CornerRadius = new CornerRadius(2),
                        Margin = new Thickness(0, 0, width, 4),
                        Background = brush(palette.Secondary)
                    });
                }
                content.Children.Add(new Border
                {
                    CornerRadius = new CornerRadius(4),
                    Background = brush(palette.Card),
                    Child = texts
                });
                // The outer frame uses the palette background so each mock shows the surface
                // colour its variant would use.
                return new Border
                {
                    CornerRadius = new CornerRadius(5),
                    Background = brush(palette.Background),
                    Padding = new Thickness(7),
                    Child = content
                };
            }
        }
    }
}
