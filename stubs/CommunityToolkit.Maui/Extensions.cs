// Stands in for CommunityToolkit.Maui's builder and animation extensions (the package is not served here).
namespace CommunityToolkit.Maui
{
    public static class AppBuilderExtensions
    {
        public static MauiAppBuilder UseMauiCommunityToolkit(this MauiAppBuilder builder) => builder;
    }
}

namespace CommunityToolkit.Maui.Extensions
{
    public static class ColorAnimationExtensions
    {
        /// <summary>
        /// Sets the background colour; there is no renderer here to animate it.
        /// </summary>
        public static Task<bool> BackgroundColorTo(this VisualElement element, Color color, uint rate = 16, uint length = 250, Easing? easing = null)
        {
            element.BackgroundColor = color;
            return Task.FromResult(true);
        }
    }
}
