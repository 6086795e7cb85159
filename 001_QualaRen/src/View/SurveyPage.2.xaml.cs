using QualaRen.ViewModels;
using CommunityToolkit.Maui.Converters;
using QualaRen.Helpers;
using QualaRen.Models;
using Microsoft.Maui.Controls.Shapes;
using ActDataModels.Models;
using ActDataModels.DTO;
using Microsoft.Maui.Controls.Platform;

namespace QualaRen.View
{
    public partial class SurveyPage : ContentPage
    {
        /// <summary>
        /// No BindingContext is set here; bindings to SurveyViewModel need one assigned externally.
        /// </summary>
        public SurveyPage()
        {
            // Must run first; it builds the XAML tree, including the AnswerButtonClicked handler
            // hookup.
            InitializeComponent();
        }
    }
}
