using ActDataModels.Enums;
using ActDataModels.Models;
using QualaRen.Manager;
using QualaRen.MapLogic;
using QualaRen.Services;
using Android.Graphics.Fonts;
using Java.Net;
using Microsoft.Maui.Controls;
namespace QualaRen.View;

public partial class MainPage : ContentPage
{
    public MainPage()
    {
        // InitializeComponent must run first so the XAML bindings exist before the context is set.
        InitializeComponent();
        // Every MainPage instance binds to the same shared view model, so state survives page
        // recreation.
        BindingContext = MainViewModel.Instance;
    }
}
