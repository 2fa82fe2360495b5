/*
 * Builds a small summary panel: a vertical StackPanel holding two grids, each with a stretching
 * label column and an auto-sized amount column. Build_6 drives the whole build, and the Begin
 * helpers and EndElement keep the context's parent stack and each control's init state in step, so
 * every Begin call needs a matching EndElement in reverse nesting order. Text and visibility come
 * from compiled bindings, while colours come from dynamic resources looked up by key. The second
 * grid, with a translated label, is shown only when its bound flag is true.
 */
using System;
using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
using Avalonia.Media;
using CompiledAvaloniaXaml;
using HomeManager.Avalonia.Localization;

namespace HomeManager.Avalonia.Views;

public partial class DashboardView : UserControl
{
    private partial class XamlClosure_4
    {
        /// <summary>
        /// Creates the tree top-down and returns the finished root. Each child is finished with
        /// EndElement before its next sibling starts, and the root is ended last, so the context's
        /// parent stack is empty again when the method returns.
        /// </summary>
        public static object Build_6(IServiceProvider prov)
        {
            var context = CreateContext(prov);
            var root = new StackPanel();
            context.IntermediateRoot = root;
            ((ISupportInitialize)root).BeginInit();
            context.PushParent(root);
            root.Margin = new Thickness(0, 3, 0, 3);

            // Summary row: a label in column 0 and two amount texts in column 1.
            var summaryGrid = BeginGrid(context, root);

