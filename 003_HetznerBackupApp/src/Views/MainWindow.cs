using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Data.Core;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using CompiledAvaloniaXaml;

namespace HetznerBackup.App.Views;

public partial class MainWindow : Window
{
    private partial class XamlClosure_2
    {
        /// <summary>
        /// Each binding is a one-step path read through INotifyPropertyChanged, so a bound text
        /// refreshes when the item raises PropertyChanged for that property.
        /// </summary>
        private static CompiledBinding CreateBinding(IPropertyInfo property)
        {
            var path = new CompiledBindingPathBuilder()
                .Property(property, PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                .Build();
            return new CompiledBinding(path);
        }

        /// <summary>
        /// Builds one entry row: title, then two detail lines, each bound to the item this template
        /// is applied to. The service provider is not used here.
        /// </summary>
        public static object Build_2(IServiceProvider serviceProvider)
        {
            var panel = new StackPanel
            {
                Spacing = 2.0,
                Margin = new Thickness(0.0, 4.0, 0.0, 4.0)
            };

            var title = new TextBlock
            {
                FontWeight = FontWeight.SemiBold,
                FontSize = 12.0
            };
            title.Bind(TextBlock.TextProperty, CreateBinding(XamlIlHelpers.aeq()));
            panel.Children.Add(title);

            var detail = new TextBlock();
            detail.Bind(TextBlock.TextProperty, CreateBinding(XamlIlHelpers.aet()));
            detail.Classes.Add("label");
            panel.Children.Add(detail);

            // Wraps long text but caps the height at 80, so a long message is cut off instead of
            // growing the row.
            var message = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                MaxHeight = 80.0
            };
            message.Bind(TextBlock.TextProperty, CreateBinding(XamlIlHelpers.aew()));
            message.Classes.Add("label");
            panel.Children.Add(message);

            return panel;
        }

        public static object Build_3(IServiceProvider serviceProvider)
        {
            var border = new Border
            {
                Padding = new Thickness(0.0, 8.0, 0.0, 8.0),
                BorderThickness = new Thickness(0.0, 0.0, 0.0, 1.0),
                BorderBrush = new ImmutableSolidColorBrush(578846848u)
            };

            var content = new StackPanel { Spacing = 4.0 };
            border.Child = content;

            var header = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8.0
            };
            content.Children.Add(header);

            // All rows share the group name "protocol", so checking one radio button unchecks the
            // others across the whole list, giving a single selected protocol.
            var radio = new RadioButton { GroupName = "protocol" };
            radio.Bind(ToggleButton.IsCheckedProperty, CreateBinding(XamlIlHelpers.agi()));
            // When this binding yields false the radio button cannot be toggled, but the row is
            // still shown.
            radio.Bind(InputElement.IsEnabledProperty, CreateBinding(XamlIlHelpers.agk()));
            header.Children.Add(radio);

            var name = new TextBlock
            {
                FontWeight = FontWeight.SemiBold,
                VerticalAlignment = VerticalAlignment.Center
            };
            name.Bind(TextBlock.TextProperty, CreateBinding(XamlIlHelpers.agm()));
            header.Children.Add(name);

            var badge = new Border
            {
                Background = new ImmutableSolidColorBrush(578846848u),
                CornerRadius = new CornerRadius(4.0, 4.0, 4.0, 4.0),
                Padding = new Thickness(6.0, 1.0, 6.0, 1.0),
                VerticalAlignment = VerticalAlignment.Center
            };
            var badgeText = new TextBlock { FontSize = 11.0 };
            badgeText.Bind(TextBlock.TextProperty, CreateBinding(XamlIlHelpers.ago()));
            badge.Child = badgeText;
            header.Children.Add(badge);

            var description = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(28.0, 0.0, 0.0, 0.0)
            };
            description.Bind(TextBlock.TextProperty, CreateBinding(XamlIlHelpers.agq()));
            description.Classes.Add("label");
            content.Children.Add(description);

            var note = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                FontSize = 12.0,
                Margin = new Thickness(28.0, 0.0, 0.0, 0.0)
            };
            note.Bind(TextBlock.TextProperty, CreateBinding(XamlIlHelpers.ags()));
            // The note is hidden when this binding yields false, and then it takes no space in the
            // stack.
            note.Bind(Visual.IsVisibleProperty, CreateBinding(XamlIlHelpers.agu()));
            content.Children.Add(note);

            return border;
        }
    }
}
