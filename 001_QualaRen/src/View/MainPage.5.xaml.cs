using CommunityToolkit.Maui.Core;
using CommunityToolkit.Maui.Core.Extensions;
using CommunityToolkit.Maui.Views;
using CommunityToolkit.Mvvm.Messaging;
using QualaRen.Helpers;
using QualaRen.ViewModels;
using Microsoft.Extensions.Logging;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Controls.Xaml;

namespace QualaRen.View;

public partial class MainPage : ContentPage
{
    private sealed partial class dc
    {
        internal object LoadDataTemplate()
        {
            // Builds one station's layout: the name in row 1 and the three status sections in rows
            // 2–4. Row 0 is declared but nothing is placed in it, so it stays empty at Auto
            // height.
            var grid = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Star)
                },
                RowDefinitions =
                {
                    new RowDefinition(GridLength.Auto),
                    new RowDefinition(GridLength.Auto),
                    new RowDefinition(GridLength.Auto),
                    new RowDefinition(GridLength.Auto),
                    new RowDefinition(GridLength.Auto)
                },
                RowSpacing = 5,
                Margin = new Thickness(0, 10, 0, 0)
            };
            // Each template instance gets its own name scope, so the three expander names can
            // repeat across stations without clashing.
            var nameScope = new NameScope();
            NameScope.SetNameScope(grid, nameScope);

            var nameLabel = new Label
            {
                FontSize = Device.GetNamedSize(NamedSize.Caption, typeof(Label)),
                FontAttributes = FontAttributes.Bold
            };
            Grid.SetRow(nameLabel, 1);
            Grid.SetColumnSpan(nameLabel, 2);
            nameLabel.SetBinding(Label.TextProperty, "Name");
            grid.Children.Add(nameLabel);

            // Rows 2, 3 and 4 fix the display order: at station, on the way, declined. Each
            // section gets its own item template and its own pair of page handlers.
            grid.Children.Add(CreateStatusSection(nameScope, "expanderAsemalla", 2, "MerlotGreenStatus",
                "check", "check_dark", "AtStation",
                "EnrollmentNumbers.AtStation", "EnrollmentNumbers.AtStationNames",
                new DataTemplate(new dd { root = root }.LoadDataTemplate),
                root.expanderAsemalla_ExpandedChanged, root.expanderAsemalla_Loaded));

            grid.Children.Add(CreateStatusSection(nameScope, "expanderMatkalla", 3, "MerlotYellowStatus",
                "hourglass", "hourglass_dark", "OnTheWay",
                "EnrollmentNumbers.OnTheWay", "EnrollmentNumbers.OnTheWayNames",
                new DataTemplate(new de { root = root }.LoadDataTemplate),
                root.expanderMatkalla_ExpandedChanged, root.expanderMatkalla_Loaded));

            grid.Children.Add(CreateStatusSection(nameScope, "expanderKieltäytyneet", 4, "MerlotRedReservedStatus",
                "remove_circle_outline", "remove_circle_outline_dark", "Rejected",
                "EnrollmentNumbers.Rejected", "EnrollmentNumbers.RejectedNames",
                new DataTemplate(new df { root = root }.LoadDataTemplate),
                root.expanderKieltäytyneet_ExpandedChanged, root.expanderKieltäytyneet_Loaded));

            return grid;
        }

        /// <summary>
        /// Wraps an expander in a rounded border whose stroke colour comes from the application
        /// resource named by strokeKey. That key must exist, or the indexer throws.
        /// </summary>
        private static Border CreateStatusSection(NameScope nameScope, string expanderName, int row, string strokeKey,
            string lightIcon, string darkIcon, string titleKey, string countPath, string namesPath,
            DataTemplate itemTemplate, EventHandler<ExpandedChangedEventArgs> expandedChanged, EventHandler loaded)
        {
            var expander = new Expander();
            ((INameScope)nameScope).RegisterName(expanderName, expander);
            // The name is also copied to StyleId, but only when StyleId is still null, so a value
            // set earlier is kept.
            expander.StyleId ??= expanderName;

            var border = new Border
            {
                Stroke = (Brush)Application.Current!.Resources[strokeKey],
                StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(5) }
            };
            Grid.SetRow(border, row);
            Grid.SetColumnSpan(border, 2);

            // Both handlers are attached before the expander is placed in the visual tree, so its
            // first Loaded event is not missed.
            expander.ExpandedChanged += expandedChanged;
            expander.Loaded += loaded;

            var header = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(GridLength.Auto)
                },
                RowDefinitions =
                {
                    new RowDefinition(GridLength.Auto)
                }
            };

            var icon = new Image
            {
                Scale = 0.8,
                HorizontalOptions = LayoutOptions.Start,
                Margin = new Thickness(5, 0, 0, 0),
                VerticalOptions = LayoutOptions.Center
            };
            // The icon switches between the light and dark file names when the app theme changes,
            // with no extra code.
            icon.SetAppTheme<ImageSource>(Image.SourceProperty, lightIcon, darkIcon);
            Grid.SetRow(icon, 0);
            Grid.SetColumn(icon, 0);
            header.Children.Add(icon);

            var titleLabel = new Label
            {
                Padding = new Thickness(5),
                HorizontalOptions = LayoutOptions.Start,
                FontFamily = "OpenSans-Semibold"
            };
            Grid.SetRow(titleLabel, 0);
            Grid.SetColumn(titleLabel, 1);
            Grid.SetColumnSpan(titleLabel, 1);
            // The title text comes from a translation binding, so it follows the current language
            // instead of a fixed string.
            titleLabel.SetBinding(Label.TextProperty, Translate(titleKey));
            header.Children.Add(titleLabel);

            var countLabel = new Label
            {
                Padding = new Thickness(5),
                HorizontalTextAlignment = TextAlignment.End,
                FontFamily = "OpenSans-Semibold"
            };
            Grid.SetRow(countLabel, 0);
            Grid.SetColumn(countLabel, 2);
            Grid.SetColumnSpan(countLabel, 1);
            // The count is bound relative to the item's binding context, so each station shows its
            // own numbers.
            countLabel.SetBinding(Label.TextProperty, countPath);
            header.Children.Add(countLabel);

            var arrowLabel = new Label
            {
                FontFamily = "MaterialDesignIcons",
                Text = "\uDB80\uDD40",
                FontSize = 30,
                TextColor = (Color)Application.Current!.Resources["MerlotBodytextGrayDark"],
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.Start
            };
            Grid.SetColumn(arrowLabel, 3);
            // The trigger finds the nearest ancestor Expander and swaps the arrow glyph while it
            // is expanded. The Value is the string "True", which the trigger compares against the
            // bool IsExpanded.
            var expandedTrigger = new DataTrigger(typeof(Label))
            {
                Binding = new Binding("IsExpanded",
                    source: new RelativeBindingSource(RelativeBindingSourceMode.FindAncestor, typeof(Expander))),
                Value = "True"
            };
            expandedTrigger.Setters.Add(new Setter { Property = Label.TextProperty, Value = "\uDB80\uDD43" });
            arrowLabel.Triggers.Add(expandedTrigger);
            header.Children.Add(arrowLabel);

            expander.Header = header;

            var names = new StackLayout { Orientation = StackOrientation.Vertical };
            // The names list is filled through BindableLayout instead of a CollectionView. Every
            // item is created at once, which suits short crew lists.
            names.SetBinding(BindableLayout.ItemsSourceProperty, namesPath);
            BindableLayout.SetItemTemplate(names, itemTemplate);

            var emptyLabel = new Label { Padding = new Thickness(10, 1, 0, 0) };
            // When the bound list has no items, the translated "NoDetails" text is shown instead.
            emptyLabel.SetBinding(Label.TextProperty, Translate("NoDetails"));
            BindableLayout.SetEmptyView(names, emptyLabel);

            expander.Content = names;
            border.Content = expander;
            return border;
        }

        /// <summary>
        /// Calls the markup extension directly to get a binding in code. A null service provider is
        /// passed, so this relies on ProvideValue never using it.
        /// </summary>
        private static BindingBase Translate(string name) =>
            ((IMarkupExtension<BindingBase>)new TranslateExtension { Name = name }).ProvideValue(null!);
    }
}
