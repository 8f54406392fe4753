/*
 * Maps view models to views by naming convention, for Avalonia data templating. Match accepts any
 * ViewModelBase. Build derives a view type name from the view model's full name, resolves and
 * instantiates that type by reflection, and sets the view model as both ReactiveUI ViewModel and
 * DataContext. A failed resolve or construction is traced and returned as a red diagnostic panel
 * instead of throwing, so a broken view shows where it would have appeared.
 */
using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Media;
using PantryDeskApp.Services;
using PantryDeskApp.ViewModels;

namespace PantryDeskApp;

/// <summary>
/// Given a view model, returns the corresponding view if possible.
/// </summary>
[RequiresUnreferencedCode(
    "Default implementation of ViewLocator involves reflection which may be trimmed away.",
    Url = "https://docs.avaloniaui.net/docs/concepts/view-locator")]
public sealed class ViewLocator : IDataTemplate
{
    /// <summary>
    /// Assembly that holds the view types.
    /// </summary>
    private static readonly System.Reflection.Assembly ViewsAssembly = typeof(ViewLocator).Assembly;

    public Control? Build(object? data)
    {
        if (data is null)
        {
            return null;
        }

        var viewModelType = data.GetType();
        // FullName can be null, for example for generic parameter types, so the short name is used
        // as a fallback.
        var viewModelName = viewModelType.FullName ?? viewModelType.Name;
        string name;
        // DeckStatsViewModel breaks the convention: its view is named DeckStatsModal rather than
        // DeckStatsView.
        if (viewModelType == typeof(ViewModels.Reports.DeckStatsViewModel))
        {
            name = "PantryDeskApp.Views.Reports.DeckStatsModal";
        }
        else
        {
            // For example, PantryDeskApp.ViewModels.Reports.SummaryViewModel becomes
            // PantryDeskApp.Views.Reports.SummaryViewModel, and dropping the trailing "Model"
            // gives PantryDeskApp.Views.Reports.SummaryView.
            name = viewModelName.Replace(".ViewModels.", ".Views.", StringComparison.Ordinal);
            if (name.EndsWith("ViewModel", StringComparison.Ordinal))
            {
                name = name[..^"Model".Length];
            }
        }

        // Without an assembly-qualified name, Type.GetType searches only the calling assembly and
        // the core library, so the views assembly is searched explicitly as well.
        var type = Type.GetType(name) ?? ViewsAssembly.GetType(name);
        if (type is null)
        {
            Log($"FAILED type resolve: {name} (vm: {viewModelName})");
            return CreateDiagnosticPanel("View not found", $"Could not resolve view type:\n{name}\n\nView model:\n{viewModelName}");
        }

        Control? control;
        try
        {
            // Needs a public parameterless constructor. Exceptions thrown by the constructor
            // arrive wrapped in TargetInvocationException, which is why the whole inner chain is
            // formatted. A failed cast is caught here too.
            control = (Control?)Activator.CreateInstance(type);
        }
        catch (Exception ex)
        {
            var detail = FormatExceptionChain(ex);
            Log($"FAILED create {type.Name}: {detail}");
            return CreateDiagnosticPanel("View failed to load", $"{type.Name}\n\n{detail}");
        }

        if (control is null)
        {
            Log($"FAILED null instance: {type.Name}");
            return CreateDiagnosticPanel("View not created", type.Name);
        }

        WireViewModel(control, data);
        Log($"OK {viewModelName} -> {type.Name} " +
            $"(IViewFor={control is ReactiveUI.IViewFor}, ViewModel wired, " +
            $"DataContext={control.DataContext?.GetType().Name ?? "null"})");
        return control;
    }

    private static void Log(string message) =>
        Trace.WriteLine($"[ViewLocator] {message}");

    /// <summary>
    /// Build is only reached through templating for ViewModelBase instances.
    /// </summary>
    public bool Match(object? data) => data is ViewModelBase;

    /// <summary>
    /// ReactiveUI views read ViewModel while XAML bindings read DataContext, so both are set.
    /// </summary>
    private static void WireViewModel(Control control, object data)
    {
        if (control is ReactiveUI.IViewFor viewFor)
        {
            viewFor.ViewModel = data;
        }

        control.DataContext = data;
    }

    /// <summary>
    /// Recursive: outermost exception first, each inner one after a blank line.
    /// </summary>
    private static string FormatExceptionChain(Exception ex)
    {
        if (ex.InnerException is null)
        {
            return $"{ex.GetType().Name}: {ex.Message}";
        }

        return $"{ex.GetType().Name}: {ex.Message}\n\n{FormatExceptionChain(ex.InnerException)}";
    }

    private static Border CreateDiagnosticPanel(string title, string detail)
    {
        return new Border
        {
            Background = Brushes.DarkRed,
            Padding = new Avalonia.Thickness(24),
            Child = new StackPanel
            {
                Spacing = 12,
                Children =
                {
                    new TextBlock
                    {
                        Text = title,
                        FontSize = 22,
                        FontWeight = Avalonia.Media.FontWeight.Bold,
                        Foreground = Brushes.White
                    },
                    new TextBlock
                    {
                        Text = detail,
                        FontSize = 14,
                        Foreground = Brushes.White,
                        TextWrapping = Avalonia.Media.TextWrapping.Wrap
                    }
                }
            }
        };
    }
}
