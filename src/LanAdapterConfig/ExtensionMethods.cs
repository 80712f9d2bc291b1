/*
 * Blocks until a WPF element's dispatcher has run all queued work above SystemIdle priority,
 * rendering included, by invoking an empty delegate.
 */
using System.Windows;
using System.Windows.Threading;
using System;

namespace LanAdapterConfig
{
    public static class ExtensionMethods
    {
        private static Action EmptyDelegate = delegate() { };

        public static void Refresh(this UIElement uiElement)
        {
            uiElement.Dispatcher.Invoke(DispatcherPriority.SystemIdle, EmptyDelegate);
        }
    }
}
