/*
 * Shows a survey bound to a SurveyViewModel and forwards each tapped answer option to the view
 * model's command. On appearing, a "NavigateTo" preference of "Survey" is consumed and triggers a
 * data refresh, while "SettingsPage" redirects to the settings route; disappearing also clears a
 * pending "Survey" value. Expander open states are recorded per question in a dictionary when
 * toggled and reapplied when an expander loads.
 */
using System;
using System.Collections.Generic;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Storage;
using QualaRen.ViewModels;
using ActDataModels.Models;
using CommunityToolkit.Maui.Views;
using CommunityToolkit.Maui.Core;

namespace QualaRen.View;

public partial class SurveyPage : ContentPage
{
    public SurveyPage(SurveyViewModel viewModel)
    {
        InitializeComponent();
        BindingContext = viewModel;
        // Both handlers read the shared "NavigateTo" preference, so the check runs on every show
        // and hide of the page, not just the first.
        Appearing += SurveyPage_Appearing;
        Disappearing += SurveyPage_Disappearing;
    }


    /// <summary>
    /// An answer option's button sends that option as the user's answer.
    /// </summary>
    private async void AnswerButtonClicked(object sender, EventArgs e)
    {
        // Only buttons whose binding context is a SurveyAnswerDto are handled; any other sender is
        // ignored.
        if (sender is Button { BindingContext: SurveyAnswerDto answer } && BindingContext is SurveyViewModel viewModel)
        {
            await viewModel.AnswerButtonClickedCommand.ExecuteAsync(answer);
        }
    }

    private async void SurveyPage_Disappearing(object sender, EventArgs e)
    {
        try
        {
            if (Preferences.ContainsKey("NavigateTo"))
            {
                var navigateTo = Preferences.Get("NavigateTo", null);
                if (navigateTo == "Survey")
                {
                    // Clearing the marker on leave keeps a leftover "Survey" request from forcing
                    // a refresh the next time the page appears.
                    Preferences.Remove("NavigateTo");
                }
            }
        }
        catch (Exception ex)
        {
            await App.LogException(ex, "Error", "", "OK");
        }
    }
    private async void SurveyPage_Appearing(object sender, EventArgs e)
    {
        try
        {
            if (Preferences.ContainsKey("NavigateTo"))
            {
                var navigateTo = Preferences.Get("NavigateTo", null);
                if (navigateTo == "Survey")
                {
                    // The marker is removed before refreshing, so one request causes one refresh
                    // even if the page appears again.
                    Preferences.Remove("NavigateTo");
                    if (BindingContext is SurveyViewModel vm)
                    {
                        await vm.RefreshData();
                    }
                }
                else if (navigateTo == "SettingsPage")
                {
                    await Shell.Current.GoToAsync("//SettingsPage");
                }
            }
        }
        catch (Exception ex)
        {
            await App.LogException(ex, "Error", "", "OK");
        }
    }

    private void expanderSurvey_ExpandedChanged(object sender, ExpandedChangedEventArgs e)
    {
        Expander exp = (Expander)sender;
        if (exp.BindingContext is SurveyQuestion)
        {
            SurveyQuestion question = (SurveyQuestion)exp.BindingContext;
            // The key is the question Id followed by "question", so Id 7 maps to "7question".
            if (expanderExpandStates.ContainsKey($"{question.Id}" + "question"))
            {
                expanderExpandStates[$"{question.Id}" + "question"] = exp.IsExpanded;
            }
            else
            {
                expanderExpandStates.Add($"{question.Id}" + "question", exp.IsExpanded);
            }
        }
    }

    private Dictionary<string, bool> expanderExpandStates = new Dictionary<string, bool>();
    private void expanderSurvey_Loaded(object sender, EventArgs e)
    {
        Expander exp = (Expander)sender;
        if (exp.BindingContext is SurveyQuestion)
        {
            SurveyQuestion question = (SurveyQuestion)exp.BindingContext;
            if (expanderExpandStates.ContainsKey($"{question.Id}" + "question"))
            {
                // An expander whose question has no recorded state keeps its default IsExpanded.
                exp.IsExpanded = expanderExpandStates[$"{question.Id}" + "question"];
            }
        }
    }
}
