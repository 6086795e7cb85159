// Stands in for CommunityToolkit.Maui's Expander (the package is not served here).
using CommunityToolkit.Maui.Core;

namespace CommunityToolkit.Maui.Core
{
    public class ExpandedChangedEventArgs(bool isExpanded) : EventArgs
    {
        public bool IsExpanded { get; } = isExpanded;
    }
}

namespace CommunityToolkit.Maui.Views
{
    /// <summary>
    /// A header that is always shown and a content that is shown only while expanded; tapping the
    /// header toggles it.
    /// </summary>
    public class Expander : ContentView
    {
        public static readonly BindableProperty HeaderProperty = BindableProperty.Create(nameof(Header), typeof(IView), typeof(Expander),
            propertyChanged: (b, _, n) => ((Expander)b).headerHost.Content = n as Microsoft.Maui.Controls.View);

        public static new readonly BindableProperty ContentProperty = BindableProperty.Create(nameof(Content), typeof(IView), typeof(Expander),
            propertyChanged: (b, _, n) => ((Expander)b).contentHost.Content = n as Microsoft.Maui.Controls.View);

        public static readonly BindableProperty IsExpandedProperty = BindableProperty.Create(nameof(IsExpanded), typeof(bool), typeof(Expander), false, BindingMode.TwoWay,
            propertyChanged: (b, _, n) => ((Expander)b).OnIsExpandedChanged((bool)n));

        readonly ContentView headerHost = new();
        readonly ContentView contentHost = new() { IsVisible = false };

        public event EventHandler<ExpandedChangedEventArgs>? ExpandedChanged;

        public Expander()
        {
            var tap = new TapGestureRecognizer();
            tap.Tapped += (_, _) => IsExpanded = !IsExpanded;
            headerHost.GestureRecognizers.Add(tap);
            // The content always sits below the header here; the toolkit's Expander has a
            // Direction property that can place it above, which this stub lacks.
            base.Content = new VerticalStackLayout { Children = { headerHost, contentHost } };
        }

        public IView? Header
        {
            get => (IView?)GetValue(HeaderProperty);
            set => SetValue(HeaderProperty, value);
        }

        public new IView? Content
        {
            get => (IView?)GetValue(ContentProperty);
            set => SetValue(ContentProperty, value);
        }

        public bool IsExpanded
        {
            get => (bool)GetValue(IsExpandedProperty);
            set => SetValue(IsExpandedProperty, value);
        }

        void OnIsExpandedChanged(bool isExpanded)
        {
            contentHost.IsVisible = isExpanded;
            ExpandedChanged?.Invoke(this, new ExpandedChangedEventArgs(isExpanded));
        }
    }
}
