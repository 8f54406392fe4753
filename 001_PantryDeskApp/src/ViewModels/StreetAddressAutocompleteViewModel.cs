/*
 * Backs a street address box with autocomplete: each change to Text, once it has been still for
 * 300 ms, runs UpdateSuggestionsAsync, which cancels the previous request, clears the list and
 * queries GeocodingService with the API key and optional bias coordinates. Results are applied on
 * the UI thread only if no newer request has started since. Picking a suggestion writes its street
 * line into Text without fetching, clears the selection and passes the suggestion to the caller's
 * callback. Two flags prevent feedback loops: _suppressFetch ignores the throttled emission of
 * text set by code, and _suppressSelectedSuggestionHandler ignores selection changes made by code.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using PantryDeskCore.Services;
using ReactiveUI;

namespace PantryDeskApp.ViewModels;

public sealed class StreetAddressAutocompleteViewModel : ReactiveObject
{
    private readonly Func<string?> _getApiKey;
    private readonly Func<GeocodeCoordinates?> _getBias;
    private readonly Func<StreetAddressSuggestion, Task> _onSuggestionSelected;
    /// <summary>
    /// Maps each shown string back to its suggestion. Ordinal comparison keeps strings that differ
    /// only in case as separate keys, and ApplySuggestionResults keeps the first suggestion for a
    /// repeated DisplayText.
    /// </summary>
    private readonly Dictionary<string, StreetAddressSuggestion> _suggestionMap =
        new(StringComparer.Ordinal);

    private bool _suggestionsVisible;
    private string? _selectedSuggestion;
    private bool _suppressSelectedSuggestionHandler;
    private string _text = string.Empty;
    private bool _suppressFetch;
    /// <summary>
    /// Identifies the latest suppression, so only its 350 ms release clears _suppressFetch. An
    /// older timer firing during a newer suppression does not end it early.
    /// </summary>
    private int _suppressFetchReleaseToken;
    /// <summary>
    /// Incremented for each fetch; a response whose captured value no longer matches has been
    /// superseded and is dropped.
    /// </summary>
    private int _requestGeneration;
    private CancellationTokenSource? _activeCts;
    private readonly AutocompleteBlurHideScheduler _blurHide = new();

    public StreetAddressAutocompleteViewModel(
        Func<string?> getApiKey,
        Func<GeocodeCoordinates?> getBias,
        Func<StreetAddressSuggestion, Task> onSuggestionSelected)
    {
        _getApiKey = getApiKey ?? throw new ArgumentNullException(nameof(getApiKey));
        _getBias = getBias ?? throw new ArgumentNullException(nameof(getBias));
        _onSuggestionSelected = onSuggestionSelected ?? throw new ArgumentNullException(nameof(onSuggestionSelected));

        Suggestions = [];

        // Emits only after Text has been unchanged for 300 ms, so typing "12 Ma" quickly produces
        // one fetch for the final value, not one per keystroke.
        this.WhenAnyValue(x => x.Text)
            .Throttle(TimeSpan.FromMilliseconds(300))
            .ObserveOn(RxSchedulers.MainThreadScheduler)
            .Subscribe(term =>
            {
                if (_suppressFetch)
                {
                    return;
                }

                _ = UpdateSuggestionsAsync(term);
            });

        this.WhenAnyValue(x => x.SelectedSuggestion)
            .Where(s => !string.IsNullOrEmpty(s))
            .ObserveOn(RxSchedulers.MainThreadScheduler)
            .Subscribe(s =>
            {
                if (_suppressSelectedSuggestionHandler)
                {
                    return;
                }

                // A selection cancels any blur hide scheduled just before it.
                _blurHide.CancelPendingHide();
                if (s is null || !_suggestionMap.TryGetValue(s, out var suggestion))
                {
                    return;
                }

                // Goes through SetTextWithoutFetch, so the new Text neither starts a fetch nor
                // leaves the old list open.
                ApplyLocalSelection(suggestion);

                _suppressSelectedSuggestionHandler = true;
                SelectedSuggestion = null;
                _suppressSelectedSuggestionHandler = false;

                // The callback runs fire-and-forget, and HandleSelectionAsync swallows its
                // exceptions.
                _ = HandleSelectionAsync(suggestion);
            });
    }

    public string Text
    {
        get => _text;
        set => this.RaiseAndSetIfChanged(ref _text, value);
    }

    public ObservableCollection<string> Suggestions { get; }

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

    /// <summary>
    /// Suppression starts before Text changes, so the throttled emission about 300 ms later still
    /// finds _suppressFetch set; the release comes at 350 ms.
    /// </summary>
    public void SetTextWithoutFetch(string text)
    {
        BeginSuppressFetch();
        Text = text;
        ClearSelectedSuggestion();
        ClearSuggestions();
    }

    public void HideSuggestionsOnBlur()
    {
        // The scheduler decides when the hide runs; a later selection can cancel it through
        // CancelPendingHide.
        _blurHide.ScheduleHide(() => SuggestionsVisible = false);
    }

    private async Task UpdateSuggestionsAsync(string? input)
    {
        CancelActiveRequest();
        var cts = new CancellationTokenSource();
        _activeCts = cts;
        // Captured so the result path can tell whether a newer call has started since.
        var generation = ++_requestGeneration;
        var term = (input ?? string.Empty).Trim();

        ClearSelectedSuggestion();
        _suggestionMap.Clear();
        Suggestions.Clear();

        var apiKey = _getApiKey();
        // A blank term after Trim, or a missing key, leaves the list empty and hidden with no
        // network call.
        if (string.IsNullOrEmpty(term) || string.IsNullOrWhiteSpace(apiKey))
        {
            SuggestionsVisible = false;
            return;
        }

        try
        {
            var bias = _getBias();
            var results = await GeocodingService.GetAutocompleteSuggestionsAsync(
                    apiKey,
                    term,
                    bias?.Longitude,
                    bias?.Latitude,
                    cts.Token)
                .ConfigureAwait(false);

            // A newer call has started even though this one was not cancelled in time, so these
            // results are dropped. ConfigureAwait(false) means this point may be off the UI
            // thread, so the results are applied through the dispatcher.
            if (generation != _requestGeneration)
            {
                return;
            }

            await Dispatcher.UIThread.InvokeAsync(() => ApplySuggestionResults(term, results));
        }
        catch (OperationCanceledException)
        {
            // Superseded request.
        }
        catch
        {
            // Other failures hide the list only when this is still the latest request, so a stale
            // error cannot hide newer results.
            if (generation == _requestGeneration)
            {
                await Dispatcher.UIThread.InvokeAsync(() => SuggestionsVisible = false);
            }
        }
    }

    /// <summary>
    /// Rebuilds the list, deduplicating by DisplayText: results A, B, A become two entries, A and
    /// B.
    /// </summary>
    private void ApplySuggestionResults(string term, IReadOnlyList<StreetAddressSuggestion> results)
    {
        ClearSelectedSuggestion();
        _suggestionMap.Clear();
        Suggestions.Clear();

        foreach (var suggestion in results)
        {
            if (_suggestionMap.ContainsKey(suggestion.DisplayText))
            {
                continue;
            }

            _suggestionMap[suggestion.DisplayText] = suggestion;
            Suggestions.Add(suggestion.DisplayText);
        }

        UpdateSuggestionsVisible(term);
    }

    private void ApplyLocalSelection(StreetAddressSuggestion suggestion)
    {
        SetTextWithoutFetch(suggestion.GetStreetLine());
    }

    private async Task HandleSelectionAsync(StreetAddressSuggestion suggestion)
    {
        try
        {
            await _onSuggestionSelected(suggestion).ConfigureAwait(false);
        }
        catch
        {
            // Best-effort follow-up.
        }
    }

    private void ClearSuggestions()
    {
        _suggestionMap.Clear();
        Suggestions.Clear();
        SuggestionsVisible = false;
    }

    private void ClearSelectedSuggestion()
    {
        if (SelectedSuggestion is null)
        {
            return;
        }

        _suppressSelectedSuggestionHandler = true;
        SelectedSuggestion = null;
        _suppressSelectedSuggestionHandler = false;
    }

    private void UpdateSuggestionsVisible(string term)
    {
        if (string.IsNullOrWhiteSpace(term))
        {
            SuggestionsVisible = false;
            return;
        }

        if (Suggestions.Count == 0)
        {
            SuggestionsVisible = false;
            return;
        }

        // Hides the list when the term already equals some suggestion's street line or display
        // text, ignoring case, unless HasLongerMatchingSuggestion reports a longer candidate. For
        // example, the term "12 main st" matching a street line "12 Main St" closes the list.
        if (_suggestionMap.Values.Any(s =>
                string.Equals(s.GetStreetLine(), term, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(s.DisplayText, term, StringComparison.OrdinalIgnoreCase)) &&
            !AutocompleteSuggestionsVisibility.HasLongerMatchingSuggestion(term, Suggestions))
        {
            SuggestionsVisible = false;
            return;
        }

        SuggestionsVisible = true;
    }

    private void CancelActiveRequest()
    {
        // Cancel can throw ObjectDisposedException on an already disposed source; that is ignored,
        // and the source is then disposed and cleared.
        try
        {
            _activeCts?.Cancel();
        }
        catch (ObjectDisposedException)
        {
        }

        _activeCts?.Dispose();
        _activeCts = null;
    }

    private void BeginSuppressFetch()
    {
        CancelActiveRequest();
        _suppressFetch = true;
        var token = ++_suppressFetchReleaseToken;
        _ = ReleaseSuppressFetchAsync(token);
    }

    private async Task ReleaseSuppressFetchAsync(int token)
    {
        // The release goes to the UI thread that began the suppression, even when that window has
        // gone by then. 350 ms is longer than the 300 ms throttle, so the throttled emission of
        // text set by code arrives while suppression is still on.
        var dispatcher = Dispatcher.UIThread;
        // The delay continuation may run off the UI thread, so the flag is cleared through the
        // dispatcher captured before the delay.
        await Task.Delay(350).ConfigureAwait(false);
        await dispatcher.InvokeAsync(() =>
        {
            // A later BeginSuppressFetch has raised the token, and its own release will clear the
            // flag.
            if (token != _suppressFetchReleaseToken)
            {
                return;
            }

            _suppressFetch = false;
        });
    }
}
