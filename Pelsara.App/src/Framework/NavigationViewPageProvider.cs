/*
 * Resolves pages for a NavigationView from a SimpleInjector container. A page explicitly
 * registered as INavigableView of the requested type wins. Otherwise a generic BrowserUiPage over
 * that type is built. Failures are logged, broadcast as an ApplicationError message and turned
 * into a null page.
 */
using System;
using CommunityToolkit.Mvvm.Messaging;
using Pelsara.App.Messages;
using Microsoft.Extensions.Logging;
using SimpleInjector;
using Wpf.Ui.Abstractions;
using Wpf.Ui.Abstractions.Controls;

namespace Pelsara.App.Framework
{
    /// <summary>
    /// Used to provide pages to the <see cref="Wpf.Ui.Controls.NavigationView"/> control via dependency injection.
    /// </summary>
    internal class NavigationViewPageProvider : INavigationViewPageProvider
    {
        private readonly Container _container;
        private readonly ILogger _logger;
        private readonly IMessenger _messenger;

        public NavigationViewPageProvider(
            Container container,
            ILogger logger,
            IMessenger messenger)
        {
            _container = container;
            _logger = logger;
            _messenger = messenger;
        }

        public object? GetPage(Type pageType)
        {
            try
            {
                // For a requested type T this looks up INavigableView<T>; GetRegistration returns
                // null rather than throwing when nothing is registered.
                var navigableViewType = typeof(INavigableView<>).MakeGenericType(pageType);

                var simpleInjectorRegistration = _container.GetRegistration(navigableViewType);
                if (simpleInjectorRegistration != null)
                {
                    return simpleInjectorRegistration.GetInstance() as System.Windows.Controls.Page;
                }

                // MakeGenericType throws if the type is not a class implementing IPageViewModel,
                // and that exception lands in the catch below.
                var browserPageType = typeof(BrowserUiPage<>).MakeGenericType(pageType);
                return _container.GetInstance(browserPageType) as System.Windows.Controls.Page;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to get page.");
                _messenger.Send(new ApplicationError(ex));
                return null;
            }
        }
    }
}
