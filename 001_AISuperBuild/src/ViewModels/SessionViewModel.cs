/*
 * Keeps the list of chat sessions, with date headers interleaved, and tracks which session is
 * current. LoadHistoryAsync fetches sessions, buckets them by age under headers, and always ends
 * by selecting or creating an empty session. Delete changes the list only after a successful
 * server call. Rename reverts the name when the server call fails. Each listed session's messages
 * are watched so the rename command re-evaluates when an assistant reply arrives.
 */
using AISuperBuild.Commands;
using AISuperBuild.Models;
using AISuperBuild.Models.Session;
using AISuperBuild.Services.ClientService;
using AISuperBuild.Services.Dialog;
using AISuperBuild.ViewModels.Dialogs;
using Google.Protobuf;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace AISuperBuild.ViewModels
{
    public class SessionViewModel : BaseViewModel
    {
        private readonly IClient _clientService;
        private readonly IDialogService _dialogService;
        /// <summary>
        /// Raised only when CreateNewSession reuses an existing empty session. Creating a fresh
        /// session is signalled through CurrentSessionChanged alone.
        /// </summary>
        public event Action<ChatSession>? NewSessionCreated;

        public ObservableCollection<ISessionItem> SessionListItems
        {
            get => _sessionItems;
            set => SetProperty(ref _sessionItems, value);
        }

        private ObservableCollection<ISessionItem> _sessionItems = new ObservableCollection<ISessionItem>();

        private bool _isLoading;
        public bool IsLoading
        {
            get => _isLoading;
            set => SetProperty(ref _isLoading, value);
        }

        /// <summary>
        /// Raised from the CurrentSession setter only when SetProperty reports a change, so
        /// assigning the same session again raises nothing.
        /// </summary>
        public event Action<ChatSession?>? CurrentSessionChanged;

        private ChatSession _currentSession;
        public ChatSession CurrentSession
        {
            get => _currentSession;
            set
            {
                if (SetProperty(ref _currentSession, value))
                {
                    CurrentSessionChanged?.Invoke(value);
                }
            }
        }

        public ICommand CreateNewSessionCommand { get; }
        public ICommand DeleteSessionCommand { get; }
        public ICommand RenameSessionCommand { get; }

        public SessionViewModel(IClient clientService, IDialogService dialogService)
        {
            _clientService = clientService;
            _dialogService = dialogService;

            CreateNewSessionCommand = new RelayCommand(_ => CreateNewSession());

            // The parameter is cast with as, so anything that is not a ChatSession becomes null.
            // The can-execute check rejects null, and DeleteSession ignores it.
            DeleteSessionCommand = new RelayCommand(
                async (param) => await DeleteSession(param as ChatSession),
                (param) => CanDeleteSession(param as ChatSession)
            );

            RenameSessionCommand = new RelayCommand(
                async (param) => await RenameSession(param as ChatSession),
                (param) => CanRenameSession(param as ChatSession)
            );
        }

        /// <summary>
        /// Handlers are detached before Clear so dropped sessions no longer call back here. If the
        /// fetch fails, an error box is shown and the list holds only the session added in finally.
        /// </summary>
        public async Task LoadHistoryAsync()
        {
            IsLoading = true;
            foreach (var session in SessionListItems.OfType<ChatSession>())
            {
                UnsubscribeFromSessionEvents(session);
            }
            SessionListItems.Clear();
            try
            {
                var sessions = await _clientService.GetChatHistoryAsync();
                var groupedList = GenerateGroupedSessionList(sessions);

                foreach (var item in groupedList)
                {
                    if (item is ChatSession session)
                    {
                        SubscribeToSessionEvents(session);
                    }
                    SessionListItems.Add(item);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Unable to load history.\n\nError details: {ex.Message}", "Load Failed", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // Runs on success and failure alike, so every load ends with an empty current
                // session, either reused or new.
                CreateNewSession();
                // Only the rename command re-queries its can-execute state, through the dispatcher
                // so this happens on the UI thread.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    (RenameSessionCommand as RelayCommand)?.RaiseCanExecuteChanged();
                });
                IsLoading = false;
            }
        }

        private void CreateNewSession()
        {
            // Takes the session with the highest Id and reuses it if it has zero messages. A null
            // Messages makes the comparison false, so a new session is created instead.
            var lastSession = SessionListItems.OfType<ChatSession>().OrderByDescending(s => s.Id).FirstOrDefault();
            if (lastSession != null && lastSession.Messages?.Count <= 0)
            {
                CurrentSession = lastSession;
                NewSessionCreated?.Invoke(CurrentSession);
                return;
            }
            // The new Id is one above the largest existing Id, or 1 when none exist; for Ids 3 and
            // 7 the new session gets 8.
            var newSession = new ChatSession((SessionListItems.OfType<ChatSession>().Max(s => (int?)s.Id) ?? 0) + 1, "Chat name");
            // Found by exact title, matching the text GenerateGroupedSessionList uses. If absent,
            // a Today header is put at the very top.
            var todayHeader = SessionListItems.OfType<ChatSessionHeader>().FirstOrDefault(h => h.Title == "Today");
            if (todayHeader == null)
            {
                todayHeader = new ChatSessionHeader("Today");
                SessionListItems.Insert(0, todayHeader);
            }
            // The new session goes directly below the Today header, as the first entry of that
            // group.
            int headerIndex = SessionListItems.IndexOf(todayHeader);
            SessionListItems.Insert(headerIndex + 1, newSession);
            SubscribeToSessionEvents(newSession);
            CurrentSession = newSession;
        }

        /// <summary>
        /// Asks for confirmation, removes the session on the server, then fixes the list and
        /// reselects if the deleted session was current.
        /// </summary>
        private async Task DeleteSession(ChatSession sessionToDelete)
        {
            if (sessionToDelete == null) return;

            var confirm = await _dialogService.ShowDialogAsync<WarningDialogViewModel, bool>(viewModel =>
            {
                viewModel.Title = "Delete Conversation";
                viewModel.Message = "This will delete ";
                viewModel.MessageHighlight = $"\"{sessionToDelete.Name}\".";
                viewModel.PrimaryButtonText = "Delete";
            });
            if (!confirm) return;

            // Ids of 0 or less are not sent to the server for removal. A failed removal is
            // reported and the session stays in the list.
            if (sessionToDelete.Id > 0)
            {
                try
                {
                    await _clientService.RemoveSessionAsync(sessionToDelete.Id);
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"An error occurred while deleting the session.\n\nError details: {ex.Message}", "Delete Failed", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
            }

            // The position is counted among sessions only, ignoring headers, so it can pick the
            // replacement after removal.
            bool wasCurrentSession = (CurrentSession == sessionToDelete);
            int deletedSessionIndex = -1;
            if (wasCurrentSession)
            {
                deletedSessionIndex = SessionListItems.OfType<ChatSession>().ToList().IndexOf(sessionToDelete);
            }

            // Unsubscribe before removing from the collection
            UnsubscribeFromSessionEvents(sessionToDelete);

            // The index is read before Remove so the neighbours of the gap can be inspected
            // afterwards.
            int itemIndex = SessionListItems.IndexOf(sessionToDelete);
            SessionListItems.Remove(sessionToDelete);

            // A header left without sessions is dropped. For [Today, A, Previous 7 days, B],
            // deleting A puts Today next to another header, so Today is removed. The same happens
            // when the gap is at the end of the list.
            if (itemIndex > 0)
            {
                if (SessionListItems[itemIndex - 1] is ChatSessionHeader precedingHeader)
                {
                    if (SessionListItems.Count <= itemIndex || SessionListItems[itemIndex] is ChatSessionHeader)
                    {
                        SessionListItems.Remove(precedingHeader);
                    }
                }
            }

            if (wasCurrentSession)
            {
                var remainingSessions = SessionListItems.OfType<ChatSession>().ToList();
                if (remainingSessions.Any())
                {
                    // Keeps the same position if possible, otherwise the last session. Deleting
                    // the third of three gives min(2, 1) = 1. With none left, a fresh session is
                    // created.
                    int newIndex = Math.Min(deletedSessionIndex, remainingSessions.Count - 1);
                    CurrentSession = remainingSessions[newIndex];
                }
                else
                {
                    CreateNewSession();
                }
            }
        }

        /// <summary>
        /// Allowed only when the session holds a message whose role is assistant, compared ignoring
        /// case.
        /// </summary>
        private bool CanDeleteSession(ChatSession sessionToRename)
        {
            if (sessionToRename == null) return false;
            return sessionToRename.Messages.Any(m => string.Equals(m.Role, "assistant", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Opens an editor prefilled with the current name. A null result or an unchanged name does
        /// nothing.
        /// </summary>
        private async Task RenameSession(ChatSession sessionToRename)
        {
            if (sessionToRename == null) return;

            string originalName = sessionToRename.Name;
            string newName = await _dialogService.ShowDialogAsync<EditorDialogViewModel, string>(vm =>
            {
                vm.Title = "Rename";
                vm.InputText = originalName;
                vm.ConfirmButtonText = "Save";
            });

            if (newName != null && newName != sessionToRename.Name)
            {
                // The name changes before the server call and is restored if the server reports
                // failure or the call throws.
                sessionToRename.Name = newName;

                try
                {
                    var result = await _clientService.SetSessionNameAsync(sessionToRename.Id, newName);

                    if (!result.Success)
                    {
                        sessionToRename.Name = originalName;
                        MessageBox.Show("Unable to rename session on the server.", "Rename Failed", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
                catch (Exception ex)
                {
                    sessionToRename.Name = originalName;
                    MessageBox.Show($"An error occurred while renaming the session.\n\nError details: {ex.Message}", "Rename Failed", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        private bool CanRenameSession(ChatSession sessionToRename)
        {
            if (sessionToRename == null) return false;
            return sessionToRename.Messages.Any(m => string.Equals(m.Role, "assistant", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Subscribes only when the messages raise change events. Each += adds another handler, so
        /// every subscribe needs a matching unsubscribe.
        /// </summary>
        private void SubscribeToSessionEvents(ChatSession session)
        {
            if (session.Messages is INotifyCollectionChanged observableMessages)
            {
                observableMessages.CollectionChanged += OnSessionMessagesChanged;
            }
        }

        private void UnsubscribeFromSessionEvents(ChatSession session)
        {
            if (session.Messages is INotifyCollectionChanged observableMessages)
            {
                observableMessages.CollectionChanged -= OnSessionMessagesChanged;
            }
        }

        /// <summary>
        /// Reacts only to additions. The role check here is case-sensitive, unlike the can-execute
        /// checks. A match raises the rename command's can-execute change on the UI thread.
        /// </summary>
        private void OnSessionMessagesChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.Action == NotifyCollectionChangedAction.Add && e.NewItems != null)
            {
                bool newAiMessage = false;
                foreach (var item in e.NewItems)
                {
                    if (item is ChatMessage message && message.Role == "assistant")
                    {
                        newAiMessage = true;
                        break;
                    }
                }

                if (newAiMessage)
                {
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        (RenameSessionCommand as RelayCommand)?.RaiseCanExecuteChanged();
                    });
                }
            }
        }

        /// <summary>
        /// Buckets sessions by calendar date relative to today, newest first, with a header before
        /// each non-empty bucket. An empty input gives an empty list.
        /// </summary>
        private List<ISessionItem> GenerateGroupedSessionList(List<ChatSession> sessions)
        {
            var groupedList = new List<ISessionItem>();
            if (!sessions.Any()) return groupedList;

            var now = DateTime.Now;
            var today = now.Date;
            var sevenDaysAgo = today.AddDays(-7);
            var thirtyDaysAgo = today.AddDays(-30);

            var todaySessions = sessions.Where(s => s.Timestamp.Date == today).OrderByDescending(s => s.Timestamp);
            // Covers yesterday back to seven days before today. A session seven days old lands
            // here, and one eight days old in the 30-day bucket.
            var last7DaysSessions = sessions.Where(s => s.Timestamp.Date < today && s.Timestamp.Date >= sevenDaysAgo).OrderByDescending(s => s.Timestamp);
            var last30DaysSessions = sessions.Where(s => s.Timestamp.Date < sevenDaysAgo && s.Timestamp.Date >= thirtyDaysAgo).OrderByDescending(s => s.Timestamp);
            // Sessions older than thirty days are grouped by year and month, newest first.
            // Timestamps after today match no bucket and are left out.
            var archivedSessions = sessions.Where(s => s.Timestamp.Date < thirtyDaysAgo)
                .GroupBy(s => new { s.Timestamp.Year, s.Timestamp.Month })
                .OrderByDescending(g => g.Key.Year).ThenByDescending(g => g.Key.Month);

            if (todaySessions.Any())
            {
                groupedList.Add(new ChatSessionHeader("Today"));
                groupedList.AddRange(todaySessions);
            }
            if (last7DaysSessions.Any())
            {
                groupedList.Add(new ChatSessionHeader("Previous 7 days"));
                groupedList.AddRange(last7DaysSessions);
            }
            if (last30DaysSessions.Any())
            {
                groupedList.Add(new ChatSessionHeader("Previous 30 days"));
                groupedList.AddRange(last30DaysSessions);
            }
            foreach (var group in archivedSessions)
            {
                // Shows the year, a dot, then the month padded to two digits, so month 3 prints as
                // 03.
                groupedList.Add(new ChatSessionHeader($"{group.Key.Year}.{group.Key.Month:D2}"));
                groupedList.AddRange(group.OrderByDescending(s => s.Timestamp));
            }
            return groupedList;
        }
    }
}
