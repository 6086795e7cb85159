/*
 * Keeps a signed-in crew member's survey question list in step with the server. RefreshData
 * fetches every question, then fetches the user's answer and the answer counts for each one, and
 * replaces MyQuestions with a newly sorted collection. A one-second timer starts that refresh once
 * the configured poll interval has passed. Between polls, HubService events add or replace a
 * question, update its answer counts, or remove it by id. The commands send an answer and download
 * or save attachments in the app data folder. IsBusy and IsRefreshing are shared: the timer skips
 * its tick while either is set.
 */
using ActDataModels.Models;
using CommunityToolkit.Maui;
using CommunityToolkit.Maui.Alerts;
using CommunityToolkit.Maui.Core;
using CommunityToolkit.Maui.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MAUI.MSALClient;
using QualaRen.Models;
using QualaRen.Resources.Languages;
using QualaRen.Services;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Networking;
using Microsoft.Maui.Storage;
using Newtonsoft.Json;
using System.Collections.ObjectModel;
using System.Data;
using System.Net;
using System.Timers;

namespace QualaRen.ViewModels
{
    public partial class SurveyViewModel : BaseViewModel
    {
        #region Private Class Variables
        private APIService apiService;
        private HubService _hubservice;
        private IConnectivity connectivity;

        /// <summary>
        /// Used only by SaveAttachment, to let the user choose where a copy of an attachment is
        /// written.
        /// </summary>
        private readonly IFileSaver _fileSaver;

        /// <summary>
        /// Timer for periodic data refresh
        /// </summary>
        private System.Timers.Timer tmrUITimer;

        /// <summary>
        /// Datetime when survey list was updated last time
        /// </summary>
        private DateTime dtDataLastUpdated = DateTime.Now;

        #endregion Private class variables

        /// <summary>
        /// True while RefreshData runs past its connection checks; the timer tick returns early
        /// while it is set.
        /// </summary>
        [ObservableProperty]
        private bool isRefreshing;

        /// <summary>
        /// In the code shown it is only ever set to false, by
        /// UnregisterToMySurveyQuestionsSignalRGroup.
        /// </summary>
        [ObservableProperty]
        private bool isSignalRConnected;

