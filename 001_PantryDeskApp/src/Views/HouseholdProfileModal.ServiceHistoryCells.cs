/*
 * Builds the text cells for a service-history table, each a centered TextBlock whose text comes
 * from a converter found by resource key. The date and type cells convert the whole row item, and
 * the status cell converts only its Status property. The member cell also passes the modal's
 * Members and PrimaryMember to its converter, reached by element name.
 */
using System;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Interactivity;
using Avalonia.Layout;
using PantryDeskApp.ViewModels;

namespace PantryDeskApp.Views;

public partial class HouseholdProfileModal : ActivatableUserControl<HouseholdProfileViewModel>
{
    public HouseholdProfileModal()
    {
        InitializeComponent();
    }

    private Control BuildServiceDateCell()
    {
        var textBlock = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        // A Binding with no path passes the row's entire data context to the converter.
        textBlock.Bind(TextBlock.TextProperty, new Binding
        {
            Converter = (IValueConverter?)this.FindResource("ServiceEventDateDisplayConverter")
        });
        return textBlock;
    }

    private Control BuildServiceMemberCell()
    {
        var textBlock = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        var multiBinding = new MultiBinding
        {
            Converter = (IMultiValueConverter?)this.FindResource("ServiceHistoryMemberConverter")
        };
        // The order in which bindings are added is the order of the values the converter receives:
        // row item, members, primary member.
        multiBinding.Bindings.Add(new Binding());
        multiBinding.Bindings.Add(BindToProfileRoot("DataContext.Members"));
        multiBinding.Bindings.Add(BindToProfileRoot("DataContext.PrimaryMember"));
        textBlock.Bind(TextBlock.TextProperty, multiBinding);
        return textBlock;
    }

    private Control BuildServiceTypeCell()
    {
        var textBlock = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        textBlock.Bind(TextBlock.TextProperty, new Binding
        {
            Converter = (IValueConverter?)this.FindResource("ServiceEventTypeDisplayConverter")
        });
        return textBlock;
    }

    private Control BuildServiceStatusCell()
    {
        var textBlock = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        textBlock.Bind(TextBlock.TextProperty, new Binding("Status")
        {
            Converter = (IValueConverter?)this.FindResource("ServiceEventStatusDisplayConverter")
        });
        return textBlock;
    }

    /// <summary>
    /// The element named ProfileModalRoot is looked up in this control's name scope, which is held
    /// weakly and asserted non-null.
    /// </summary>
    private Binding BindToProfileRoot(string path)
    {
        return new Binding(path)
        {
            ElementName = "ProfileModalRoot",
            NameScope = new WeakReference<INameScope>(NameScope.GetNameScope(this)!)
        };
    }
}
