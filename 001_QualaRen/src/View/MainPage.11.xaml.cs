namespace QualaRen.View;

using QualaRen.ViewModel;
using QualaRen.ViewModel.DialogService;

public partial class MainPage : ContentPage
{
	public MainPage()
	{
		ListView lstNotificationButtons = new ListView
		{
			ItemsSource = MainViewModel.NotificationButtons,
			RowHeight = 60,
			SeparatorColor = Colors.Transparent,
			VerticalScrollBarVisibility = ScrollBarVisibility.Always,
			ItemTemplate = new DataTemplate(() =>
			{
				var msg = new Label
				{
					VerticalOptions = LayoutOptions.Center,
					HorizontalOptions = LayoutOptions.FillAndExpand,
					FontAttributes = FontAttributes.Bold,
					FontSize = 14,
					HorizontalTextAlignment = TextAlignment.Center
				};
				msg.SetBinding(Label.TextProperty, new Binding("Text"));

				return msg;
			})
		};

		lstNotificationButtons.BindingContextChanged += (s, e) =>
		{
			if (this.lstNotificationButtons.BindingContext is MainViewModel viewModel)
			{
				// Each time the binding context changes, the dialog is pointed at this page's
				// selection handler and at this list again.
				viewModel.NotificationButtonsDialog.ItemSelected = this.OnNotificationButtonSelected;
				viewModel.NotificationButtonsDialog.ListView = lstNotificationButtons;
			}
		};

		this.InitializeComponent();
	}

	private static DataTemplate CreateTextItemTemplate()
	{
		return new DataTemplate(() =>
		{
			var label = new Label();
			label.SetBinding(Label.TextProperty, new Binding("."));

			return label;
		});
	}

	private void OnPayTapped(object? sender, TappedEventArgs e)
	{
		// Assumes the page's BindingContext is a MainViewModel; any other type makes the cast
		// throw.
		MainViewModel viewModel = (MainViewModel)this.BindingContext;
		viewModel.CheckoutSessionOneTimePurchaseCommand.Execute(null);
	}

	#region Toggle sections of attribute search visibility - start
	private void GestureRecognizer_Tapped_ToggleMountAttributesSectionVisibility(
		object sender,
		TappedEventArgs args)
	{
		this.GestureRecognizer_Tapped_ToggleCollapsibleSectionVisibility(
			sender,
			this.lblMountSelectedAttributes,
			this.mountSelectedAttributesGrid);
	}
	private void GestureRecognizer_Tapped_ToggleTrailAttributesSectionVisibility(
		object sender,
		TappedEventArgs args)
	{
		this.GestureRecognizer_Tapped_ToggleCollapsibleSectionVisibility(
			sender,
			this.lblTrailSelectedAttributes,
			this.trailSelectedAttributesGrid);
	}
	private void GestureRecognizer_Tapped_ToggleSceneryAttributesSectionVisibility(
		object sender,
		TappedEventArgs args)
	{
		this.GestureRecognizer_Tapped_ToggleCollapsibleSectionVisibility(
			sender,
			this.lblSceneryAttributes,
			this.sceneryAttributesGrid);
	}
	private void GestureRecognizer_Tapped_ToggleCarPassAttributesSectionVisibility(
		object sender,
		TappedEventArgs args)
	{
		this.GestureRecognizer_Tapped_ToggleCollapsibleSectionVisibility(
			sender,
			this.lblCarPasses,
			this.carPassSelectedAttributesGrid);
	}

	private void GestureRecognizer_Tapped_ToggleWarningSectionVisibility(
		object sender,
		TappedEventArgs args)
	{
		if (this.warningSectionGrid.IsVisible == false)
		{
			this.warningSectionGrid.IsVisible = true;
			this.svRoute.IsClippedToBounds = true;
			// Shrinks the scroll view to 400 units less than its current rendered height so the
			// opened section fits, e.g. 1200 becomes 800. Setting HeightRequest to -1 on close
			// returns it to automatic sizing.
			this.svRoute.HeightRequest =
				this.svRoute.Height - 400;
			// The grid is made visible first so that it has a position to scroll to.
			double yGridScroll =
				this.svRoute.GetYGridScrollValue(
					this.warningSectionGrid);
			this.svRoute.ScrollToAsync(0, yGridScroll, false);
		}
		else
		{
			// Scrolls back to the top before hiding the section, so the view is not left past the
			// end of the shorter content.
			this.svRoute.ScrollToAsync(0, 0, false);
			this.warningSectionGrid.IsVisible = false;
			this.svRoute.HeightRequest = -1;
		}
	}
	private void GestureRecognizer_Tapped_ToggleCollapsibleSectionVisibility(
		object sender,
		TappedEventArgs args)
	{
		this.GestureRecognizer_Tapped_ToggleCollapsibleSectionVisibility(
			sender,
			this.lblCollapsibleSection,
			this.collapsibleGrid);
	}

