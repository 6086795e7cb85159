namespace QualaRen.View;

public partial class SettingsPage : ContentPage
{
    public SettingsPage()
    {
        InitializeComponent();
        Shell.SetNavBarIsVisible(this, false); //Piilotetaan Shellin oletusheader
    }
}
