using QualaRen.Services;

namespace QualaRen.View
{
    public partial class MainPage : ContentPage
    {
        private readonly MerlotApiService _apiService;

        public MainPage()
        {
            InitializeComponent();
            _apiService = new MerlotApiService();
        }

        /// <summary>
        /// async void is the only signature the override allows, so any exception that escapes here
        /// cannot be awaited by the caller; the catch below keeps failures inside.
        /// </summary>
        protected override async void OnAppearing()
        {
            // Runs on every appearance, so returning to the page repeats the health check.
            base.OnAppearing();
            
            try
            {
                var apiHealthy = await _apiService.IsApiHealthyAsync();
                var buttonColor = apiHealthy ? Colors.Green : Colors.Red;
                
                Shell.SetBackgroundColor(this, buttonColor);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"MainPage API health check failed: {ex.Message}");
                // Gray marks that the check itself failed, distinct from red for an unhealthy
                // reply.
                Shell.SetBackgroundColor(this, Colors.Gray);
            }
        }
    }
}
