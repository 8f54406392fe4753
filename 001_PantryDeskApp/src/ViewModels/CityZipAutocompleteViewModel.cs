/*
 * Keeps a city text box, its ZIP and state fields, a filtered suggestion list and a typo hint in
 * sync for the views that bind to it. City/ZIP pairs load once into memory at construction. Typing
 * in CityText flows through a 200 ms throttle into UpdateSuggestionsAndTypo, which rebuilds
 * CitySuggestions, decides whether the list is visible and asks CityTypoHelper for a correction.
 * Picking a suggestion or accepting the typo hint writes the city, fills ZipText from the first
 * matching pair and closes the list. Callers can also set fields directly with SetFromHousehold or
 * ApplyCanonicalLocation.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using PantryDeskCore.Helpers;
using PantryDeskCore.Services;
using ReactiveUI;

namespace PantryDeskApp.ViewModels
{
    /// <summary>Reusable city + ZIP autocomplete (check-in, household add/edit). Uses internal substring matching, not Windows AutoSuggest.</summary>
    public sealed class CityZipAutocompleteViewModel : ReactiveObject
    {
        /// <summary>
        /// Snapshot of every city/ZIP pair from CitySuggestionService. The same city can appear
        /// more than once, so lookups either de-duplicate or take the first match.
        /// </summary>
        private readonly IReadOnlyList<(string City, string Zip)> _cityZipPairs;

        public CityZipAutocompleteViewModel()
        {
            _cityZipPairs = CitySuggestionService.GetSuggestions()
                .Select(s => (s.City, s.Zip))
                .ToList();
            CitySuggestions = new ObservableCollection<string>();
            SelectSuggestionCommand = ReactiveCommand.Create<string>(SelectSuggestion);
            AcceptTypoCommand = ReactiveCommand.Create(AcceptTypo);

            // WhenAnyValue also emits the current value on subscribe. Throttle only passes a value
            // after 200 ms with no new keystroke, so typing "Spok" quickly triggers one rebuild
            // rather than four.
            this.WhenAnyValue(x => x.CityText)
                .Throttle(TimeSpan.FromMilliseconds(200))
                .ObserveOn(RxSchedulers.MainThreadScheduler)
                .Subscribe(UpdateSuggestionsAndTypo);

            // Handles a pick from the bound list. SelectedSuggestion is then reset to null so that
            // choosing the same city again is still a change; RaiseAndSetIfChanged only notifies
            // when the value differs.
            this.WhenAnyValue(x => x.SelectedSuggestion)
                .Where(city => !string.IsNullOrEmpty(city))
                .ObserveOn(RxSchedulers.MainThreadScheduler)
                .Subscribe(city =>
                {
                    if (_suppressSelectedSuggestionHandler)
                        return;
                    _blurHide.CancelPendingHide();
                    SelectSuggestion(city!);
                    _suppressSelectedSuggestionHandler = true;
                    SelectedSuggestion = null;
                    _suppressSelectedSuggestionHandler = false;
                });

            // _stateText starts empty, so every new instance begins with "WA".
            if (string.IsNullOrWhiteSpace(StateText))
                StateText = "WA";
        }

        /// <summary>
        /// Null whenever there is no correction to offer. AcceptTypo does nothing while it is null
        /// or empty.
        /// </summary>
        private string _typoSuggestion;
        private bool _suggestionsVisible;
        private string? _selectedSuggestion;
        /// <summary>
        /// Set while the code itself clears SelectedSuggestion, so the selection handler returns
        /// early instead of treating the reset as a pick.
        /// </summary>
        private bool _suppressSelectedSuggestionHandler;
        /// <summary>
        /// While this is true, UpdateSuggestionsAndTypo returns immediately without touching the
        /// list or the typo hint.
        /// </summary>
        private bool _applyingCanonical;
        private string _cityText = string.Empty;
        private string _zipText = string.Empty;
        private string _stateText = string.Empty;
        private readonly AutocompleteBlurHideScheduler _blurHide = new AutocompleteBlurHideScheduler();

        public string CityText
        {
            get => _cityText;
            set => this.RaiseAndSetIfChanged(ref _cityText, value);
        }

        public string ZipText
        {
            get => _zipText;
            set => this.RaiseAndSetIfChanged(ref _zipText, value);
        }

        public string StateText
        {
            get => _stateText;
            set => this.RaiseAndSetIfChanged(ref _stateText, value);
        }

        public ObservableCollection<string> CitySuggestions { get; }

        public string? SelectedSuggestion
        {
            get => _selectedSuggestion;
            set => this.RaiseAndSetIfChanged(ref _selectedSuggestion, value);
        }

        public bool SuggestionsVisible
        {
            get => _suggestionsVisible;
            private set => this.RaiseAndSetIfChanged(ref _suggestionsVisible, value);
        }

        public string TypoSuggestion
        {
            get => _typoSuggestion;
            private set => this.RaiseAndSetIfChanged(ref _typoSuggestion, value);
        }

        public ReactiveCommand<string, Unit> SelectSuggestionCommand { get; }

        public ReactiveCommand<System.Reactive.Unit, System.Reactive.Unit> AcceptTypoCommand { get; }

        /// <summary>
        /// The hide goes through _blurHide rather than being immediate. SelectSuggestion and the
        /// selection handler cancel a pending hide, so a pick made after the blur is still applied.
        /// </summary>
        public void HideSuggestionsOnBlur() =>
            _blurHide.ScheduleHide(() => SuggestionsVisible = false);

        /// <summary>
        /// Calls UpdateSuggestionsAndTypo directly rather than waiting for the throttle, so the
        /// list and typo hint reflect the loaded city straight away. A null zip becomes empty.
        /// </summary>
        public void SetFromHousehold(string? city, string? zip)
        {
            CityText = AddressHelper.ToDisplayTitleCase(city);
            ZipText = zip ?? string.Empty;
            UpdateSuggestionsAndTypo(CityText);
        }

        /// <summary>Programmatic address fill (e.g. ZIP only). Clears picker state; does not auto-fill ZIP from city.</summary>
        public void ApplyCanonicalLocation(string? city, string? state, string? zip)
        {
            _applyingCanonical = true;
            try
            {
                CityText = city ?? string.Empty;
                // A blank state falls back to "WA"; any other value is normalised by
                // AddressHelper.ToDisplayState.
                StateText = string.IsNullOrWhiteSpace(state) ? "WA" : AddressHelper.ToDisplayState(state);
                ZipText = zip ?? string.Empty;
                ClearSelectedSuggestion();
                CitySuggestions.Clear();
                SuggestionsVisible = false;
                TypoSuggestion = null;
            }
            finally
            {
                _applyingCanonical = false;
            }
        }

        private void SelectSuggestion(string city)
        {
            _blurHide.CancelPendingHide();
            // The state is forced to "WA" after a pick. AcceptTypo does not touch the state.
            CityText = city;
            AutofillZip(city);
            StateText = "WA";
            ClearSelectedSuggestion();
            CitySuggestions.Clear();
            SuggestionsVisible = false;
            TypoSuggestion = null;
        }

        /// <summary>
        /// Returns early when there is nothing to clear, so no change notification is raised for an
        /// already-null selection.
        /// </summary>
        private void ClearSelectedSuggestion()
        {
            if (SelectedSuggestion == null)
                return;
            _suppressSelectedSuggestionHandler = true;
            SelectedSuggestion = null;
            _suppressSelectedSuggestionHandler = false;
        }

        private void AcceptTypo()
        {
            if (string.IsNullOrEmpty(TypoSuggestion))
                return;
            CityText = TypoSuggestion;
            AutofillZip(TypoSuggestion);
            TypoSuggestion = null;
            CitySuggestions.Clear();
            SuggestionsVisible = false;
        }

        private void UpdateSuggestionsAndTypo(string cityInput)
        {
            if (_applyingCanonical)
                return;

            // The input is trimmed, so " ton " and "ton" filter the same way.
            var term = (cityInput ?? "").Trim();
            ClearSelectedSuggestion();
            CitySuggestions.Clear();

            if (!string.IsNullOrEmpty(term))
            {
                var max = 12;
                // Case-insensitive substring match, with duplicates removed ignoring case and at
                // most 12 kept in source order. For example, "ton" matches every city whose name
                // contains "ton" anywhere, not only at the start.
                foreach (var city in _cityZipPairs
                    .Select(p => p.City)
                    .Where(c => c.Contains(term, StringComparison.OrdinalIgnoreCase))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .Take(max))
                {
                    CitySuggestions.Add(city);
                }
            }

            UpdateSuggestionsVisible(term);

            // Runs even for an empty term. Only a result with hasTypo true becomes a visible hint;
            // otherwise the hint is cleared.
            var (hasTypo, suggestion) = CityTypoHelper.GetTypoSuggestion(term);
            TypoSuggestion = hasTypo ? suggestion : null;
        }

        /// <summary>
        /// The list is shown only when the trimmed term is non-blank, at least one city matched,
        /// and AutocompleteSuggestionsVisibility.ShouldHideOnTerminalExactMatch returns false for
        /// this term and list.
        /// </summary>
        private void UpdateSuggestionsVisible(string term)
        {
            if (string.IsNullOrWhiteSpace(term))
            {
                SuggestionsVisible = false;
                return;
            }

            if (CitySuggestions.Count == 0)
            {
                SuggestionsVisible = false;
                return;
            }

            if (AutocompleteSuggestionsVisibility.ShouldHideOnTerminalExactMatch(term, CitySuggestions))
            {
                SuggestionsVisible = false;
                return;
            }

            SuggestionsVisible = true;
        }

        /// <summary>
        /// Uses the first pair whose city equals the input, ignoring case. With no match,
        /// FirstOrDefault returns a default tuple whose City is null, so the empty check leaves
        /// ZipText unchanged.
        /// </summary>
        private void AutofillZip(string city)
        {
            var match = _cityZipPairs.FirstOrDefault(p => string.Equals(p.City, city, StringComparison.OrdinalIgnoreCase));
            if (!string.IsNullOrEmpty(match.City))
                ZipText = match.Zip;
        }
    }
}