            var label = BeginText(context, summaryGrid, 0);
            BindPath(context, label, TextBlock.TextProperty, new CompiledBindingPathBuilder()
                .Property(XamlIlHelpers.dco(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor));
            label.FontSize = 12;
            BindResource(context, label, TextBlock.ForegroundProperty, "TextoSecundarioBrush");
            label.VerticalAlignment = VerticalAlignment.Center;
            EndElement(context, label);

            var positiveAmount = BeginText(context, summaryGrid, 1);
            BindPath(context, positiveAmount, TextBlock.TextProperty, new CompiledBindingPathBuilder()
                .Property(XamlIlHelpers.dcq(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor));
            positiveAmount.FontSize = 12;
            positiveAmount.FontWeight = FontWeight.SemiBold;
            BindResource(context, positiveAmount, TextBlock.ForegroundProperty, "ColorExitoBrush");
            // Visibility uses the same source property as negativeAmount below, but without
            // negation, so the two amounts take turns in the shared cell.
            BindPath(context, positiveAmount, Visual.IsVisibleProperty, new CompiledBindingPathBuilder()
                .Property(XamlIlHelpers.dcs(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor));
            positiveAmount.VerticalAlignment = VerticalAlignment.Center;
            EndElement(context, positiveAmount);

            // Placed in the same column as positiveAmount and bound to the same text. Only its
            // brush and its negated visibility differ, so the amount shows in one colour or the
            // other, never both, as long as the flag is a boolean.
            var negativeAmount = BeginText(context, summaryGrid, 1);
            BindPath(context, negativeAmount, TextBlock.TextProperty, new CompiledBindingPathBuilder()
                .Property(XamlIlHelpers.dcq(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor));
            negativeAmount.FontSize = 12;
            negativeAmount.FontWeight = FontWeight.SemiBold;
            BindResource(context, negativeAmount, TextBlock.ForegroundProperty, "ColorErrorBrush");
            BindPath(context, negativeAmount, Visual.IsVisibleProperty, new CompiledBindingPathBuilder()
                .Not()
                .Property(XamlIlHelpers.dcs(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor));
            negativeAmount.VerticalAlignment = VerticalAlignment.Center;
            EndElement(context, negativeAmount);

            EndElement(context, summaryGrid);

            // Second row, hidden as a whole through its own visibility binding, so its label and
            // amount appear or disappear together.
            var pendingGrid = BeginGrid(context, root);
            BindPath(context, pendingGrid, Visual.IsVisibleProperty, new CompiledBindingPathBuilder()
                .Property(XamlIlHelpers.dcu(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor));
            pendingGrid.Margin = new Thickness(0, 1, 0, 0);

            var pendingLabel = BeginText(context, pendingGrid, 0);
            // The target property is set only while the translation extension provides its value,
            // then cleared so no later extension sees a stale target.
            context.ProvideTargetProperty = TextBlock.TextProperty;
            object pendingText = new TrExtension("Dash_Pendiente").ProvideValue(context);
            context.ProvideTargetProperty = null;
            // The translation extension may return a binding, which is attached so the text can
            // follow changes, or a plain value, which is set once.
            if (pendingText is BindingBase pendingBinding)
                pendingLabel.Bind(TextBlock.TextProperty, pendingBinding);
            else
                pendingLabel.SetValue(TextBlock.TextProperty, pendingText);
            pendingLabel.FontSize = 10;
            pendingLabel.FontStyle = FontStyle.Italic;
            BindResource(context, pendingLabel, TextBlock.ForegroundProperty, "TextoSecundarioBrush");
            pendingLabel.VerticalAlignment = VerticalAlignment.Center;
            EndElement(context, pendingLabel);

            var pendingAmount = BeginText(context, pendingGrid, 1);
            BindPath(context, pendingAmount, TextBlock.TextProperty, new CompiledBindingPathBuilder()
                .Property(XamlIlHelpers.dcw(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor));
            pendingAmount.FontSize = 10;
            pendingAmount.FontStyle = FontStyle.Italic;
            BindResource(context, pendingAmount, TextBlock.ForegroundProperty, "ColorAdvertenciaBrush");
            pendingAmount.VerticalAlignment = VerticalAlignment.Center;
            EndElement(context, pendingAmount);

            EndElement(context, pendingGrid);

            EndElement(context, root);
            return root;
        }

        /// <summary>
        /// Adds the grid to its parent before pushing it, so later children resolve this grid as
        /// their parent. Column 0 takes the remaining width and column 1 fits its content. The
        /// caller must close it with EndElement.
        /// </summary>
        private static Grid BeginGrid(XamlIlContext.Context<DashboardView> context, Panel parent)
        {
            var grid = new Grid();
            ((ISupportInitialize)grid).BeginInit();
            parent.Children.Add(grid);
            context.PushParent(grid);
            grid.ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(1, GridUnitType.Star),
                new ColumnDefinition(0, GridUnitType.Auto)
            };
            return grid;
        }

        /// <summary>
        /// Adds a TextBlock to the grid and places it in the given column, 0 for labels or 1 for
        /// amounts. It stays open on the parent stack until EndElement.
        /// </summary>
        private static TextBlock BeginText(XamlIlContext.Context<DashboardView> context, Grid parent, int column)
        {
            var text = new TextBlock();
            ((ISupportInitialize)text).BeginInit();
            parent.Children.Add(text);
            context.PushParent(text);
            Grid.SetColumn(text, column);
            return text;
        }

        /// <summary>
        /// Pops the parent before ending init. This reverses the Begin helpers' push and BeginInit,
        /// so a missing call would leave the stack and the control out of balance.
        /// </summary>
        private static void EndElement(XamlIlContext.Context<DashboardView> context, Control control)
        {
            context.PopParent();
            ((ISupportInitialize)control).EndInit();
        }

        /// <summary>
        /// Builds a compiled binding from the path. As with the translation above, the target
        /// property is exposed only during ProvideValue, and the result is cast to BindingBase and
        /// bound.
        /// </summary>
        private static void BindPath(XamlIlContext.Context<DashboardView> context, AvaloniaObject target, AvaloniaProperty property, CompiledBindingPathBuilder path)
        {
            var extension = new CompiledBindingExtension(path.Build());
            context.ProvideTargetProperty = property;
            var binding = extension.ProvideValue(context);
            context.ProvideTargetProperty = null;
            target.Bind(property, (BindingBase)binding);
        }

        /// <summary>
        /// A dynamic resource binding that looks up the brush by key, so the property follows later
        /// changes to that resource instead of copying it once.
        /// </summary>
        private static void BindResource(XamlIlContext.Context<DashboardView> context, AvaloniaObject target, AvaloniaProperty property, string key)
        {
            var extension = new DynamicResourceExtension(key);
            context.ProvideTargetProperty = property;
            BindingBase binding = extension.ProvideValue(context);
            context.ProvideTargetProperty = null;
            target.Bind(property, binding);
        }
    }
}