	private void GestureRecognizer_Tapped_ToggleCollapsibleSectionVisibility(
			object? sender,
			Label label,
			Grid grid)
	{
		// The grid's visibility is the only open/closed state. The label shows "-" while the
		// section is open and "+" while it is closed.
		if (grid.IsVisible == false)
		{

			grid.IsVisible = true;
			this.svRoute.IsClippedToBounds = true;
			this.svRoute.HeightRequest =
				this.svRoute.Height - 400;
			double yGridScroll =
				this.svRoute.GetYGridScrollValue(
					grid);
			this.svRoute.ScrollToAsync(0, yGridScroll, false);

			label.Text = "-";
		}
		else
		{
			grid.IsVisible = false;
			this.svRoute.HeightRequest = -1;
			label.Text = "+";
		}
	}

	#endregion

	private void GestureRecognizer_Tapped_TogglStartDriving(
		object? sender,
		TappedEventArgs args)
	{
		if (this.startDrivingOptionsGrid.IsVisible == false)
		{
			this.startDrivingOptionsGrid.IsVisible = true;
			this.svRoute.IsClippedToBounds = true;
			this.svRoute.HeightRequest =
				this.svRoute.Height - 400;
			double yGridScroll =
				this.svRoute.GetYGridScrollValue(
					this.startDrivingOptionsGrid);
			this.svRoute.ScrollToAsync(0, yGridScroll, false);
		}
		else
		{
			this.svRoute.ScrollToAsync(0, 0, false);
			this.startDrivingOptionsGrid.IsVisible = false;
			this.svRoute.HeightRequest = -1;
		}
	}

	private void GestureRecognizer_Tapped_ToggleReroute(
		object? sender,
		TappedEventArgs args)
	{
		// Open state is tracked in a flag rather than in rerouteOptionsOnMapGrid.IsVisible, so
		// both must change together.
		if (this.isRerouteOptionsActiveOnUI == false)
		{
			this.rerouteOptionsOnMapGrid.IsVisible = true;
			this.svRoute.IsClippedToBounds = true;
			this.svRoute.HeightRequest =
				this.svRoute.Height - 400;
			// Leaves 100 units of space above the reroute grid.
			this.svRoute.ScrollToAsync(0, this.rerouteGrid.Y - 100, false);
			this.isRerouteOptionsActiveOnUI = true;
		}
		else
		{
			this.rerouteOptionsOnMapGrid.IsVisible = false;
			this.isRerouteOptionsActiveOnUI = false;
			this.svRoute.HeightRequest = -1;
		}
	}

	private void CollectionView_ItemSelected(
		object? sender,
		SelectionChangedEventArgs args)
	{
		if (!this.startDrivingOptionsGrid.IsVisible)
		{
			if (args.CurrentSelection.Count > 0)
			{
				string destination = (string)args.CurrentSelection[0];
			}
			else
			{
				string destination = (string)args.PreviousSelection[0];
			}
		}
	}

	private void OnAttrNegTapped(object? sender, TappedEventArgs e)
	{
		MainViewModel viewModel = (MainViewModel)this.BindingContext;
		// Assumes the sender is a Label whose BindingContext is an AttributeToDraw.
		var attribute = (sender as Label).BindingContext as AttributeToDraw;
		// Passes the attribute's maximum weight negated, e.g. 5 becomes -5. OnAttrPosTapped passes
		// it unchanged.
		viewModel.AdjustRouteSelfAdjusting(
			attribute.Attribute.MapAttributeName,
			attribute.Attribute.AttributeMaxWeight * -1,
			attribute);
	}

	private void OnAttrPosTapped(object? sender, TappedEventArgs e)
	{
		MainViewModel viewModel = (MainViewModel)this.BindingContext;
		var attribute = (sender as Label).BindingContext as AttributeToDraw;
		viewModel.AdjustRouteSelfAdjusting(
			attribute.Attribute.MapAttributeName,
			attribute.Attribute.AttributeMaxWeight,
			attribute);
	}

	public void OnNotificationButtonSelected(object sender, EventArgs args)
	{
		if (sender is ListView listView)
		{
			if (listView.SelectedItem is QualaRen.NotificationButton notificationButton)
			{
				MainViewModel viewModel =
					(MainViewModel)this.lstNotificationButtons.BindingContext;

				// Selecting any button closes the dialog and empties its button list.
				viewModel.NotificationButtonsDialog.IsPopUpVisible = false;
				viewModel.NotificationButtonsDialog.ClearButtons();
			}
		}
	}
}
