using ActDataModels;
using QualaRen.ViewModel;
using Microsoft.Maui.Devices.Sensors;
using System.Runtime.CompilerServices;


namespace QualaRen.View
{
    [XamlFilePath("View\\MainPage.xaml")]
    public partial class MainPage : ContentPage
    {
        public MainPage()
        {
           
        }

        // Item template that shows each string item as a label
        private static DataTemplate CreateTextItemTemplate()
        {
            return new DataTemplate(() =>
            {
                var label = new Label();
                // Binding to "." shows the item itself, so each string item becomes the label
                // text.
                label.SetBinding(Label.TextProperty, new Binding("."));
                return label;
            });
        }
    }
}
