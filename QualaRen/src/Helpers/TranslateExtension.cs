namespace QualaRen.Helpers;

/// <summary>
/// {helpers:Translate Key}: a one-way binding to the key's text in the current language.
/// </summary>
[ContentProperty(nameof(Name))]
[AcceptEmptyServiceProvider]
public class TranslateExtension : IMarkupExtension<BindingBase>
{
	public string Name { get; set; }

	public BindingBase ProvideValue(IServiceProvider serviceProvider) =>
		new Binding($"[{Name}]", BindingMode.OneWay, source: LocalizationResourceManager.Instance);

	object IMarkupExtension.ProvideValue(IServiceProvider serviceProvider) => ProvideValue(serviceProvider);
}
