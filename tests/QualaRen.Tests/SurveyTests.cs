/*
 * Covers the survey page, where users see the two seeded questions of their organisations. They
 * answer them, see per-option counts, open or save attachments, and receive other users' questions
 * and answers live. SignedIn takes crew users there through the menu, while staff need no menu
 * step. It then waits until both questions are loaded and the view model is idle.
 */
using ActDataModels.Models;
using QualaRen.ViewModels;
using Xunit;

namespace QualaRen.Tests;

/// <summary>
/// Job 6: surveys of the user's organisations, answers, counts, attachments and live changes.
/// </summary>
[Collection("app")]
public class SurveyTests : IClassFixture<Backend>
{
    static async Task<(AppSession, SurveyViewModel)> SignedIn(string user)
    {
        var app = AppSession.Start(user);
        await app.SignIn();
        if (user.StartsWith("crew"))
            Assert.True(await app.Phone.Menu("Kyselyt"));
        var vm = app.Get<SurveyViewModel>();
        // The IsBusy check keeps a test from tapping while a load is still running.
        await app.Until(() => vm.MyQuestions?.Count == 2 && !vm.IsBusy);
        return (app, vm);
    }

    [Fact]
    public async Task Staff_AnswersAQuestion_ThenChangesTheAnswer_AndTheCountsFollow()
    {
        var (app, vm) = await SignedIn("staff1");
        using var _ = app;
        // Question 501 is listed before 500.
        Assert.Equal(new[] { 501, 500 }, vm.MyQuestions.Select(q => q.Id));

        Assert.True(await app.Phone.Tap("Kyllä"));
        await app.Until(() => vm.MyQuestions.First(q => q.Id == 500).MyAnswer?.Answer == "Kyllä");
        var question = vm.MyQuestions.First(q => q.Id == 500);
        Assert.Equal(1, question.AnswerNumbers.Single(n => n.Answer == "Kyllä").Count);
        Assert.True(question.AnswerOptionItemsList.Single(a => a.Answer == "Kyllä").IsSelected);
        Assert.Contains("- Your answer", app.Phone.Show());
        int answerId = question.MyAnswer.Id;

        Assert.True(await app.Phone.Tap("Ei"));
        await app.Until(() => vm.MyQuestions.First(q => q.Id == 500).MyAnswer?.Answer == "Ei");
        question = vm.MyQuestions.First(q => q.Id == 500);
        // Changing the answer edits the same record and moves the counts: Kyllä drops from 1 to 0
        // and Ei rises from 0 to 1.
        Assert.Equal(answerId, question.MyAnswer.Id);
        Assert.Equal(0, question.AnswerNumbers.Single(n => n.Answer == "Kyllä").Count);
        Assert.Equal(1, question.AnswerNumbers.Single(n => n.Answer == "Ei").Count);
    }

    [Fact]
    public async Task OtherUsersAnswersAndQuestions_ArriveLive_AndAFullWorkCallIsClosed()
    {
        var (app, vm) = await SignedIn("crew1");
        using var _ = app;
        using var crew2 = await Api.SignIn("crew2");
        await crew2.Post("/Survey/Answer", new SurveyAnswerDto { QuestionId = 501, Answer = "Otan vuoron", AnswerSendedUtc = DateTime.UtcNow });
        await app.Until(() => vm.MyQuestions.First(q => q.Id == 501).AnswerNumbers.Any(n => n.Answer == "Otan vuoron" && n.Count == 1));

        // The refresh after the count marks the work call as taken; a new answer is refused.
        await app.OnUI(async () => { await vm.RefreshData(); return true; });
        // A refresh after the other user's answer marks the work call as closed.
        Assert.True(vm.MyQuestions.First(q => q.Id == 501).AnswerCheck.SurveyIsClosed);
        Assert.True(await app.Phone.Tap("Otan vuoron"));
        await Task.Delay(1000);
        // crew1 still has no answer for 501, so the tap on the closed call reached the server with
        // nothing.
        Assert.Equal(System.Net.HttpStatusCode.NotFound, (await (await Api.SignIn("crew1")).Get("/Survey/Answer/501")).StatusCode);

        // A question created by another user must appear live and disappear again when it is
        // deleted.
        var created = await crew2.Post("/Survey/Questions", new SurveyQuestionDto { Question = "Uusi kysely", AnswerOptions = "A|B", Type = SurveyType.Inquiry });
        int id = System.Text.Json.JsonDocument.Parse(await created.Content.ReadAsStringAsync()).RootElement.GetProperty("id").GetInt32();
        await app.Until(() => vm.MyQuestions.Any(q => q.Question == "Uusi kysely"));
        await crew2.Delete($"/Survey/Questions/{id}");
        await app.Until(() => !vm.MyQuestions.Any(q => q.Id == id));
    }

    [Fact]
    public async Task Attachment_IsDownloadedAndOpened_OrSavedThroughTheFileSaver()
    {
        var (app, vm) = await SignedIn("staff1");
        using var _ = app;
        Assert.True(await app.Phone.Tap("harjoitusohje.txt"));
        await app.Until(() => app.Phone.Launcher.Opened.Any(p => p.EndsWith("harjoitusohje.txt")));
        // The file the launcher opened holds the downloaded content.
        Assert.Equal("Ota mukaan omat varusteet.", File.ReadAllText(app.Phone.Launcher.Opened.Last()));

        var attachment = vm.MyQuestions.First(q => q.Id == 500).Attachments.Single();
        // Run on the UI thread; the file saver writes under the session's data/Downloads folder.
        await app.OnUI(async () => { await vm.SaveAttachmentCommand.ExecuteAsync(attachment); return true; });
        Assert.Equal("Ota mukaan omat varusteet.", File.ReadAllText(Path.Combine(app.Folder, "data/Downloads/harjoitusohje.txt")));
    }

    [Fact]
    public async Task NavigateToSurvey_FromANotification_OpensTheSurveyPage()
    {
        using var app = AppSession.Start("crew1");
        // Set before sign-in, so the app opens the survey page after signing in. It then clears
        // the key so the jump isn't repeated on the next start.
        Preferences.Set("NavigateTo", "Survey");
        await app.SignIn();
        await app.Until(() => app.Phone.CurrentPage is QualaRen.View.SurveyPage);
        Assert.False(Preferences.ContainsKey("NavigateTo"));
    }
}
