/*
 * Backs a prompt shown in one of two modes. Fallback mode uses fixed text, while summary mode
 * titles the prompt with a version and carries its markdown. The button labels follow the mode.
 * The AlwaysShowWhatsNew flag is read from machine-local state at construction and written back on
 * each change. Both commands and RequestDismiss report the user's decision only through
 * ChoiceRequested.
 */
using System;
using System.Reactive;
using PantryDeskCore.Configuration;
using ReactiveUI;

namespace PantryDeskApp.ViewModels
{
    public sealed class WhatsNewPromptModalViewModel : ReactiveObject
    {
        public const string FallbackTitleText = "See What's New?";

        public const string FallbackBodyText =
            "You've successfully installed the latest version of PantryDesk. " +
            "Would you like to read about what's new in this release?";

        private const string FallbackConfirmLabel = "Show Me";
        private const string SummaryConfirmLabel = "View All Changes";
        private const string FallbackDismissLabel = "No Thanks";
        private const string SummaryDismissLabel = "Got It";

        private readonly bool _isSummaryMode;
        private readonly string? _summaryMarkdown;
        private bool _alwaysShowWhatsNew;

        public WhatsNewPromptModalViewModel()
            : this(
                title: FallbackTitleText,
                summaryMarkdown: null,
                confirmButtonLabel: FallbackConfirmLabel,
                isSummaryMode: false)
        {
        }

        public WhatsNewPromptModalViewModel(string displayVersion, string summaryMarkdown)
            : this(
                title: $"What's New in {displayVersion}",
                summaryMarkdown: summaryMarkdown,
                confirmButtonLabel: SummaryConfirmLabel,
                isSummaryMode: true)
        {
        }

        private WhatsNewPromptModalViewModel(
            string title,
            string? summaryMarkdown,
            string confirmButtonLabel,
            bool isSummaryMode)
        {
            Title = title;
            _summaryMarkdown = summaryMarkdown;
            ConfirmButtonLabel = confirmButtonLabel;
            _isSummaryMode = isSummaryMode;

            // The backing field is set directly, so reading the stored value does not trigger the
            // setter's write back to storage.
            _alwaysShowWhatsNew = MachineLocalState.Load().AlwaysShowWhatsNew;
            this.RaisePropertyChanged(nameof(AlwaysShowWhatsNew));

            // With no ChoiceRequested handler attached, both commands do nothing.
            ShowMeCommand = ReactiveCommand.Create(() =>
            {
                ChoiceRequested?.Invoke(WhatsNewPromptModalChoice.ShowMe);
            });

            NoThanksCommand = ReactiveCommand.Create(() =>
            {
                ChoiceRequested?.Invoke(WhatsNewPromptModalChoice.NoThanks);
            });
        }

        public string Title { get; }

        public string ConfirmButtonLabel { get; }

        public string DismissButtonLabel => _isSummaryMode ? SummaryDismissLabel : FallbackDismissLabel;

        public bool IsSummaryMode => _isSummaryMode;

        public string? SummaryMarkdown => _summaryMarkdown;

        public bool AlwaysShowWhatsNew
        {
            get => _alwaysShowWhatsNew;
            set
            {
                // Without this check, setting an unchanged value would still call
                // SetAlwaysShowWhatsNew, because RaiseAndSetIfChanged only suppresses the
                // notification.
                if (_alwaysShowWhatsNew == value)
                {
                    return;
                }

                this.RaiseAndSetIfChanged(ref _alwaysShowWhatsNew, value);
                // The flag is saved as soon as it is toggled, so the choice persists however the
                // prompt is closed.
                MachineLocalState.SetAlwaysShowWhatsNew(value);
            }
        }

        public ReactiveCommand<Unit, Unit> ShowMeCommand { get; }

        public ReactiveCommand<Unit, Unit> NoThanksCommand { get; }

        public event Action<WhatsNewPromptModalChoice>? ChoiceRequested;

        /// <summary>
        /// A dismissal by any other route is reported as NoThanks, the same as the dismiss button.
        /// </summary>
        public void RequestDismiss()
        {
            ChoiceRequested?.Invoke(WhatsNewPromptModalChoice.NoThanks);
        }
    }
}
