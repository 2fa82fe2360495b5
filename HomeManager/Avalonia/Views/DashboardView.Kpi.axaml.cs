/*
 * Builds a 78-unit-wide grid holding three centred text labels that all show the same bound text.
 * Each label takes its foreground from a different dynamic resource brush, and its visibility from
 * its own property path. Build_5 pushes the grid onto the context's parent stack, adds the labels
 * through AddKpiLabel, and pops the grid before ending its initialization. Both binding helpers
 * set the context's target property around each ProvideValue call.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Core;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
using CompiledAvaloniaXaml;
using HomeManager.Avalonia.ViewModels;

namespace HomeManager.Avalonia.Views;

public partial class DashboardView : UserControl
{
    private partial class XamlClosure_4
    {
        public static object Build_5(IServiceProvider serviceProvider)
        {
            XamlIlContext.Context<DashboardView> context = CreateContext(serviceProvider);
            var dashboardKpiGrid = new Grid();
            context.IntermediateRoot = dashboardKpiGrid;
            dashboardKpiGrid.BeginInit();
            context.PushParent(dashboardKpiGrid);
            dashboardKpiGrid.Width = 78.0;

            // Every label shares one text path, so only one label is meant to show at a time,
            // chosen by its visibility path and colour.
            AddKpiLabel(context, dashboardKpiGrid, "ColorExitoBrush", CreatePath(XamlIlHelpers.dbv(), negate: false));
            AddKpiLabel(context, dashboardKpiGrid, "ColorErrorBrush", CreatePath(XamlIlHelpers.dbx(), negate: false));
            // This path is negated, so the third label is visible when its property is false.
            AddKpiLabel(context, dashboardKpiGrid, "TextoSecundarioBrush", CreatePath(XamlIlHelpers.dbz(), negate: true));

            context.PopParent();
            dashboardKpiGrid.EndInit();
            return dashboardKpiGrid;
        }

        private static void AddKpiLabel(XamlIlContext.Context<DashboardView> context, Panel parent, string foregroundKey, CompiledBindingPath visibilityPath)
        {
            var label = new TextBlock();
            label.BeginInit();
            // The label joins the panel and the parent stack before its bindings are made. It is
            // popped before EndInit, in reverse order of the pushes.
            parent.Children.Add(label);
            context.PushParent(label);

            BindCompiled(context, label, TextBlock.TextProperty, CreatePath(XamlIlHelpers.dbt(), negate: false));
            label.FontSize = 11.0;
            BindResource(context, label, TextBlock.ForegroundProperty, foregroundKey);
            label.HorizontalAlignment = HorizontalAlignment.Center;
            label.VerticalAlignment = VerticalAlignment.Center;
            BindCompiled(context, label, Visual.IsVisibleProperty, visibilityPath);

            context.PopParent();
            label.EndInit();
        }

        /// <summary>
        /// With negate true, the built path reads the property and then applies Not. For example,
        /// false becomes true, which makes the label visible.
        /// </summary>
        private static CompiledBindingPath CreatePath(IPropertyInfo property, bool negate)
        {
            var builder = new CompiledBindingPathBuilder();
            if (negate)
            {
                builder = builder.Not();
            }
            // The property-changed accessor lets the binding update when the source raises change
            // notifications.
            return builder.Property(property, PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build();
        }

        private static void BindCompiled(XamlIlContext.Context<DashboardView> context, TextBlock target, AvaloniaProperty property, CompiledBindingPath path)
        {
            var extension = new CompiledBindingExtension(path);
            // The target property is set only while ProvideValue runs, then reset to null so later
            // extensions on the same context do not see it.
            context.ProvideTargetProperty = property;
            CompiledBinding binding = extension.ProvideValue(context);
            context.ProvideTargetProperty = null;
            target.Bind(property, binding);
        }

        private static void BindResource(XamlIlContext.Context<DashboardView> context, TextBlock target, AvaloniaProperty property, string resourceKey)
        {
            var extension = new DynamicResourceExtension(resourceKey);
            context.ProvideTargetProperty = property;
            BindingBase binding = extension.ProvideValue(context);
            context.ProvideTargetProperty = null;
            target.Bind(property, binding);
        }
    }
}