        /// <summary>
        /// Usually replaced by a new sorted collection after a refresh or hub update, so bindings
        /// get one change notification for the new order. The hub delete handler instead removes an
        /// item in place.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<ClientSurveyQuestion> myQuestions;
        #region CONSTRUCTORS
        /// <summary>
        /// The timer starts here, before any user is known; the guards in TmrUITimer_Elapsed keep
        /// it idle until a crew member is signed in with an auth result.
        /// </summary>
        public SurveyViewModel(APIService apiService, HubService hubservice, IConnectivity connectivity, IFileSaver fileSaver)
        {
            this.apiService = apiService;
            this.connectivity = connectivity;
            _hubservice = hubservice;
            _fileSaver = fileSaver;

            this.PropertyChanged += SurveyViewModel_PropertyChanged;
            this.PropertyChanging += this.SurveyViewModel_PropertyChanging;

            //Timer for UI refresh
            tmrUITimer = new System.Timers.Timer(1000);
            tmrUITimer.Elapsed += TmrUITimer_Elapsed;
            tmrUITimer.Start();

            hubservice.DataUpdateReceived += Hubservice_DataUpdateReceived;
            hubservice.DataDeleteReceived += Hubservice_DataDeleteReceived;
        }
        #endregion CONSTRUCTORS
        /// <summary>
        /// arg1 names the changed entity type and arg2 carries its id as text. ("SurveyQuestion",
        /// "42") removes the question with Id 42, while a non-numeric id or another entity type is
        /// ignored.
        /// </summary>
        private async void Hubservice_DataDeleteReceived(string arg1, string arg2)
        {
            try
            {
                // Unit-role users are not given survey list changes from the hub.
                if (App.user.Role.Name == UserInfo.unitRole.Key) return;
                // The match is case-insensitive and a substring match, so any type name containing
                // "surveyquestion" qualifies.
                if (arg1.ToLower().Contains("surveyquestion"))
                {
                    if (MyQuestions != null)
                    {
                        int deletedID = 0;
                        if (int.TryParse(arg2, out deletedID))
                        {
                            var item = MyQuestions.Where(sq => sq.Id == deletedID).FirstOrDefault();
                            if (item != null)
                            {
                                MyQuestions.Remove(item);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                await App.LogException(ex, "Error", "", "OK");
            }
        }

        #region CHANGED
        /// <summary>
        /// Filters on the calling thread, then dispatches the list changes to the UI thread,
        /// because MyQuestions is bound to the view. EnrollmentNumberDto payloads are dropped here.
        /// </summary>
        private async void Hubservice_DataUpdateReceived(object? obj)
        {
            if (App.user.Role.Name == UserInfo.unitRole.Key || obj is EnrollmentNumberDto) return;

            Shell.Current.Dispatcher.Dispatch(async () =>
            {
                try
                {
                    // Answer-count push: the matching question gets the new counts. Remove and Add
                    // make the collection report the item as changed before the re-sort.
                    if (obj is SurveyAnswerNumbersList)
                    {
                        var data = (SurveyAnswerNumbersList)obj;
                        if (data != null && data.surveyAnswerNumbersDtos != null)
                        {
                            var questionId = data.QuestionId;
                            var changedQuestion = MyQuestions.Where(sq => sq.Id == questionId).FirstOrDefault();
                            if (changedQuestion != null)
                            {
                                changedQuestion.AnswerNumbers = data.surveyAnswerNumbersDtos;
                                MyQuestions.Remove(changedQuestion);
                                MyQuestions.Add(changedQuestion);
                            }
                            // Re-sorts by QuestionCreatedUtc, newest first, even when no question
                            // matched the id.
                            this.MyQuestions = new ObservableCollection<ClientSurveyQuestion>(MyQuestions.OrderByDescending(q => q.QuestionCreatedUtc));
                        }
                    }
                    else if (obj is SurveyQuestionDto)
                    {
                        // Acts as an upsert: an existing question is reused and taken out of the
                        // list, otherwise a new one is created. Only the fields copied below
                        // change, so answers, attachments and QuestionValidFromUtc keep their
                        // earlier values, or their defaults on a new item.
                        var newQuestionDto = (SurveyQuestionDto)obj;
                        var changedQuestion = MyQuestions.Where(q => q.Id == newQuestionDto.Id).FirstOrDefault();
                        if (changedQuestion == null)
                        {
                            changedQuestion = new ClientSurveyQuestion();
                        }
                        else
                        {
                            MyQuestions.Remove(changedQuestion);
                        }

                        changedQuestion.Id = newQuestionDto.Id;
                        changedQuestion.AnswerOptions = newQuestionDto.AnswerOptions;
                        changedQuestion.Comment = newQuestionDto.Comment;
                        changedQuestion.Question = newQuestionDto.Question;
                        changedQuestion.QuestionCreatedUtc = newQuestionDto.QuestionCreatedUtc;
                        changedQuestion.QuestionValidUntilUtc = newQuestionDto.QuestionValidUntilUtc;
                        changedQuestion.Title = newQuestionDto.Title;
                        // Added back before re-sorting, so an updated question appears once and a
                        // new one is inserted in creation order.
                        MyQuestions.Add(changedQuestion);
                        this.MyQuestions = new ObservableCollection<ClientSurveyQuestion>(MyQuestions.OrderByDescending(q => q.QuestionCreatedUtc));
                    }
                }
                catch (Exception ex)
                {
                    await App.LogException(ex, "Error", "", "OK");
                }
            });
        }
        #endregion
        private async void SurveyViewModel_PropertyChanging(object sender, System.ComponentModel.PropertyChangingEventArgs e)
        {
            if (e.PropertyName == nameof(MyQuestions))
            {
            }
        }

        private async void SurveyViewModel_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(MyQuestions))
            {
            }
        }

        /// <summary>
        /// Calls the hub only when a question list exists. IsSignalRConnected ends up false whether
        /// the call succeeds or throws.
        /// </summary>
        private async Task UnregisterToMySurveyQuestionsSignalRGroup()
        {
            try
            {
                if (MyQuestions != null)
                {
                    await _hubservice.UnRegisterToSurveyGroups();
                    IsSignalRConnected = false;
                }
            }
            catch (Exception exp)
            {
                IsSignalRConnected = false;
                await App.LogException(exp, "Error!", "Unable to unregister to Survey signalR group", "OK");
            }
        }

        /// <summary>
        /// System.Timers.Timer raises Elapsed on a thread-pool thread, so the refresh is dispatched
        /// to the UI thread. The guards skip the tick when there is no user, role, crew member,
        /// auth result or internet, or while busy or refreshing.
        /// </summary>
        private async void TmrUITimer_Elapsed(object? sender, ElapsedEventArgs e)
        {
            if (App.user == null) return;
            if (IsBusy) return;
            if (App.user.Role == null) return;
            if (App.user.UserObject is not CrewMember) return;
            if (PublicClientSingleton.Instance.MSALClientHelper.AuthResult == null) return;
            if (connectivity.NetworkAccess != NetworkAccess.Internet) return;
            int intervalMS;
            // The configured value is compared with elapsed seconds below, so despite the variable
            // name it is a count of seconds. "60" is passed as the default argument. If the value
            // does not parse, intervalMS stays 0 and a refresh is due on every tick.
            int.TryParse(this.apiService.ConfigEndpoint.GetConfigValueByName("MauiAppPollIntervalInSeconds", "60"), out intervalMS);

            if (IsRefreshing) return;
            // Example: with an interval of 60 and the last refresh finishing at 10:00:00, the
            // first tick after 10:01:00 dispatches a refresh. dtDataLastUpdated starts at
            // construction time, so the first poll also waits one interval.
            if (DateTime.Now.Subtract(dtDataLastUpdated).TotalSeconds > intervalMS)
            {
                Shell.Current.Dispatcher.Dispatch(async () =>
                {
                    await RefreshData();
                });
            }
        }

        #region Commands
        /// <summary>
        /// A closed survey, as reported by the question's AnswerCheck, only shows a toast.
        /// Otherwise the answer is stamped with the UTC send time and the crew member's id. The
        /// answer is updated when the user already has one, or inserted when not. A full refresh
        /// then reloads the server state.
        /// </summary>
        [RelayCommand]
        public async Task AnswerButtonClicked(SurveyAnswerDto answerItem)
        {
            try
            {
                var surveyQuestion = MyQuestions.Where(q => q.Id == answerItem.QuestionId).FirstOrDefault();
                if (surveyQuestion != null
                    && surveyQuestion.AnswerCheck != null 
                    && surveyQuestion.AnswerCheck.SurveyIsClosed)
                {
                    await Toast.Make(Strings.SurveyIsClosed, ToastDuration.Short, 14).Show();
                    return;
                }

                IsBusy = true;

                answerItem.AnswerSendedUtc = DateTime.UtcNow;
                answerItem.AnswererCrewMemberId = ((CrewMemberDto)App.user.UserObject).Id;

                var question = MyQuestions.Where(q => q.Id == answerItem.QuestionId).FirstOrDefault();
                if (question != null &&
                    question.MyAnswer != null)
                {
                    // Reusing the existing answer's Id makes the server overwrite that answer
                    // instead of storing a second one for the same question.
                    answerItem.Id = question.MyAnswer.Id;

                    await apiService.SurveyEndpoint.UpdateAnswer(answerItem);
                }
                else
                {
                    await apiService.SurveyEndpoint.InsertAnswer(answerItem);
                }
                await RefreshData();
            }
            catch (Exception ex)
            {
                await App.LogException(ex, "Error!", "Vastauksen lähetys ei onnistunut", "OK");
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Three preconditions come before any request. Without internet it shows an alert. When
        /// the API is marked disconnected, or the auth token has expired by local time, it returns
        /// silently. None of these early returns updates dtDataLastUpdated, so the timer may try
        /// again on the next tick.
        /// </summary>
        [RelayCommand]
        public async Task RefreshData()
        {
            if (connectivity.NetworkAccess != NetworkAccess.Internet)
            {
                await Shell.Current.DisplayAlert(Strings.ProblemInternet, Strings.CheckConnectionAndTryAgain, "OK");
                return;
            }
            if (!apiService.IsConnected) return;
            if (PublicClientSingleton.Instance.MSALClientHelper.AuthResult != null)
            {
                if (PublicClientSingleton.Instance.MSALClientHelper.AuthResult.ExpiresOn.DateTime.ToLocalTime() <= DateTime.Now) return;
            }

            try
            {
                IsRefreshing = true;
                IsBusy = true;

                // Built in a local collection so the bound property changes only once, after every
                // question is complete.
                var myQuestions = new ObservableCollection<ClientSurveyQuestion>();
                List<SurveyQuestionDto> myQuestionData = await apiService.SurveyEndpoint.GetMySurveyQuestions();
                foreach (var question in myQuestionData)
                {
                    // SurveyTimeForSorting is the local valid-from time when one is set, otherwise
                    // the local creation time. A question created early but valid from a later
                    // time therefore sorts by that later time.
                    var surveyQuestion = new ClientSurveyQuestion()
                    {
                        Id = question.Id,
                        AnswerOptions = question.AnswerOptions,
                        Question = question.Question,
                        QuestionCreatedUtc = question.QuestionCreatedUtc,
                        QuestionValidUntilUtc = question.QuestionValidUntilUtc,
                        QuestionValidFromUtc = question.QuestionValidFromUtc,
                        SurveyTimeForSorting = question.QuestionValidFromUtc.HasValue ? question.QuestionValidFromUtc.Value.ToLocalTime() : question.QuestionCreatedUtc.ToLocalTime(),
                        Title = question.Title,
                        Comment = question.Comment,
                        Type = question.Type,
                        Critical = question.Critical,
                        QuantityAnswers = question.QuantityAnswers,
                        SurveyWorkCallAdditionalInformation = question.SurveyWorkCallAdditionalInformation,
                        Attachments = question.Attachments,
                    };
                    // Gives each attachment a link back to its owning question.
                    foreach (var attachment in surveyQuestion.Attachments)
                    {
                        attachment.SurveyQuestion = surveyQuestion;
                    }

                    // Each question's answer and answer-count requests run at the same time.
                    // Questions themselves are handled one after another, so N questions take N
                    // rounds of two parallel calls.
                    List<Task> taskList = new List<Task>();
                    taskList.Add(apiService.SurveyEndpoint.GetMySurveyAnswer(question.Id));
                    taskList.Add(apiService.SurveyEndpoint.GetSurveyAnswerNumbers(question.Id));

                    await Task.WhenAll(taskList);
                    // In a List<Task> the results are told apart only by runtime type:
                    // Task<List<SurveyAnswer>> for answers, Task<List<SurveyAnswerNumbersDto>> for
                    // counts. A task of any other type is skipped.
                    foreach (Task resultTask in taskList)
                    {
                        if (resultTask is Task<List<SurveyAnswer>>)
                        {
                            var subResult = (Task<List<SurveyAnswer>>)resultTask;
                            var answers = subResult.Result;
                            surveyQuestion.Answers = answers;
                            if (answers != null)
                            {
                                // The first returned answer is treated as the user's own, which
                                // AnswerButtonClicked later uses to decide between update and
                                // insert.
                                surveyQuestion.MyAnswer = answers.FirstOrDefault();
                                if (surveyQuestion.MyAnswer != null)
                                {
                                    //Have to get answer type from OptionsList to bind answers to answer options in UI
                                    var answerType = surveyQuestion.AnswerOptionItemsList.Where(ao => ao.Answer == surveyQuestion.MyAnswer.Answer).FirstOrDefault();
                                    if (answerType != null)
                                    {
                                        // Marks the option matching the stored answer text, so the
                                        // UI shows the user's earlier choice.
                                        answerType.IsSelected = true;
                                    }
                                }

                                // The check is redone in both branches. Answers come first in
                                // taskList and the loop follows that order, so the check assigned
                                // in the counts branch sees both answers and counts.
                                var checker = new WorkCallAnswerCheck();
                                checker.CheckWorkCall(surveyQuestion);
                                surveyQuestion.AnswerCheck = checker;
                            }
                        }
                        else if (resultTask is Task<List<SurveyAnswerNumbersDto>>)
                        {
                            var subResult = (Task<List<SurveyAnswerNumbersDto>>)resultTask;
                            var answerNumbers = subResult.Result;
                            surveyQuestion.AnswerNumbers = answerNumbers;
                            var checker = new WorkCallAnswerCheck();
                            checker.CheckWorkCall(surveyQuestion);
                            surveyQuestion.AnswerCheck = checker;
                        }
                    }

                    myQuestions.Add(surveyQuestion);
                }

                // The newest survey time comes first.
                this.MyQuestions = new ObservableCollection<ClientSurveyQuestion>(myQuestions.OrderByDescending(q => q.SurveyTimeForSorting));
            }
            catch (HttpRequestException ex) when (ex.StatusCode == HttpStatusCode.BadGateway)
            {
                // Only a bad gateway, a closed socket or a cancelled task marks the API as
                // disconnected. RefreshData then returns early until something else sets
                // IsConnected back. Other errors are logged below.
                if (ex.StatusCode == HttpStatusCode.BadGateway)
                {
                    this.apiService.IsConnected = false;
                }
            }
            catch (WebException webEx) when (webEx.Message.Contains("Socket closed"))
            {
                if (webEx.Message.Contains("Socket closed"))
                {
                    this.apiService.IsConnected = false;
                }
            }
            catch (TaskCanceledException)
            {
                this.apiService.IsConnected = false;
            }
            catch (Exception ex)
            {
                await App.LogException(ex, "Error!", "Refreshing surveys failed", "OK");
            }
            finally
            {
                // Set even after a failed refresh, so the timer waits a full poll interval before
                // trying again.
                dtDataLastUpdated = DateTime.Now;
                IsBusy = false;
                IsRefreshing = false;
            }
        }

        /// <summary>
        /// Downloads the attachment by id and writes it to the app data folder under the name the
        /// server returns. An existing file of that name is overwritten. Then it shows the saved
        /// path and opens the file with the system launcher. SaveAttachment later reuses this copy.
        /// </summary>
        [RelayCommand]
        private async Task DownloadAttachment(SurveyAttachment attachment)
        {
            if (attachment == null) return;
            try
            {
                IsBusy = true;
                var surveyAttachment = await apiService.SurveyEndpoint.GetSurveyAttachment(attachment.Id);

                var fileBytes = surveyAttachment.Data;
                var localStoragePath = FileSystem.AppDataDirectory;

                // The server-supplied name passes through GetAttachmentPath, so a name containing
                // directory parts cannot place the file outside the app data folder.
                string filePath = GetAttachmentPath(localStoragePath, surveyAttachment.Name);
                File.WriteAllBytes(filePath, fileBytes);
                await Toast.Make(string.Format(Strings.FileSaved, filePath), ToastDuration.Short, 14).Show();

                var title = Strings.FileOpen;
                await Launcher.Default.OpenAsync(new OpenFileRequest(title, new ReadOnlyFile(filePath)));
            }
            catch (FileSaveException saveFileEx)
            {
                // A FileSaveException whose message starts with "Operation cancelled" is not
                // logged; any other is.
                if (!saveFileEx.Message.StartsWith("Operation cancelled"))
                {
                    await App.LogException(saveFileEx, $"Error saving attachment id {attachment.Id}, SurveyQuestionId: {attachment.SurveyQuestionId}","", "OK");
                }
            }
            catch (Exception ex)
            {
                await App.LogException(ex, $"Error downloading attachment id {attachment.Id}, SurveyQuestionId: {attachment.SurveyQuestionId}","", "OK");
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Reuses the copy in app data when a file with the attachment's name exists, otherwise
        /// downloads the bytes. The user then picks the target location through the file saver.
        /// </summary>
        [RelayCommand]
        private async Task SaveAttachment(SurveyAttachment attachment)
        {
            if (attachment == null) return;

            try
            {
                IsBusy = true;
                var localStoragePath = FileSystem.AppDataDirectory;
                var filepath = GetAttachmentPath(localStoragePath, attachment.Name);

                byte[] fileBytes = null;

                // Looked up by file name alone, the same key DownloadAttachment writes under.
                if (File.Exists(filepath))
                {
                    fileBytes = File.ReadAllBytes(filepath);
                }
                else
                {
                    var surveyAttachment = await apiService.SurveyEndpoint.GetSurveyAttachment(attachment.Id);
                    fileBytes = surveyAttachment.Data;
                }

                using var cancellationTokenSource = new CancellationTokenSource();
                var cancellationToken = cancellationTokenSource.Token;

                using (var stream = new MemoryStream(fileBytes))
                {
                    var result = await _fileSaver.SaveAsync(attachment.Name, stream, cancellationToken);
                    // Throws when saving fails, and the general catch below logs it. Cancellation
                    // surfaces as TaskCanceledException or a cancelled FileSaveException and is
                    // not logged.
                    result.EnsureSuccess();
                }
            }
            catch (TaskCanceledException)
            {
                //TaskCanceledException is not an error. It always occures when user is pressing SAVE button
            }
            catch (FileSaveException saveFileEx) when (saveFileEx.Message.StartsWith("Operation cancelled"))
            {
                // Cancelling the save dialog is not an error either.
            }
            catch (Exception ex)
            {
                await App.LogException(ex, "Error", "", "OK");
            }
            finally
            {
                IsBusy = false;
            }
        }
        #endregion COMMANDS

        /// <summary>
        /// Path.GetFileName drops any directory parts, and the base gets exactly one trailing
        /// separator. Example: base "/data/app" and name "docs/r.pdf" give "/data/app/r.pdf". The
        /// name ".." resolves to "/data", which fails the prefix check. A null name resolves to the
        /// base itself and fails the length check; both throw UnauthorizedAccessException.
        /// </summary>
        private static string GetAttachmentPath(string baseFolder, string name)
        {
            var fullBase = Path.GetFullPath(baseFolder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            var fullPath = Path.GetFullPath(Path.Combine(fullBase, Path.GetFileName(name ?? string.Empty)));
            // Ordinal comparison keeps the prefix check exact and case-sensitive.
            if (!fullPath.StartsWith(fullBase, StringComparison.Ordinal) || fullPath.Length == fullBase.Length)
            {
                throw new UnauthorizedAccessException($"Invalid attachment file name: {name}");
            }
            return fullPath;
        }
    }
}
