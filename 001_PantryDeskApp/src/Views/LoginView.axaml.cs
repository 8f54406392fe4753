/*
 * Moves keyboard focus to the password box when the view loads with a view model that reports a
 * live database, and whenever that view model's refocus stream emits. The stream subscription
 * follows the data context, and focus calls run on the main thread.
 */
using System;
using System.Reactive;
using System.Reactive.Linq;
using Avalonia.Controls;
using Avalonia.Interactivity;
using PantryDeskApp.ViewModels;
using ReactiveUI;

namespace PantryDeskApp.Views
{
    public partial class LoginView : UserControl
    {
        private IDisposable? _passwordRefocusSubscription;

        public LoginView()
        {
            InitializeComponent();
            DataContextChanged += OnDataContextChanged;
            Loaded += OnLoaded;
        }

        private void OnDataContextChanged(object? sender, EventArgs e)
        {
            // Drop the previous view model's subscription first, so a replaced view model can no
            // longer move focus here.
            _passwordRefocusSubscription?.Dispose();
            var viewModel = DataContext as LoginViewModel;
            _passwordRefocusSubscription = viewModel == null
                ? null
                : viewModel.PasswordRefocusRequested
                    .ObserveOn(RxSchedulers.MainThreadScheduler)
                    .Subscribe(FocusPassword);
        }

        private void OnLoaded(object? sender, RoutedEventArgs e)
        {
            if (DataContext is LoginViewModel viewModel && viewModel.HasLiveDatabase)
            {
                PasswordBox?.Focus();
            }
        }

        private void FocusPassword(Unit _)
        {
            PasswordBox?.Focus();
        }
    }
}
