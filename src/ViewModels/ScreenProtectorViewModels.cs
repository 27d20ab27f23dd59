/*
 * Lets the user browse and edit groups of device models that share one screen protector, each
 * group keyed by a code such as "P013". The view model owns its own compatibility service, re-runs
 * the search whenever SearchTerm changes, and rebuilds Results as display rows. The edit form
 * works through EditCode, EditModels and IsEditing. Saving or deleting calls the service, then
 * refreshes the totals and the result list in that order, so the rows reflect the change.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using PelraLio.Services;

namespace PelraLio.ViewModels
{
    /// <summary>
    /// Reset returns to the list view; clearing SearchTerm refreshes the results through the
    /// SearchTerm subscription.
    /// </summary>
    public class ScreenProtectorViewModel : ViewModelBase, IResettableView
    {
        private readonly ScreenProtectorCompatService _service;

        /// <summary>
        /// Each change re-runs DoSearch through the subscription in the constructor.
        /// </summary>
        [Reactive] public string SearchTerm { get; set; } = string.Empty;
        [Reactive] public string StatusMessage { get; set; } = string.Empty;
        [Reactive] public int GroupCount { get; set; }
        [Reactive] public int ModelCount { get; set; }
        /// <summary>
        /// Set by starting a new group or an edit; cleared by a successful save, by cancel or by
        /// reset.
        /// </summary>
        [Reactive] public bool IsEditing { get; set; }
        [Reactive] public string EditCode { get; set; } = string.Empty;
        [Reactive] public string EditModels { get; set; } = string.Empty;
        /// <summary>
        /// Filled only by save validation and emptied whenever the form opens.
        /// </summary>
        [Reactive] public string EditError { get; set; } = string.Empty;

        /// <summary>
        /// Emptied and refilled in full by every DoSearch call.
        /// </summary>
        public ObservableCollection<ScreenProtectorGroupVm> Results { get; } = new();

        public ReactiveCommand<Unit, Unit> SearchCommand     { get; }
        public ReactiveCommand<Unit, Unit> ClearCommand      { get; }
        public ReactiveCommand<Unit, Unit> NewGroupCommand   { get; }
        public ReactiveCommand<Unit, Unit> SaveGroupCommand  { get; }
        public ReactiveCommand<Unit, Unit> CancelEditCommand { get; }
        /// <summary>
        /// Both commands take the group code as their parameter.
        /// </summary>
        public ReactiveCommand<string, Unit> DeleteGroupCommand { get; }
        public ReactiveCommand<string, Unit> EditGroupCommand   { get; }

        public ScreenProtectorViewModel()
        {
            _service = new ScreenProtectorCompatService();
            SearchCommand     = ReactiveCommand.Create(DoSearch);
            ClearCommand      = ReactiveCommand.Create(DoClear);
            NewGroupCommand   = ReactiveCommand.Create(StartNewGroup);
            SaveGroupCommand  = ReactiveCommand.Create(DoSaveGroup);
            CancelEditCommand = ReactiveCommand.Create(() => { IsEditing = false; });
            DeleteGroupCommand = ReactiveCommand.Create<string>(DoDeleteGroup);
            EditGroupCommand   = ReactiveCommand.Create<string>(DoEditGroup);

            // WhenAnyValue also emits the current value when subscribed, so a search already runs
            // here before the explicit call below.
            this.WhenAnyValue(x => x.SearchTerm)
                .Subscribe(_ => DoSearch());
            UpdateCounts();
            DoSearch();
        }

        public void ResetToList()
        {
            IsEditing = false;
            SearchTerm = string.Empty;
        }

        private void DoSearch()
        {
            // Cleared first so each search replaces the rows rather than appending to them.
            Results.Clear();
            var groups = _service.Search(SearchTerm);
            foreach (var g in groups)
            {
                // Null for a blank term, which leaves IsMatch false on every row; otherwise a
                // trimmed term like " a52" still flags "Galaxy A52" with a case-insensitive match.
                var highlight = string.IsNullOrWhiteSpace(SearchTerm) ? null : SearchTerm.Trim();
                Results.Add(new ScreenProtectorGroupVm
                {
                    Code       = g.Code,
                    Models     = string.Join(" • ", g.Models),
                    ModelCount = g.Models.Count,
                    IsMatch    = highlight != null && g.Models.Any(m =>
                                    m.Contains(highlight, StringComparison.OrdinalIgnoreCase))
                });
            }
            // The no-results message appears only when a real term finds nothing; a blank term
            // with no groups still shows the count, "0 grupo(s)".
            StatusMessage = Results.Count == 0 && !string.IsNullOrWhiteSpace(SearchTerm)
                ? $"Nenhum resultado para \"{SearchTerm}\""
                : $"{Results.Count} grupo(s) encontrado(s)";
        }

        /// <summary>
        /// Only the term is cleared; the subscription then reloads the full list.
        /// </summary>
        private void DoClear()
        {
            SearchTerm = string.Empty;
        }

        private void StartNewGroup()
        {
            // Proposes the next code from the current count, e.g. 12 groups gives "P013", or the
            // first one after it that no group has, since a deleted group leaves a gap.
            var next = _service.GroupCount + 1;
            while (_service.AllGroups.Any(g => g.Code == $"P{next:D3}")) next++;
            EditCode = $"P{next:D3}";
            EditModels = string.Empty;
            EditError = string.Empty;
            IsEditing = true;
        }

        private void DoSaveGroup()
        {
            // Splits on newline, comma or semicolon, trims (which also drops a '\r' left by CRLF),
            // and removes case-insensitive duplicates keeping the first, so "A52, a52;\nA72"
            // becomes ["A52", "A72"].
            var models = EditModels.Split(new[] { '\n', ',', ';' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(m => m.Trim())
                .Where(m => m.Length > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            // The check runs after deduplication, so "A52, a52" fails; the form stays open and
            // nothing is stored.
            if (models.Count < 2)
            {
                EditError = "Informe pelo menos 2 modelos compatíveis.";
                return;
            }

            // An existing code means the group is updated in place; a new proposed code adds a new
            // group.
            if (_service.AllGroups.FirstOrDefault(g => g.Code == EditCode) != null)
            {
                _service.UpdateGroup(EditCode, models);
            }
            else
            {
                _service.AddGroup(new ScreenProtectorGroup { Code = EditCode, Models = models });
            }

            // The form closes only after the store succeeds, then totals and results are
            // refreshed.
            IsEditing = false;
            UpdateCounts();
            DoSearch();
        }

        private void DoDeleteGroup(string code)
        {
            // The removed code becomes a gap that StartNewGroup skips past when proposing codes.
            _service.RemoveGroup(code);
            UpdateCounts();
            DoSearch();
        }

        private void DoEditGroup(string code)
        {
            var group = _service.AllGroups.FirstOrDefault(g => g.Code == code);
            // An unknown code leaves the form closed and the current edit fields unchanged.
            if (group == null) return;
            EditCode = group.Code;
            // One model per line, which the newline split in DoSaveGroup reads back as the same
            // list.
            EditModels = string.Join("\n", group.Models);
            EditError = string.Empty;
            IsEditing = true;
        }

        private void UpdateCounts()
        {
            GroupCount = _service.GroupCount;
            ModelCount = _service.ModelCount;
        }
    }

    /// <summary>
    /// Holds one result row: the group's models joined with " • ", their count, and whether any
    /// model contains the current search term.
    /// </summary>
    public class ScreenProtectorGroupVm : ViewModelBase
    {
        [Reactive] public string Code { get; set; } = string.Empty;
        [Reactive] public string Models { get; set; } = string.Empty;
        [Reactive] public int    ModelCount { get; set; }
        [Reactive] public bool   IsMatch { get; set; }
    }
}
