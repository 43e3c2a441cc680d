/*
 * Navigation view that reuses the base NavigationView style and lets the current page intercept
 * back navigation before the normal history step.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Wpf.Ui.Controls;

namespace Pelsara.App.Controls
{
    public class AppNavigationView : NavigationView
    {
        static AppNavigationView()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(AppNavigationView),
                new FrameworkPropertyMetadata(typeof(NavigationView)));
        }

        public Func<bool>? InPageBackHandler { get; set; }

        public override bool GoBack()
        {
            // A true result means the page handled back itself, so no history navigation happens;
            // a null handler falls through to the base behaviour.
            if (InPageBackHandler?.Invoke() == true)
                return false;

            return base.GoBack();
        }
    }
}
